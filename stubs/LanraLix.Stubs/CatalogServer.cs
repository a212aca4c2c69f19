// Catalog server stand-in: the launcher's own backend API, over plain HTTP on 127.0.0.1 under
// /mcsl-server (the StubInternet's plain listener). Requests must carry the X-Client-Key it is
// configured with.
using System.Text.Json.Nodes;

namespace LanraLix.Stubs;

public static class CatalogServer
{
    public const string Prefix = "/mcsl-server";

    /// <summary>The key that requests must carry in X-Client-Key.</summary>
    public static string ClientKey { get; set; } = "stand-in-client-key";

    /// <summary>CurseForge "projectId/fileId" → the file's name; the files are served by edge.forgecdn.net.</summary>
    public static readonly IReadOnlyDictionary<string, string> CurseFiles = new Dictionary<string, string>
    {
        ["238222/4644453"] = "jei-1.20.1-forge-15.2.0.27.jar",
        ["306612/4671519"] = "jade-1.20.1-forge-11.6.3.jar",
    };

    public static string CurseUrl(string key, string name) => $"https://edge.forgecdn.net/files/{key.Split('/')[1][..4]}/{key.Split('/')[1][4..]}/{name}";

    public static byte[] CurseFile(string name) => AgentHosts.AgentJar("standin.curse." + name);

    public static void Map(WebApplication app)
    {
        var api = app.MapGroup(Prefix + "/api/v1");
        api.AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers["X-Client-Key"] == ClientKey ? await next(context) : Results.Unauthorized());

        api.MapPost("/curseforge/resolve", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body);
            var files = new JsonObject();
            foreach (var key in body?["files"]?.AsArray().Select(f => f!.GetValue<string>()) ?? [])
            {
                if (CurseFiles.TryGetValue(key, out var name))
                {
                    files[key] = new JsonObject { ["url"] = CurseUrl(key, name), ["name"] = name };
                }
            }

            return Results.Json(new JsonObject { ["files"] = files });
        });

        app.MapGet("/files/{a}/{b}/{name}", (string a, string b, string name) =>
            CurseFiles.Any(f => f.Value == name && CurseUrl(f.Key, name).EndsWith($"/{a}/{b}/{name}", StringComparison.Ordinal))
                ? Results.Bytes(CurseFile(name), "application/java-archive")
                : Results.NotFound()).RequireHost("edge.forgecdn.net");
    }
}
