// Catalog server stand-in: the launcher's own backend API, over plain HTTP on 127.0.0.1 under
// /mcsl-server (the StubInternet's plain listener). It keeps a server table with a revision log
// and serves: the manifest (etag, 304 on If-None-Match), the full catalog, changes since a
// revision (upserts, removals; truncated when the log no longer reaches back), statuses, tips,
// heat, icons, boosts, submissions (checked; 429 past the daily limit for one device), events,
// metrics, curseforge/resolve and the ads with their signed events. Writes need X-Client-Key.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace LanraLix.Stubs;

public static class CatalogServer
{
    public const string Prefix = "/mcsl-server";

    /// <summary>Submissions one device may make before it gets 429.</summary>
    public const int DailySubmitLimit = 3;

    private static readonly object Gate = new();
    private static readonly Dictionary<string, JsonObject> Servers = new(StringComparer.OrdinalIgnoreCase);
    private static readonly List<(int Revision, string Id, bool Removed)> Log = [];
    private static int _logStart;

    public static int Revision { get; private set; }

    /// <summary>The keys that requests may carry in X-Client-Key: those the App ships (CatalogApiClient and
    /// AdService send the first, the CurseForge resolver AppInfo.CatalogClientKey).</summary>
    public static HashSet<string> ClientKeys { get; } = ["YOUR_CLIENT_KEY", "<catalog-client-key>"];

    /// <summary>CurseForge "projectId/fileId" → the file's name; the files are served by edge.forgecdn.net.</summary>
    public static readonly IReadOnlyDictionary<string, string> CurseFiles = new Dictionary<string, string>
    {
        ["238222/4644453"] = "jei-1.20.1-forge-15.2.0.27.jar",
        ["306612/4671519"] = "jade-1.20.1-forge-11.6.3.jar",
    };

    public static ConcurrentDictionary<string, JsonObject> Statuses { get; } = new(StringComparer.OrdinalIgnoreCase);
    public static ConcurrentDictionary<string, byte[]> Icons { get; } = new(StringComparer.OrdinalIgnoreCase);
    public static List<string> Tips { get; } = [];
    public static ConcurrentDictionary<string, double> Heat { get; } = new(StringComparer.OrdinalIgnoreCase);
    public static List<JsonObject> Ads { get; } = [];

    /// <summary>While set, the ad event endpoint answers 503, as a server in trouble would.</summary>
    public static bool AdEventsFailing { get; set; }

    public static ConcurrentQueue<JsonObject> Submissions { get; } = new();
    public static ConcurrentQueue<JsonObject> Events { get; } = new();
    public static ConcurrentQueue<JsonObject> Metrics { get; } = new();
    public static ConcurrentQueue<JsonObject> AdEvents { get; } = new();
    private static readonly ConcurrentDictionary<string, int> SubmitCounts = new();

    /// <summary>Adds or replaces a server (camelCase catalog JSON with an "id") as a new revision.</summary>
    public static void Publish(JsonObject server)
    {
        lock (Gate)
        {
            var id = server["id"]!.GetValue<string>();
            Servers[id] = (JsonObject)server.DeepClone();
            Log.Add((++Revision, id, false));
        }
    }

    public static void Remove(string id)
    {
        lock (Gate)
        {
            if (Servers.Remove(id))
            {
                Log.Add((++Revision, id, true));
            }
        }
    }

    /// <summary>Forgets the revision log, so that older clients must fetch the full catalog.</summary>
    public static void CompactLog()
    {
        lock (Gate)
        {
            Log.Clear();
            _logStart = Revision;
        }
    }

    public static string CurseUrl(string key, string name) => $"https://edge.forgecdn.net/files/{key.Split('/')[1][..4]}/{key.Split('/')[1][4..]}/{name}";

    public static byte[] CurseFile(string name) => AgentHosts.AgentJar("standin.curse." + name);

    /// <summary>HMAC-SHA256(key, "campaignId|slot|eventType|deviceId|timestamp|nonce") in lower-case hex.</summary>
    public static string AdSignature(string key, string raw)
        => Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(raw)));

    public static void Map(WebApplication app)
    {
        var api = app.MapGroup(Prefix + "/api/v1");
        var writes = app.MapGroup(Prefix + "/api/v1");
        writes.AddEndpointFilter(async (context, next) =>
            ClientKeys.Contains(context.HttpContext.Request.Headers["X-Client-Key"].ToString()) ? await next(context) : Results.Unauthorized());

        api.MapGet("/catalog/manifest", (HttpRequest request) =>
        {
            lock (Gate)
            {
                var etag = Etag();
                if (request.Headers.IfNoneMatch.ToString() == $"\"{etag}\"")
                {
                    return Results.StatusCode(304);
                }

                return Results.Json(new
                {
                    revision = Revision, etag, updatedAt = DateTimeOffset.UtcNow, serverCount = Servers.Count,
                    addressCount = Servers.Values.Count(s => !string.IsNullOrEmpty(s["address"]?.GetValue<string>())), note = $"revision {Revision}",
                });
            }
        });
        api.MapGet("/catalog", () =>
        {
            lock (Gate)
            {
                return Results.Json(new JsonObject
                {
                    ["revision"] = Revision, ["etag"] = Etag(), ["updatedAt"] = DateTimeOffset.UtcNow,
                    ["servers"] = new JsonArray(Servers.Values.Select(s => (JsonNode)s.DeepClone()).ToArray()),
                });
            }
        });
        api.MapGet("/catalog/changes", (int since) =>
        {
            lock (Gate)
            {
                var changed = Log.Where(l => l.Revision > since).GroupBy(l => l.Id, StringComparer.OrdinalIgnoreCase).Select(g => g.Last()).ToList();
                return Results.Json(new JsonObject
                {
                    ["fromRevision"] = since, ["toRevision"] = Revision, ["truncated"] = since < _logStart,
                    ["upserts"] = new JsonArray(changed.Where(c => !c.Removed).Select(c => (JsonNode)Servers[c.Id].DeepClone()).ToArray()),
                    ["removals"] = new JsonArray(changed.Where(c => c.Removed).Select(c => (JsonNode)c.Id).ToArray()),
                });
            }
        });
        api.MapGet("/status", (string ids) => Results.Json(new JsonArray(ids.Split(',')
            .Where(Statuses.ContainsKey).Select(id => (JsonNode)Statuses[id].DeepClone()).ToArray())));
        api.MapGet("/tips", () => Results.Json(Tips));
        api.MapGet("/heat", (int limit) => Results.Json(Heat.OrderByDescending(h => h.Value).Take(limit).Select(h => new { id = h.Key, score = h.Value })));
        api.MapGet("/boosts", () => Results.Json(new { code = 0, data = Array.Empty<object>() }));
        api.MapGet("/icon/{id}", (string id) => Icons.TryGetValue(id, out var png) ? Results.Bytes(png, "image/png") : Results.NotFound());

        writes.MapPost("/submit", async (HttpRequest request) =>
        {
            var body = (await JsonNode.ParseAsync(request.Body))!.AsObject();
            var device = body["deviceId"]?.GetValue<string>() ?? string.Empty;
            var entry = body["entry"] as JsonObject;
            var valid = body["mode"]?.GetValue<string>() switch
            {
                "thread" => Uri.TryCreate(body["threadUrl"]?.GetValue<string>(), UriKind.Absolute, out _),
                "form" => entry is not null && !string.IsNullOrWhiteSpace(entry["name"]?.GetValue<string>())
                    && (!string.IsNullOrWhiteSpace(entry["address"]?.GetValue<string>()) || entry["clientDownloads"] is JsonArray { Count: > 0 }),
                _ => false,
            };
            if (!valid)
            {
                return Results.Json(new { error = "提交内容不完整" }, statusCode: 400);
            }

            if (SubmitCounts.AddOrUpdate(device, 1, (_, n) => n + 1) > DailySubmitLimit)
            {
                return Results.StatusCode(429);
            }

            Submissions.Enqueue(body);
            return Results.Json(new { message = $"已收到「{entry?["name"]?.GetValue<string>() ?? body["threadUrl"]?.GetValue<string>()}」，等待人工审核。" });
        });
        writes.MapPost("/events", async (HttpRequest request) => Record(Events, await JsonNode.ParseAsync(request.Body)));
        writes.MapPost("/metrics", async (HttpRequest request) => Record(Metrics, await JsonNode.ParseAsync(request.Body)));

        writes.MapPost("/curseforge/resolve", async (HttpRequest request) =>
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

        writes.MapGet("/ads", (string slots, int limit) => Results.Json(new JsonObject
        {
            ["data"] = new JsonArray(slots.Split(',').SelectMany(slot => Ads.Where(a => a["slot"]?.GetValue<string>() == slot).Take(limit))
                .Select(a => (JsonNode)a.DeepClone()).ToArray()),
        }));
        writes.MapPost("/ads/event", async (HttpRequest request) =>
        {
            if (AdEventsFailing)
            {
                return Results.StatusCode(503);
            }

            var e = (await JsonNode.ParseAsync(request.Body))!.AsObject();
            var raw = $"{e["campaignId"]}|{e["slot"]}|{e["eventType"]}|{e["deviceId"]}|{e["timestamp"]}|{e["nonce"]}";
            if (e["sign"]?.GetValue<string>() != AdSignature(request.Headers["X-Client-Key"].ToString(), raw))
            {
                return Results.Json(new { error = "bad signature" }, statusCode: 400);
            }

            AdEvents.Enqueue(e);
            return Results.Ok();
        });

        app.MapGet("/files/{a}/{b}/{name}", (string a, string b, string name) =>
            CurseFiles.Any(f => f.Value == name && CurseUrl(f.Key, name).EndsWith($"/{a}/{b}/{name}", StringComparison.Ordinal))
                ? Results.Bytes(CurseFile(name), "application/java-archive")
                : Results.NotFound()).RequireHost("edge.forgecdn.net");
    }

    private static string Etag() => $"rev-{Revision}";

    private static IResult Record(ConcurrentQueue<JsonObject> into, JsonNode? body)
    {
        if (body is not JsonObject item || string.IsNullOrWhiteSpace(item["deviceId"]?.GetValue<string>()) || string.IsNullOrWhiteSpace(item["kind"]?.GetValue<string>()))
        {
            return Results.BadRequest();
        }

        into.Enqueue(item);
        return Results.Ok();
    }
}
