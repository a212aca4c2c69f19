// api.modrinth.com and optifine.net stand-ins. Modrinth: search over a small project table with
// the query and the project_type, versions and categories facets; a project's versions filtered
// by game version and loader; the file downloads (a project listed in CutShort sends half its file
// and drops the connection, as a broken download would). OptiFine: the downloads page, the adloadx page
// that carries the key, and the downloadx file, which only answers with the right key.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanraLix.Stubs;

/// <summary>
/// Serves fixed answers from the five projects in Projects: search and version listings point at
/// cdn.modrinth.com/data URLs, which the download route answers only when the id matches and the
/// file name starts with that project's slug, and the OptiFine pages lead from downloads to adloadx
/// to downloadx by passing the key along.
/// </summary>
public static class ModrinthHost
{
    private const string Host = "api.modrinth.com";
    public const string OptiFineFile = "OptiFine_1.20.1_HD_U_I6.jar";
    public const string OptiFineVersionId = "1.20.1-OptiFine_HD_U_I6";
    private const string OptiFineKey = "a1b2c3d4";

    public sealed record Project(string Id, string Slug, string Title, string Type, string[] Loaders, string[] GameVersions, long Downloads)
    {
        public string FileName => $"{Slug}-{GameVersions[0]}.jar";

        public byte[] File => AgentHosts.AgentJar("standin.mod." + Slug);
    }

    public static readonly Project[] Projects =
    [
        new("P7dR8mSH", "fabric-api", "Fabric API", "mod", ["fabric", "quilt"], ["1.20.1", "1.20.4"], 90_000_000),
        new("AANobbMI", "sodium", "Sodium", "mod", ["fabric", "quilt"], ["1.20.1"], 60_000_000),
        new("YL57xq9U", "iris", "Iris Shaders", "mod", ["fabric", "quilt"], ["1.20.1"], 50_000_000),
        new("NNAgCjsB", "entityculling", "Entity Culling", "mod", ["fabric", "forge"], ["1.20.1"], 30_000_000),
        new("HVnmMxH1", "complementary-reimagined", "Complementary Shaders", "shader", ["iris", "optifine"], ["1.20.1"], 20_000_000),
    ];

    public static ConcurrentDictionary<string, bool> CutShort { get; } = new();

    public static byte[] OptiFineInstaller { get; } = InstallerJar(OptiFineVersionId, "1.20.1", "net.minecraft.launchwrapper.Launch");

    public static void Map(WebApplication app)
    {
        app.MapGet("/v2/search", (string? query, string? facets) =>
        {
            var groups = JsonSerializer.Deserialize<string[][]>(facets ?? "[]") ?? [];
            var hits = Projects
                .Where(p => string.IsNullOrEmpty(query) || p.Title.Contains(query, StringComparison.OrdinalIgnoreCase) || p.Slug.Contains(query, StringComparison.OrdinalIgnoreCase))
                .Where(p => groups.All(group => group.Any(facet => Matches(p, facet))))
                .OrderByDescending(p => p.Downloads)
                .Select(p => new { project_id = p.Id, slug = p.Slug, title = p.Title, description = p.Title + " (stand-in)", icon_url = (string?)null, downloads = p.Downloads, author = "stand-in", project_type = p.Type });
            // Every match is returned at once. Modrinth pages its search results with offset and
            // limit parameters, but this stub reads neither and always reports offset 0 and limit
            // 20.
            return Results.Json(new { hits, offset = 0, limit = 20, total_hits = hits.Count() });
        }).RequireHost(Host);

        app.MapGet("/v2/project/{idOrSlug}/version", (string idOrSlug, string? game_versions, string? loaders) =>
        {
            var project = Projects.FirstOrDefault(p => p.Id == idOrSlug || p.Slug == idOrSlug);
            if (project is null)
            {
                return Results.NotFound();
            }

            var wantedVersions = JsonSerializer.Deserialize<string[]>(game_versions ?? "[]") ?? [];
            var wantedLoaders = JsonSerializer.Deserialize<string[]>(loaders ?? "[]") ?? [];
            var versions = project.GameVersions
                .Where(v => wantedVersions.Length == 0 || wantedVersions.Contains(v))
                .Where(_ => wantedLoaders.Length == 0 || wantedLoaders.Any(project.Loaders.Contains))
                .Select(v => new
                {
                    version_number = $"1.0.0+{v}",
                    game_versions = new[] { v },
                    loaders = project.Loaders,
                    files = new[] { new { filename = $"{project.Slug}-{v}.jar", url = $"https://cdn.modrinth.com/data/{project.Id}/{project.Slug}-{v}.jar", primary = true } },
                });
            return Results.Json(versions);
        }).RequireHost(Host);

        app.MapGet("/data/{id}/{file}", (string id, string file) =>
        {
            var project = Projects.FirstOrDefault(p => p.Id == id);
            return project is null || !file.StartsWith(project.Slug + "-", StringComparison.Ordinal)
                ? Results.NotFound()
                : CutShort.ContainsKey(id) ? new HalfSent(project.File) : Results.Bytes(project.File, "application/java-archive");
        }).RequireHost("cdn.modrinth.com");

        app.MapGet("/downloads", () => Results.Content(
            $"<html><body><table><tr><td><a href=\"http://optifine.net/adloadx?f={OptiFineFile}\">Download</a></td></tr></table></body></html>", "text/html"))
            .RequireHost("optifine.net");
        app.MapGet("/adloadx", (string f) => f == OptiFineFile
            ? Results.Content($"<html><a href='downloadx?f={f}&x={OptiFineKey}'>Download</a></html>", "text/html")
            : Results.NotFound()).RequireHost("optifine.net");
        app.MapGet("/downloadx", (string f, string x) => f == OptiFineFile && x == OptiFineKey
            ? Results.Bytes(OptiFineInstaller, "application/java-archive")
            : Results.NotFound()).RequireHost("optifine.net");
    }

    /// <summary>Announces the whole file, sends half of it and drops the connection.</summary>
    private sealed class HalfSent(byte[] file) : IResult
    {
        public async Task ExecuteAsync(HttpContext context)
        {
            context.Response.ContentLength = file.Length;
            await context.Response.Body.WriteAsync(file.AsMemory(0, file.Length / 2));
            await context.Response.Body.FlushAsync();
            await Task.Delay(200);
            context.Abort();
        }
    }

    private static bool Matches(Project project, string facet)
    {
        var (key, value) = (facet.Split(':', 2)[0], facet.Split(':', 2).ElementAtOrDefault(1) ?? string.Empty);
        return key switch
        {
            "project_type" => project.Type == value,
            "versions" => project.GameVersions.Contains(value),
            "categories" => project.Loaders.Contains(value),
            _ => false,
        };
    }

    /// <summary>An installer jar carrying the version JSON that the JDK stand-in unpacks.</summary>
    public static byte[] InstallerJar(string versionId, string inheritsFrom, string mainClass, params JsonObject[] libraries)
    {
        var json = new JsonObject
        {
            ["id"] = versionId,
            ["inheritsFrom"] = inheritsFrom,
            ["type"] = "release",
            ["mainClass"] = mainClass,
            ["libraries"] = new JsonArray(libraries.Select(l => (JsonNode)l).ToArray()),
        };
        using var buffer = new MemoryStream();
        using (var zip = new System.IO.Compression.ZipArchive(buffer, System.IO.Compression.ZipArchiveMode.Create, true))
        {
            using var writer = new StreamWriter(zip.CreateEntry("version.json").Open(), Encoding.UTF8);
            writer.Write(json.ToJsonString());
        }

        return buffer.ToArray();
    }
}
