// Stand-ins for the external sign-in servers the user types the address of: a Yggdrasil skin
// site (API root at /api/yggdrasil) and a Unified Pass server (/{serverId}/authserver/...), with
// a small user table and a real password check. Both answer on any host, so they are reached on
// plain http://127.0.0.1 as well as through the proxy (auth.mc-user.com).
using System.Text.Json.Nodes;

namespace LanraLix.Stubs;

public static class AuthServers
{
    public const string UnifiedServerId = "0123456789abcdef0123456789abcdef";

    /// <summary>login → (password, profile name, profile id).</summary>
    public static readonly IReadOnlyDictionary<string, (string Password, string Name, string Id)> YggdrasilUsers =
        new Dictionary<string, (string, string, string)>(StringComparer.OrdinalIgnoreCase)
        {
            ["steve@example.com"] = ("correct horse", "SkinSteve", "5f1e0c1d2b3a49c8a7d6e5f4a3b2c1d0"),
        };

    /// <summary>(server id, login) → (password, profile name, profile id).</summary>
    public static readonly IReadOnlyDictionary<(string, string), (string Password, string Name, string Id)> UnifiedUsers =
        new Dictionary<(string, string), (string, string, string)>
        {
            [(UnifiedServerId, "alex")] = ("battery staple", "PassAlex", "0a1b2c3d4e5f46a7b8c9d0e1f2a3b4c5"),
        };

    public static void Map(WebApplication app)
    {
        app.MapGet("/api/yggdrasil", () => Results.Json(new
        {
            meta = new { serverName = "Stand-in skin site", implementationName = "LanraLix stand-in" },
            skinDomains = Array.Empty<string>(),
        }));

        app.MapPost("/api/yggdrasil/authserver/authenticate", async (HttpRequest request) =>
            Authenticate(await JsonNode.ParseAsync(request.Body), login => YggdrasilUsers.TryGetValue(login, out var user) ? user : null));

        app.MapPost("/{serverId}/authserver/authenticate", async (string serverId, HttpRequest request) =>
        {
            if (!UnifiedUsers.Keys.Any(k => k.Item1 == serverId))
            {
                return Results.Json(new { error = "NotFound", errorMessage = "服务器不存在" }, statusCode: 404);
            }

            return Authenticate(await JsonNode.ParseAsync(request.Body), login => UnifiedUsers.TryGetValue((serverId, login), out var user) ? user : null);
        });
    }

    private static IResult Authenticate(JsonNode? body, Func<string, (string Password, string Name, string Id)?> find)
    {
        var login = body?["username"]?.GetValue<string>() ?? string.Empty;
        var password = body?["password"]?.GetValue<string>() ?? string.Empty;
        if (find(login) is not { } user || user.Password != password)
        {
            return Results.Json(new { error = "ForbiddenOperationException", errorMessage = "Invalid credentials. Invalid username or password." }, statusCode: 403);
        }

        var profile = new { id = user.Id, name = user.Name };
        return Results.Json(new
        {
            accessToken = Guid.NewGuid().ToString("N"),
            clientToken = body?["clientToken"]?.GetValue<string>() ?? Guid.NewGuid().ToString("N"),
            availableProfiles = new[] { profile },
            selectedProfile = profile,
            user = new { id = user.Id },
        });
    }
}
