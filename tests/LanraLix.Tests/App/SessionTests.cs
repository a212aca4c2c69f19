using LanraLix.App.Services;
using LanraLix.Core.Launcher;
using LanraLix.Stubs;

namespace LanraLix.Tests.App;

[Collection("App")]
public class SessionTests
{
    [Fact]
    public void Offline_accounts_stay_out_of_the_list_through_sign_in_sign_out_and_removal()
    {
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
}
