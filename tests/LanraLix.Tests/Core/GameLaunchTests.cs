/*
 * Launches games through GameLaunchService with an offline Steve account and the javaw.exe in
 * AdoptiumHost.JdkFolder. It then reads launch-args.txt from the game directory to check the main
 * class, memory, account, classpath, join-server arguments and game directory. Failures are
 * checked for a missing version, a missing Java, and a game told through LANRALIX_GAME_EXIT to
 * exit with code 3. SplitServerAddress's split of host and port is tested on its own.
 */
using LanraLix.Core.Launcher;
using LanraLix.Stubs;

namespace LanraLix.Tests.Core;

public class GameLaunchTests
{
    private static string StandInJava => Path.Combine(AdoptiumHost.JdkFolder, "bin", "javaw.exe");

    /// <summary>
    /// Every request carries a ServerAddress with port 25570 so that the join arguments can be
    /// checked; isolation defaults to true.
    /// </summary>
    private static GameLaunchRequest Request(string root, string version, bool isolation = true) => new()
    {
        GameRoot = root,
        VersionId = version,
        JavaPath = StandInJava,
        Account = new AccountService(root).LoginOffline("Steve"),
        MaxMemoryMb = 2048,
        IsVersionIsolation = isolation,
        ServerAddress = "play.example:25570",
    };

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task An_offline_launch_starts_java_with_the_game_and_the_server(bool isolation)
    {
        using var game = new GameFolder().WithVanilla();
        var log = new List<string>();

        var outcome = await new GameLaunchService().LaunchAsync(Request(game.Root, GameFolder.Vanilla, isolation), log.Add, null);

        Assert.True(outcome.Success, outcome.Message);
        await outcome.Process!.WaitForExitAsync();
        var folder = isolation ? Path.Combine(game.Root, "versions", GameFolder.Vanilla) : game.Root;
        var args = File.ReadAllLines(Path.Combine(folder, "launch-args.txt"));
        Assert.Contains("net.minecraft.client.main.Main", args);
        Assert.Contains("-Xmx2048M", args);
        Assert.Contains("Steve", args);
        Assert.Contains(args, a => a.Split(';').Contains(Path.Combine(game.Root, "versions", "1.20.1", "1.20.1.jar")));
        // The newer profile joins through --quickPlayMultiplayer with the whole host:port value.
        Assert.Equal("play.example:25570", args[Array.IndexOf(args, "--quickPlayMultiplayer") + 1]);
        Assert.Equal(folder, args[Array.IndexOf(args, "--gameDir") + 1]);
        Assert.Contains(log, l => l.StartsWith("[stand-in game] started", StringComparison.Ordinal));
        Assert.Equal(outcome.Process.Id, outcome.ProcessId);
    }

    [Fact]
    public async Task Older_versions_join_with_server_and_port()
    {
        using var game = new GameFolder();
        game.Write("versions/1.12.2/1.12.2.json", """{"id":"1.12.2","mainClass":"net.minecraft.client.main.Main","minecraftArguments":"--username ${auth_player_name} --version ${version_name}"}""");

        var outcome = await new GameLaunchService().LaunchAsync(Request(game.Root, "1.12.2"), _ => { }, null);

        Assert.True(outcome.Success, outcome.Message);
        await outcome.Process!.WaitForExitAsync();
        var args = File.ReadAllLines(Path.Combine(game.Root, "versions", "1.12.2", "launch-args.txt"));
        // This profile only has minecraftArguments, and the join must be the last four arguments,
        // --server host --port port, split from the same address.
        Assert.Equal(["--server", "play.example", "--port", "25570"], args[^4..]);
    }

    [Fact]
    public async Task A_missing_version_or_Java_and_a_game_that_exits_with_an_error_are_reported()
    {
        using var game = new GameFolder().WithVanilla();
        var service = new GameLaunchService();

        var noVersion = await service.LaunchAsync(Request(game.Root, "1.99"), _ => { }, null);
        // The with expression replaces only JavaPath, and the failure message must name the
        // missing path.
        var noJava = await service.LaunchAsync(Request(game.Root, GameFolder.Vanilla) with { JavaPath = "/no/java.exe" }, _ => { }, null);
        // The variable is cleared in finally so that later launches run normally; the failure must
        // carry the exit code and the game's output.
        Environment.SetEnvironmentVariable("LANRALIX_GAME_EXIT", "3");
        GameLaunchOutcome crashed;
        try
        {
            crashed = await service.LaunchAsync(Request(game.Root, GameFolder.Vanilla), _ => { }, null);
        }
        finally
        {
            Environment.SetEnvironmentVariable("LANRALIX_GAME_EXIT", null);
        }

        Assert.False(noVersion.Success);
        Assert.Contains("1.99", noVersion.Message);
        Assert.False(noJava.Success);
        Assert.Contains("/no/java.exe", noJava.Message);
        Assert.False(crashed.Success);
        Assert.Contains("退出码 3", crashed.Message);
        Assert.Contains("[stand-in game] started", crashed.Message);
    }

    /// <summary>
    /// Without a port, 25565 is used. Brackets around an IPv6 host are removed, a bare IPv6 address
    /// is not split on its colons, and a non-numeric port falls back to 25565.
    /// </summary>
    [Theory]
    [InlineData("play.example", "play.example", 25565)]
    [InlineData("play.example:25570", "play.example", 25570)]
    [InlineData("[2001:db8::1]:25570", "2001:db8::1", 25570)]
    [InlineData("[2001:db8::1]", "2001:db8::1", 25565)]
    [InlineData("2001:db8::1", "2001:db8::1", 25565)]
    [InlineData("play.example:abc", "play.example", 25565)]
    public void Server_addresses_split_into_host_and_port(string address, string host, int port)
        => Assert.Equal((host, port), GameLaunchService.SplitServerAddress(address));
}
