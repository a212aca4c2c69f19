/*
 * Builds the launch command for a Fabric profile that inherits from the vanilla 1.20.1 profile,
 * with and without version isolation, and checks the merged result. It expects the Fabric main
 * class, memory flags, a classpath with both profiles' libraries that ends in the parent's client
 * jar, and the offline name with the dash-free UUID. It also expects the window size, and no
 * unreplaced ${...} placeholder, demo flag or quick-play flag.
 */
using LanraLix.Core.Launcher;

namespace LanraLix.Tests.Core;

public class GameArgumentsBuilderTests
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task An_inheriting_profile_builds_a_complete_offline_command_line(bool isolation)
    {
        using var game = new GameFolder().WithVanilla().WithChild("fabric-1.20.1");
        var account = new AccountService(game.Root).LoginOffline("Steve");

        using var builder = new GameArgumentsBuilder(game.Root, "fabric-1.20.1");
        var args = await builder.BuildAsync(account, 512, 2048, 854, 480, fullScreen: false, isVersionIsolation: isolation, launcherVersion: "1.0.0");
        var line = string.Join(" ", args.Segments);

        Assert.Equal("net.fabricmc.loader.impl.launch.knot.KnotClient", args.MainClass);
        Assert.Contains("-Xms512M -Xmx2048M", line);
        Assert.Contains("-DFabricMcEmu=net.minecraft.client.main.Main", line);
        Assert.EndsWith(Path.Combine("versions", "1.20.1", "1.20.1.jar"), args.ClientJarPath);
        // The classpath is cut from the text after -cp " up to the next quote and split on ';', so
        // its last entry can be compared with ClientJarPath.
        var classpath = line.Split("-cp \"")[1].Split('"')[0].Split(';');
        Assert.Contains(Path.Combine(game.Root, "libraries", "com", "example", "lib", "1.0", "lib-1.0.jar"), classpath);
        Assert.Contains(Path.Combine(game.Root, "libraries", "net", "fabricmc", "fabric-loader", "0.16.9", "fabric-loader-0.16.9.jar"), classpath);
        Assert.Equal(args.ClientJarPath, classpath[^1]);
        Assert.Contains("--username Steve", line);
        Assert.Contains("--uuid " + account.Uuid.Replace("-", ""), line);
        Assert.Contains("--version \"fabric-1.20.1\"", line);
        Assert.Contains("--assetIndex 5", line);
        // With isolation the game directory is the version's own folder under versions; otherwise
        // it is the game root.
        var gameDir = isolation ? Path.Combine(game.Root, "versions", "fabric-1.20.1") : game.Root;
        Assert.Contains($"--gameDir \"{gameDir}\"", line);
        Assert.Contains("--width 854 --height 480", line);
        Assert.DoesNotContain("${", line);
        Assert.DoesNotContain("--demo", line);
        Assert.DoesNotContain("--quickPlayPath", line);
    }
}
