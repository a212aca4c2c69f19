// Starts the internet stand-in alone, so that a job can be tried by hand against it.
using System.Text.Json.Nodes;
using LanraLix.Stubs;

var folder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "lanralix-stubs");
await using var internet = await StubInternet.StartAsync(folder);

// The catalog gets the servers, tips and heat of catalog-seed.json; its server at 127.0.0.1 is
// played by a game-server stand-in started here, whose favicon is also its catalog icon.
const int playersOnline = 3, playersMax = 20;
var favicon = MojangHosts.Skin(MicrosoftHosts.PlayerUuid);
using var game = new GameServer(new JsonObject { ["text"] = "本机测试服", ["color"] = "green" }, online: playersOnline, max: playersMax, favicon: favicon);
var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalog-seed.json")))!;
CatalogServer.Tips.AddRange(seed["tips"]!.AsArray().Select(t => t!.GetValue<string>()));
foreach (var (id, score) in seed["heat"]!.AsObject())
{
    CatalogServer.Heat[id] = score!.GetValue<double>();
}

foreach (var server in seed["servers"]!.AsArray().Select(s => s!.AsObject()))
{
    var id = server["id"]!.GetValue<string>();
    if (server["address"]!.GetValue<string>() == "127.0.0.1")
    {
        server["port"] = game.Port;
        CatalogServer.Icons[id] = favicon;
        CatalogServer.Statuses[id] = new JsonObject
        {
            ["id"] = id, ["online"] = true, ["level"] = "good", ["playersOnline"] = playersOnline, ["playersMax"] = playersMax,
            ["versionText"] = server["version"]!.DeepClone(), ["sampledAt"] = DateTimeOffset.UtcNow, ["motd"] = server["name"]!.DeepClone(),
        };
    }

    CatalogServer.Publish(server);
}

Console.WriteLine($"HTTPS_PROXY={internet.ProxyUrl}");
Console.WriteLine($"SSL_CERT_FILE={internet.Certificates.CaPath}");
Console.WriteLine($"plain HTTP stand-ins (Yggdrasil at /api/yggdrasil, Unified Pass at /<serverId>/): {internet.HttpBase}");
Console.WriteLine($"catalog server stand-in (the App's CatalogEndpoint setting): {internet.CatalogEndpoint}");
Console.WriteLine($"game server stand-in (catalog entry 本机测试服): 127.0.0.1:{game.Port}");
Console.WriteLine("Press Ctrl+C to stop.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
