/*
 * Tests the launcher's locally persisted state: heat scores read from a JSON event file, the
 * history/favourites/route store, settings save and load, crash report collection, and the latency
 * probe with its file cache. Several tests read and write the app's real data paths, so they share
 * on-disk state. The "App" collection keeps xUnit from running them in parallel with other tests
 * in that collection.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using LanraLix.App.Services;
using LanraLix.Core.Models;
using LanraLix.Stubs;

namespace LanraLix.Tests.App;

[Collection("App")]
public class LocalStateTests
{
    [Fact]
    public void Heat_decays_with_age_and_favourites_rank_first()
    {
        var now = DateTimeOffset.Now;
        Directory.CreateDirectory(AppSettings.Directory);
        // heat.json is written before HeatService.Current is read, so the scores below come only
        // from these two servers.
        File.WriteAllText(Path.Combine(AppSettings.Directory, "heat.json"), new JsonObject
        {
            ["fresh"] = new JsonArray(new JsonObject { ["Type"] = "launch", ["Time"] = now }),
            ["old"] = new JsonArray(new JsonObject { ["Type"] = "launch", ["Time"] = now.AddDays(-60) }, new JsonObject { ["Type"] = "view", ["Time"] = now.AddDays(-60) }),
        }.ToJsonString());
        var heat = HeatService.Current;

        Assert.Equal(0.1, heat.Score("fresh", false), 0.001);
        // The old server's launch (0.1) plus view (0.05) sum to 0.15, and after 60 days the test
        // expects a quarter of that, 0.0375.
        Assert.Equal((0.1 + 0.05) / 4, heat.Score("old", false), 0.001);
        Assert.Equal(["fresh", "old"], heat.Ranking([]).Select(r => r.ServerId));
        // Naming "old" as a favourite puts it first even though its score is lower.
        Assert.Equal(["old", "fresh"], heat.Ranking(["old"]).Select(r => r.ServerId));
        heat.RecordLaunch("old");
        // One new launch lifts the decayed server above fresh's 0.1.
        Assert.True(heat.Score("old", false) > heat.Score("fresh", false));
    }

    [Fact]
    public void Local_store_keeps_history_favourites_and_routes_across_loads()
    {
        var store = LocalStore.Load();
        store.AddHistory("h1", "Server One", "one.play.example");
        store.AddHistory("h2", "Server Two", "two.play.example");
        Assert.True(store.ToggleFavorite("h1"));
        store.SetPreferredRoute("h1", "ct.one.play.example:25566");
        // Together with h1 and h2 this adds 57 entries. The expected 49 means the list keeps the
        // newest 50 (bulk54 down to bulk5), and removing bulk54 leaves bulk53 at the head.
        for (var i = 0; i < 55; i++) store.AddHistory("bulk" + i, "Bulk", "bulk.play.example");
        store.RemoveHistory("bulk54");

        var reloaded = LocalStore.Load();

        Assert.Equal(49, reloaded.History.Count);
        Assert.Equal("bulk53", reloaded.History[0].ServerId);
        // The uppercase id checks that favourite lookups ignore case.
        Assert.True(reloaded.IsFavorite("H1"));
        Assert.Equal("ct.one.play.example:25566", reloaded.GetPreferredRoute("h1"));
        // A second toggle on a favourite returns false, and the fresh Load on the last line
        // confirms the removal was saved.
        Assert.False(reloaded.ToggleFavorite("h1"));
        reloaded.SetPreferredRoute("h1", null);
        Assert.Null(LocalStore.Load().GetPreferredRoute("h1"));
        Assert.False(LocalStore.Load().IsFavorite("h1"));
    }

    [Fact]
    public void Settings_round_trip_and_an_unreadable_file_gives_defaults()
    {
        var path = AppSettings.FilePath;
        // The real settings file is backed up here and restored in the finally block, so the test
        // leaves the user's settings as they were.
        var backup = File.Exists(path) ? File.ReadAllText(path) : null;
        try
        {
            Assert.Equal(AppInfo.CatalogEndpoint, new AppSettings().CatalogEndpoint);
            var settings = new AppSettings { CatalogEndpoint = "http://127.0.0.1:1/mcsl-server", MaxMemoryMb = 3072, UseMirror = false, ThemeMode = "dark", LastVersionId = "1.20.1" };
            settings.Save();

            var loaded = AppSettings.Load();
            // Comparing serialized JSON checks every saved property without needing an equality
            // override.
            Assert.Equal(JsonSerializer.Serialize(settings), JsonSerializer.Serialize(loaded));

            // Malformed JSON must make Load fall back to default values instead of throwing.
            File.WriteAllText(path, "{ broken");
            Assert.Equal(JsonSerializer.Serialize(new AppSettings()), JsonSerializer.Serialize(AppSettings.Load()));
        }
        finally
        {
            if (backup is null) File.Delete(path); else File.WriteAllText(path, backup);
        }
    }

    [Fact]
    public void Crash_reports_collect_crash_files_and_the_latest_log()
    {
        using var game = new TempFolder();
        game.Write("versions/1.20.1/crash-reports/crash-2026.txt", "Exception in thread main");
        game.Write("versions/1.20.1/logs/latest.log", "version log");
        game.Write("logs/latest.log", "root log");
        // The .gz archive is not among the expected report files below.
        game.Write("logs/2026-12-01.log.gz", "old");

        var report = new CrashReportService().Collect(game.Path, "1.20.1", Path.Combine(game.Path, "versions", "1.20.1"));

        Assert.NotNull(report);
        Assert.StartsWith(CrashReportService.Root, report.Value.Directory);
        // The root latest.log is copied as logs_latest.log so it does not collide with the
        // version's latest.log.
        Assert.Equal(["crash-2026.txt", "latest.log", "logs_latest.log"], report.Value.Files.Select(Path.GetFileName).Order());
        Assert.Equal("root log", File.ReadAllText(Path.Combine(report.Value.Directory, "logs_latest.log")));
        // A folder with no crash files yields null.
        Assert.Null(new CrashReportService().Collect(Path.Combine(game.Path, "empty"), "1.20.1"));
    }

    [Fact]
    public async Task Latency_probe_measures_a_line_and_the_cache_keeps_it()
    {
        using var server = new GameServer(JsonValue.Create("probe"));
        using var dir = new TempFolder();
        // Binding to port 0 gets a free port; stopping the listener leaves nothing accepting on
        // it.
        var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        closed.Start();
        var closedPort = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();

        var (level, ms) = await LocalLatencyProbe.MeasureAsync(new ServerEntry { Id = "p1", Address = "127.0.0.1", Port = server.Port }, TimeSpan.FromSeconds(3));
        var offline = await LocalLatencyProbe.MeasureAsync(new ServerEntry { Address = "127.0.0.1", Port = closedPort }, TimeSpan.FromSeconds(3));
        var noAddress = await LocalLatencyProbe.MeasureAsync(new ServerEntry(), TimeSpan.FromSeconds(3));
        var cache = new LocalLatencyCache(Path.Combine(dir.Path, "latency.json"));
        cache.Set(new LocalLatencyEntry("p1", level, ms, "good", DateTimeOffset.Now));

        Assert.Equal(StatusLevels.FromLatency(ms!.Value), level);
        Assert.NotEqual(StatusLevels.Offline, level);
        Assert.NotNull(ms);
        // A refused connection gives status "offline" with no milliseconds.
        Assert.Equal(("offline", (long?)null), offline);
        Assert.Equal("no-address", noAddress.Status);
        // A new cache instance reads the saved file, and the "P1" lookup shows keys ignore case.
        Assert.Equal(ms, new LocalLatencyCache(Path.Combine(dir.Path, "latency.json")).Get("P1")?.Milliseconds);
    }
}
