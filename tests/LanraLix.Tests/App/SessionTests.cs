/*
 * Tests AppSession, which is shared through AppSession.Current and reads AppSettings from the
 * shared settings folder, so the class runs in the "App" collection. The tests cover accounts
 * added, signed out and removed while offline accounts stay out of the list, and the Microsoft
 * client id taken from saved settings. They also cover server status queries that follow
 * EnableQuery and CacheSeconds.
 */
using System.Text.Json.Nodes;
using LanraLix.App.Services;
using LanraLix.Core.Launcher;
using LanraLix.Core.Models;
using LanraLix.Stubs;

namespace LanraLix.Tests.App;

[Collection("App")]
public class SessionTests
{
    [Fact]
    public void Offline_accounts_stay_out_of_the_list_through_sign_in_sign_out_and_removal()
    {
        // With AllowsOfflineLogin false, an offline account saved straight to the store must still
        // not appear in AccountList.
        Assert.False(AppEdition.AllowsOfflineLogin);
        var session = AppSession.Current;
        session.Accounts.Save([session.Accounts.LoginOffline("Steve")]);
        var external = new AccountProfile { Kind = AccountKind.外置, Name = "SkinSteve", AccessToken = "token", ServerUrl = Stubs.Internet.HttpBase + "/api/yggdrasil" };

        session.AddAccount(external);
        var afterSignIn = session.AccountList.Select(a => a.Kind).ToList();
        session.SignOutAccount(external);
        var afterSignOut = session.AccountList.Select(a => a.Kind).ToList();
        session.RemoveAccount(external);

        Assert.Equal([AccountKind.外置], afterSignIn);
        Assert.Equal([AccountKind.外置], afterSignOut);
        Assert.Empty(session.AccountList);
        Assert.Null(session.CurrentAccount);
    }

    [Fact]
    public async Task The_Microsoft_sign_in_sends_the_client_id_of_the_settings()
    {
        var settings = AppSettings.Load();
        settings.MicrosoftClientId = "5e3ce6c0-2b1f-4285-8d4b-75ee78787346";
        settings.Save();

        // The program's start builds the session from the saved settings.
        Activator.CreateInstance(typeof(AppSession), nonPublic: true);
        await MicrosoftAuth.StartDeviceCodeAsync();

        Assert.Equal(settings.MicrosoftClientId, MicrosoftHosts.LastClientId);
    }

    [Fact]
    public async Task With_status_queries_off_no_ping_is_sent()
    {
        using var server = new GameServer(JsonValue.Create("off"));
        var session = AppSession.Current;
        // With EnableQuery off, QueryStatusAsync must return null before any ping, leaving the
        // server's request count at zero.
        session.Settings.EnableQuery = false;

        var status = await session.QueryStatusAsync(new ServerEntry { Address = "127.0.0.1", Port = server.Port });

        Assert.Null(status);
        Assert.Equal(0, server.StatusRequests);
    }

    [Fact]
    public async Task A_status_is_reused_within_the_cache_time_and_pinged_again_with_none()
    {
        using var server = new GameServer(JsonValue.Create("cached"));
        var session = AppSession.Current;
        var entry = new ServerEntry { Address = "127.0.0.1", Port = server.Port };
        session.Settings.EnableQuery = true;
        session.Settings.CacheSeconds = 60;

        var first = await session.QueryStatusAsync(entry);
        // The padded address must still hit the cache, so the cache key ignores surrounding
        // spaces; Assert.Same requires the very same status object.
        var second = await session.QueryStatusAsync(new ServerEntry { Address = " 127.0.0.1 ", Port = server.Port });
        var pingsWithinCacheTime = server.StatusRequests;
        // With CacheSeconds at 0 no cached status counts as fresh, so the third query pings again,
        // making two requests in all.
        session.Settings.CacheSeconds = 0;
        var third = await session.QueryStatusAsync(entry);

        Assert.True(first!.IsOnline);
        Assert.Same(first, second);
        Assert.Equal(1, pingsWithinCacheTime);
        Assert.True(third!.IsOnline);
        Assert.Equal(2, server.StatusRequests);
    }
}
