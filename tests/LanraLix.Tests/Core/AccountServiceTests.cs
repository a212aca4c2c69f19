/*
 * Tests AccountService on a TempFolder. Offline logins trim the name and give Steve the same Uuid
 * twice and Alex another. Accounts are saved, replaced so that one entry remains when "steve"
 * follows "Steve", and removed. Signing out an online account clears its tokens, and accounts.dat
 * is not plain text and loads as empty when it cannot be read.
 */
using LanraLix.Core.Launcher;

namespace LanraLix.Tests.Core;

public class AccountServiceTests
{
    [Fact]
    public void Offline_accounts_are_stored_replaced_signed_out_and_removed()
    {
        using var dir = new TempFolder();
        var service = new AccountService(dir.Path);

        var steve = service.LoginOffline(" Steve ");
        Assert.Equal("Steve", steve.Name);
        // Logging in again as Steve must give the same Uuid; Alex must get a different one.
        Assert.Equal(steve.Uuid, service.LoginOffline("Steve").Uuid);
        Assert.NotEqual(steve.Uuid, service.LoginOffline("Alex").Uuid);

        service.Upsert(steve);
        var reloaded = new AccountService(dir.Path).Load();
        Assert.Equal(steve, Assert.Single(reloaded));

        var lower = service.LoginOffline("steve");
        service.Upsert(lower);
        Assert.Equal("steve", Assert.Single(service.Load()).Name);

        // Remove returns the list left after removal, which is empty here.
        Assert.Empty(service.Remove(lower));
        Assert.Empty(service.Load());
    }

    [Fact]
    public void Signing_out_clears_tokens_of_an_online_account()
    {
        using var dir = new TempFolder();
        var service = new AccountService(dir.Path);
        var online = new AccountProfile
        {
            Kind = AccountKind.微软, Name = "Alex", AccessToken = "token", ClientToken = "client",
            MicrosoftRefreshToken = "refresh", MicrosoftExpiresAt = DateTimeOffset.Now.AddHours(1),
        };
        service.Upsert(online);
        // IsSignedOut is false while the Microsoft account holds its tokens; after SignOut the
        // stored copy has an empty AccessToken and a null refresh token, both in the result and
        // after reloading.
        Assert.False(AccountService.IsSignedOut(online));

        var stored = Assert.Single(service.SignOut(online));

        Assert.True(AccountService.IsSignedOut(stored));
        Assert.Equal("", stored.AccessToken);
        Assert.Null(stored.MicrosoftRefreshToken);
        Assert.True(AccountService.IsSignedOut(Assert.Single(service.Load())));
        // A fresh offline account is not reported as signed out.
        Assert.False(AccountService.IsSignedOut(service.LoginOffline("Alex")));
    }

    [Fact]
    public void An_unreadable_store_loads_as_empty_and_is_not_plain_text()
    {
        using var dir = new TempFolder();
        var service = new AccountService(dir.Path);
        service.Upsert(service.LoginOffline("Steve"));
        var stored = File.ReadAllBytes(Path.Combine(dir.Path, "accounts.dat"));
        // The saved file must not contain the account name as UTF-8 text.
        Assert.DoesNotContain("Steve", System.Text.Encoding.UTF8.GetString(stored));

        // Overwriting the file with plain JSON makes it unreadable to the service, which then
        // loads an empty list instead of throwing.
        dir.Write("accounts.dat", "[{\"Kind\":0,\"Name\":\"Plain\"}]");

        Assert.Empty(service.Load());
    }
}
