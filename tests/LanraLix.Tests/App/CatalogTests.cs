/*
 * Exercises RemoteCatalogService and IconCache against CatalogServer through a CatalogApiClient on
 * Stubs.Internet.CatalogEndpoint. The tests cover a full catalog sync followed by incremental
 * changes, and a fallback to the full catalog once the change log is compacted. They also cover
 * status and icon lookups, submissions up to a daily limit, event and metric reports tagged with
 * the store's device id, and remote tips. Most tests build their own CatalogStore in a TempFolder,
 * but CatalogServer's members are static and the tips test uses the default store, so the class
 * joins the "App" collection.
 */
using System.Text.Json.Nodes;
using LanraLix.App.Services;
using LanraLix.Core.Models;
using LanraLix.Stubs;

namespace LanraLix.Tests.App;

[Collection("App")]
public class CatalogTests
{
    /// <summary>
    /// Each call makes a fresh client, so the second IconCache in the icon test shares only the
    /// icon folder on disk with the first.
    /// </summary>
    private static CatalogApiClient Api() => new(Stubs.Internet.CatalogEndpoint);

    /// <summary>
    /// Builds the JSON object CatalogServer publishes for one server: the address is the id plus a
    /// fixed suffix, and the port is Minecraft's default 25565.
    /// </summary>
    private static JsonObject Server(string id, string name) => new()
    {
        ["id"] = id, ["name"] = name, ["address"] = id + ".play.example", ["port"] = 25565, ["version"] = "1.20.1", ["region"] = "国内",
    };

    [Fact]
    public async Task Sync_takes_the_full_catalog_then_changes_and_retains_a_removed_favourite()
    {
        using var dir = new TempFolder();
        var store = new CatalogStore(dir.Path);
        // Only "fav" is to be kept when the server removes it; the asserts expect it to end up
        // both in LoadRetained and still in LoadEntries.
        var service = new RemoteCatalogService(store, Api()) { ShouldRetainRemoved = id => id == "fav" };
        var updates = new List<CatalogUpdate>();
        // Updates are collected in order, so updates[1] is read as the update from the second
        // CheckAsync.
        service.UpdateReady += updates.Add;
        CatalogServer.Publish(Server("fav", "Favourite"));
        CatalogServer.Publish(Server("gone", "Gone"));
        CatalogServer.Publish(Server("kept", "Kept"));

        // The first check on an empty store must return true and load all three servers, fav among
        // them.
        Assert.True(await service.CheckAsync());
        var afterFull = store.LoadEntries().Select(e => e.Id).ToList();
        // Between checks, one server is renamed and two are removed; the second check must bring
        // these changes and count 2 removed, even though fav is retained.
        CatalogServer.Publish(Server("kept", "Kept renamed"));
        CatalogServer.Remove("fav");
        CatalogServer.Remove("gone");
        Assert.True(await service.CheckAsync());
        // A third check with nothing new on the server returns false.
        var unchanged = await service.CheckAsync();

        Assert.Contains("fav", afterFull);
        Assert.False(unchanged);
        // After the sync, the store's saved revision equals the server's current one.
        Assert.Equal(CatalogServer.Revision, store.Revision);
        var entries = store.LoadEntries();
        Assert.Equal("Kept renamed", entries.Single(e => e.Id == "kept").Name);
        Assert.DoesNotContain(entries, e => e.Id == "gone");
        Assert.Equal("Favourite", Assert.Single(store.LoadRetained()).Name);
        Assert.Contains(entries, e => e.Id == "fav");
        Assert.Equal(2, updates[1].Removed);
    }

    [Fact]
    public async Task A_truncated_change_log_falls_back_to_the_full_catalog()
    {
        using var dir = new TempFolder();
        var store = new CatalogStore(dir.Path);
        var service = new RemoteCatalogService(store, Api());
        CatalogServer.Publish(Server("early", "Early"));
        await service.CheckAsync();
        CatalogServer.Remove("early");
        CatalogServer.Publish(Server("late", "Late"));
        // With the change log compacted, the revision saved by the first check can no longer be
        // followed by changes, so CheckAsync must load the full catalog: "early" goes and "late"
        // arrives.
        CatalogServer.CompactLog();

        Assert.True(await service.CheckAsync());

        Assert.DoesNotContain(store.LoadEntries(), e => e.Id == "early");
        Assert.Contains(store.LoadEntries(), e => e.Id == "late");
    }

    [Fact]
    public async Task Statuses_and_icons_come_from_the_server_and_the_icon_cache()
    {
        using var dir = new TempFolder();
        var service = new RemoteCatalogService(new CatalogStore(dir.Path), Api());
        // The status under "st1" is what GetStatusesAsync should map; "unknown" has no entry and
        // is left out, so exactly one status comes back.
        CatalogServer.Statuses["st1"] = new JsonObject { ["id"] = "st1", ["online"] = true, ["level"] = "good", ["playersOnline"] = 5, ["sampledAt"] = DateTimeOffset.UtcNow, ["motd"] = "§aHi" };
        CatalogServer.Icons["st1"] = [1, 2, 3];

        var statuses = await service.GetStatusesAsync(["st1", "unknown"]);
        // The three reads below hit the server first, then this instance's memory once the server
        // copy is removed, and then the disk through a new instance on the same folder.
        var icons = new IconCache(Api(), Path.Combine(dir.Path, "icons"));
        var first = await icons.GetAsync("st1");
        CatalogServer.Icons.TryRemove("st1", out _);
        var fromMemory = await icons.GetAsync("st1");
        var fromDisk = await new IconCache(Api(), Path.Combine(dir.Path, "icons")).GetAsync("st1");
        // An id with no icon on the server or on disk yields null.
        var none = await icons.GetAsync("no-icon");

        var status = Assert.Single(statuses!);
        Assert.Equal(("st1", true, "good", 5), (status.Id, status.Online, status.Level, status.PlayersOnline));
        Assert.Equal([1, 2, 3], first);
        Assert.Equal(first, fromMemory);
        Assert.Equal(first, fromDisk);
        Assert.Null(none);
    }

    [Fact]
    public async Task Submitting_a_server_is_accepted_until_the_daily_limit()
    {
        using var dir = new TempFolder();
        var service = new RemoteCatalogService(new CatalogStore(dir.Path), Api());
        var entry = new ServerEntry { Name = "My Server", Address = "my.play.example", Version = "1.20.1" };

        var incomplete = await service.SubmitServerAsync("form", null!, new ServerEntry { Name = "No address" });
        var results = new List<(bool Ok, string Message)>();
        // The loop runs DailySubmitLimit + 1 times because of <=, so the last call is the one past
        // the limit: with a limit of 3 that is four calls, three accepted and the fourth refused.
        // The incomplete submission above does not count, since all of the first DailySubmitLimit
        // results must succeed.
        for (var i = 0; i <= CatalogServer.DailySubmitLimit; i++)
        {
            results.Add(await service.SubmitServerAsync("form", null!, entry));
        }

        Assert.False(incomplete.Ok);
        Assert.Contains("提交内容不完整", incomplete.Message);
        Assert.All(results.Take(CatalogServer.DailySubmitLimit), r => Assert.Equal((true, "已收到「My Server」，等待人工审核。"), r));
        Assert.Equal((false, "今天提交的次数已达上限，请明天再试。"), results[^1]);
        Assert.Contains(CatalogServer.Submissions, s => s["entry"]?["address"]?.GetValue<string>() == "my.play.example");
    }

    [Fact]
    public async Task Launch_events_and_play_time_reach_the_server_with_the_device_id()
    {
        using var dir = new TempFolder();
        var store = new CatalogStore(dir.Path);
        var service = new RemoteCatalogService(store, Api());

        // Both reports are expected to carry the DeviceId of the CatalogStore the service was
        // built with.
        await service.ReportEventAsync("launch", "srv-42");
        var metric = await service.ReportMetricAsync("play_time", 600, "srv-42");

        Assert.Contains(CatalogServer.Events, e => e["deviceId"]!.GetValue<string>() == store.DeviceId
            && e["kind"]!.GetValue<string>() == "launch" && e["serverId"]!.GetValue<string>() == "srv-42");
        Assert.True(metric);
        Assert.Contains(CatalogServer.Metrics, m => m["deviceId"]!.GetValue<string>() == store.DeviceId && m["durationSeconds"]!.GetValue<int>() == 600);
    }

    [Fact]
    public async Task Tips_come_from_the_remote_file_else_from_the_built_in_catalog()
    {
        // The tips file is deleted first so that TipsService starts from the built-in TipsCatalog,
        // and it is deleted again at the end so that later tests see no remote tips.
        var tipsFile = Path.Combine(AppSettings.Directory, "catalog", "tips.json");
        File.Delete(tipsFile);
        var tips = new TipsService();
        var builtIn = tips.Tips;
        CatalogServer.Tips.Clear();
        // The blank " " entry must be dropped; the reloaded list holds only the two non-blank
        // tips.
        CatalogServer.Tips.AddRange(["远程提示一", " ", "远程提示二"]);

        // RefreshTipsAsync runs on a default CatalogStore, and the test expects it to leave the
        // tips where tips.Reload() reads them.
        var fetched = await new RemoteCatalogService(new CatalogStore(), Api()).RefreshTipsAsync();
        tips.Reload();

        Assert.Equal(new LanraLix.Core.Services.TipsCatalog().Load(), builtIn);
        Assert.NotEmpty(builtIn);
        Assert.True(fetched);
        Assert.Equal(["远程提示一", "远程提示二"], tips.Tips);
        Assert.Contains(tips.Next(), tips.Tips);
        File.Delete(tipsFile);
    }
}
