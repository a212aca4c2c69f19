/*
 * Tests AccountService and MicrosoftAuth sign-ins against the HTTP hosts in LanraLix.Stubs, and
 * checks that GameArgumentsBuilder adds a login agent for external and unified-pass accounts. The
 * Yggdrasil and unified-pass logins are tried with a right and a wrong password. The Microsoft
 * test runs the device-code flow end to end, approving the code from inside the progress callback,
 * then renews the tokens and checks that the saved account is replaced.
 */
using LanraLix.Core.Launcher;
using LanraLix.Stubs;

namespace LanraLix.Tests.Core;

public class SignInTests
{
    /// <summary>
    /// Logging in with the bare base URL must store this API root as the profile's ServerUrl, and
    /// the wrong-password attempt uses the root directly.
    /// </summary>
    private static string SkinSite => Stubs.Internet.HttpBase + "/api/yggdrasil";

    [Fact]
    public async Task Yggdrasil_login_returns_the_profile_and_a_wrong_password_the_servers_message()
    {
        using var dir = new TempFolder();
        var service = new AccountService(dir.Path);

        var profile = await service.LoginYggdrasilAsync(Stubs.Internet.HttpBase, "steve@example.com", "correct horse");

        Assert.Equal(AccountKind.外置, profile.Kind);
        Assert.Equal(("SkinSteve", "5ff5e8ae8d98bfcc24938dc24b19c1cf", SkinSite), (profile.Name, profile.Uuid, profile.ServerUrl));
        Assert.False(string.IsNullOrEmpty(profile.AccessToken));
        Assert.False(string.IsNullOrEmpty(profile.ClientToken));

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.LoginYggdrasilAsync(SkinSite, "steve@example.com", "wrong"));
        // The message is the fixed 外置登录失败 prefix followed by the server's two error texts.
        Assert.Equal("外置登录失败：Invalid credentials. Invalid username or password.", error.Message);
    }

    [Fact]
    public async Task Unified_pass_login_returns_the_profile_for_the_server_id()
    {
        var service = new AccountService(Stubs.Folder);

        var profile = await service.LoginUnifiedPassAsync(AuthServers.UnifiedServerId, Stubs.Internet.HttpBase, "alex", "battery staple");

        Assert.Equal(AccountKind.统一通行证, profile.Kind);
        Assert.Equal(("PassAlex", AuthServers.UnifiedServerId), (profile.Name, profile.UnifiedPassServerId));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.LoginUnifiedPassAsync(AuthServers.UnifiedServerId, Stubs.Internet.HttpBase, "alex", "nope"));
    }

    [Fact]
    public async Task Microsoft_device_code_sign_in_and_renewal()
    {
        using var dir = new TempFolder();
        var device = await MicrosoftAuth.StartDeviceCodeAsync();
        var statuses = new List<string>();
        using var http = new HttpClient();
        // The callback posts the user code to the verification URI and blocks on .Result, so the
        // code is approved before polling goes on and only one status is ever reported.
        var approve = new SyncProgress<string>(s =>
        {
            statuses.Add(s);
            http.PostAsync(device.VerificationUri, new FormUrlEncodedContent(new Dictionary<string, string> { ["user_code"] = device.UserCode })).Result.EnsureSuccessStatusCode();
        });

        var token = await MicrosoftAuth.PollForTokenAsync(device, approve);
        var profile = await MicrosoftAuth.CompleteAsync(token);

        Assert.Single(statuses);
        Assert.Equal((AccountKind.微软, MicrosoftHosts.PlayerName, MicrosoftHosts.PlayerUuid), (profile.Kind, profile.Name, profile.Uuid));
        var service = new AccountService(dir.Path);
        // Upsert comes first so the refresh has a stored entry to replace; afterwards Load holds
        // only the renewed profile.
        service.Upsert(profile);
        var renewed = await service.RefreshMicrosoftAsync(profile);
        Assert.NotEqual(profile.AccessToken, renewed.AccessToken);
        Assert.NotEqual(profile.MicrosoftRefreshToken, renewed.MicrosoftRefreshToken);
        Assert.Equal(renewed, Assert.Single(service.Load()));
        // Renewal without a refresh token must throw MicrosoftAuthException.
        await Assert.ThrowsAsync<MicrosoftAuthException>(() => service.RefreshMicrosoftAsync(profile with { MicrosoftRefreshToken = null }));
    }

    [Fact]
    public async Task External_accounts_launch_with_the_downloaded_login_agent()
    {
        using var game = new GameFolder().WithVanilla();
        var external = new AccountProfile { Kind = AccountKind.外置, Name = "SkinSteve", Uuid = "5ff5e8ae8d98bfcc24938dc24b19c1cf", AccessToken = "t", ServerUrl = SkinSite };
        var pass = new AccountProfile { Kind = AccountKind.统一通行证, Name = "PassAlex", Uuid = "0ad33602a89e36404418bae121d4e4c3", AccessToken = "t", UnifiedPassServerId = AuthServers.UnifiedServerId };
        // On Unix .NET takes ApplicationData from XDG_CONFIG_HOME, which Stubs points at a temp
        // folder, so the agent jars land there.
        var agents = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanraLix", "agent");

        using var builder = new GameArgumentsBuilder(game.Root, GameFolder.Vanilla);
        var externalLine = string.Join(" ", (await builder.BuildAsync(external, 512, 1024, 854, 480, false)).Segments);
        var passLine = string.Join(" ", (await builder.BuildAsync(pass, 512, 1024, 854, 480, false)).Segments);

        // External accounts get authlib-injector with the API root as its argument, and
        // unified-pass accounts get nide8auth with the server id. Each jar is downloaded and
        // stored byte for byte.
        Assert.Contains($"-javaagent:\"{Path.Combine(agents, "authlib-injector.jar")}\"={SkinSite}", externalLine);
        Assert.Equal(AgentHosts.AuthlibJar, File.ReadAllBytes(Path.Combine(agents, "authlib-injector.jar")));
        Assert.Contains($"-javaagent:\"{Path.Combine(agents, "nide8auth.jar")}\"={AuthServers.UnifiedServerId}", passLine);
        Assert.Equal(AgentHosts.Nide8Jar, File.ReadAllBytes(Path.Combine(agents, "nide8auth.jar")));
    }
}
