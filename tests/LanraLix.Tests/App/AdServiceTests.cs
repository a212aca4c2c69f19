using System.Text.Json.Nodes;
using LanraLix.App.Ads;
using LanraLix.App.Services;
using LanraLix.Stubs;

namespace LanraLix.Tests.App;

/// <summary>
/// xUnit runs the tests of one collection one after another, so other App tests can't change these
/// statics and files at the same time.
/// </summary>
[Collection("App")]
public class AdServiceTests
{
    /// <summary>
    /// A missing or unreadable queue file gives an empty string (FileNotFoundException is an
    /// IOException), so the polling loops below compare text instead of throwing.
    /// </summary>
    private static string QueueFile()
    {
        try { return File.ReadAllText(Path.Combine(AppSettings.Directory, "ads-queue.json")); }
        catch (IOException) { return string.Empty; }
    }

    [Fact]
    public async Task Ads_stay_behind_the_edition_gate_and_fetch_cache_and_report_signed_events()
    {
        Assert.False(AppEdition.ShowsAds);
        CatalogServer.Ads.Clear();
        CatalogServer.Ads.Add(new JsonObject { ["adId"] = "ad-1", ["campaignId"] = 77, ["slot"] = "home_hot_top", ["title"] = "Sponsored", ["serverId"] = "srv-ad" });
        Directory.CreateDirectory(AppSettings.Directory);
        foreach (var file in new[] { "ads-cache.json", "ads-queue.json", "ads-hidden.json" })
            File.Delete(Path.Combine(AppSettings.Directory, file));
        var ads = new AdService("device-ads", Stubs.Internet.CatalogEndpoint);

        Assert.True(await ads.RefreshAsync(force: true));
        var item = Assert.Single(ads.ForSlot("home_hot_top"));
        // Nothing answers on loopback port 1. The ad found here can therefore only come from what
        // the first service cached on disk.
        var cached = new AdService("device-ads", "http://127.0.0.1:1/unreachable");
        Assert.True(cached.HasFreshCache);
        Assert.Equal("Sponsored", Assert.Single(cached.ForSlot("home_hot_top")).Title);

        ads.Report(item, "exposure");
        await ads.FlushQueueAsync();
        Assert.Contains(CatalogServer.AdEvents, e => e["eventType"]!.GetValue<string>() == "exposure" && e["deviceId"]!.GetValue<string>() == "device-ads");

        CatalogServer.AdEventsFailing = true;
        try
        {
            ads.Report(item, "click_join");
            await ads.FlushQueueAsync();
            // The background flush that Report started may be rewriting the file at this moment.
            for (var i = 0; i < 20 && !QueueFile().Contains("click_join"); i++) await Task.Delay(50);
            Assert.Contains("click_join", QueueFile());
        }
        finally
        {
            CatalogServer.AdEventsFailing = false;
        }

        // A flush that Report started in the background may still write the failed queue back.
        for (var i = 0; i < 40 && QueueFile() != "[]"; i++)
        {
            await ads.FlushQueueAsync();
            await Task.Delay(50);
        }

        Assert.Contains(CatalogServer.AdEvents, e => e["eventType"]!.GetValue<string>() == "click_join");
        Assert.Equal("[]", QueueFile());

        // Hiding reports a hide; an event reported while another is being sent goes out once.
        var before = CatalogServer.AdEvents.Count;
        ads.Hide(item);
        ads.Report(item, "exposure");
        await ads.FlushQueueAsync();
        for (var i = 0; i < 40 && CatalogServer.AdEvents.Count < before + 2; i++) await Task.Delay(50);
        Assert.Equal(["hide", "exposure"], CatalogServer.AdEvents.Skip(before).Select(e => e["eventType"]!.GetValue<string>()));
        Assert.Empty(ads.ForSlot("home_hot_top"));
    }
}
