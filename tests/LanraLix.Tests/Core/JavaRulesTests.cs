/*
 * Tests the version rules: which Java major a game version needs, which installed runtimes may run
 * it, how version strings become comparable numbers, and which loader versions accept which Java.
 * The three JavaRuntime fixtures differ only in path, major and version string. PickBest receives
 * them in shuffled orders, so the result cannot depend on list position.
 */
using LanraLix.Core.Launcher;
using LanraLix.Core.Models;

namespace LanraLix.Tests.Core;

public class JavaRulesTests
{
    private static readonly JavaRuntime Java8 = new("/j8/bin/javaw.exe", "/j8", 8, "1.8.0_402", true);
    private static readonly JavaRuntime Java17 = new("/j17/bin/javaw.exe", "/j17", 17, "17.0.9", true);
    private static readonly JavaRuntime Java21 = new("/j21/bin/javaw.exe", "/j21", 21, "21.0.1", true);

    [Fact]
    public void The_required_version_comes_from_the_chain_else_from_the_release_table()
    {
        using var game = new GameFolder().WithVanilla().WithChild("fabric-1.20.1");
        game.Write("versions/1.12.2/1.12.2.json", "{\"id\":\"1.12.2\"}");

        // fabric-1.20.1 has no javaVersion of its own but inherits 1.20.1, whose JSON says 17.
        // 1.12.2 has a JSON without javaVersion and gets 8 from the release table, and 1.20.5 has
        // no JSON at all yet still gets 21.
        Assert.Equal(17, JavaRuntimeService.RequiredFeatureVersion(game.Root, "fabric-1.20.1"));
        Assert.Equal(8, JavaRuntimeService.RequiredFeatureVersion(game.Root, "1.12.2"));
        Assert.Equal(21, JavaRuntimeService.RequiredFeatureVersion(game.Root, "1.20.5"));
    }

    [Fact]
    public void Old_versions_take_only_Java_8_and_new_ones_the_closest_newer_Java()
    {
        // 1.13 is the cut: versions below it take only Java 8, while 1.13 and unparsable ids such
        // as "snapshot" allow newer runtimes.
        Assert.False(JavaRuntimeService.AllowsNewerJava("1.12.2"));
        Assert.True(JavaRuntimeService.AllowsNewerJava("1.13"));
        Assert.True(JavaRuntimeService.AllowsNewerJava("snapshot"));

        Assert.Equal(Java8, JavaRuntimeService.PickBest([Java21, Java8, Java17], "1.12.2", 8));
        // 1.8.9 needs 8 and no Java 8 is installed, so a newer runtime is not used as a
        // substitute.
        Assert.Null(JavaRuntimeService.PickBest([Java17, Java21], "1.8.9", 8));
        Assert.Equal(Java17, JavaRuntimeService.PickBest([Java21, Java17, Java8], "1.20.1", 17));
        // When no 17 is installed, the closest newer runtime, 21, wins over the older 8.
        Assert.Equal(Java21, JavaRuntimeService.PickBest([Java21, Java8], "1.20.1", 17));
    }

    [Fact]
    public void Version_keys_compare_minor_numbers_as_numbers()
    {
        // A plain decimal reading would put 1.8 above 1.13. These asserts need the minor parts
        // ordered 8 < 13 < 20, and need 1.13 to map exactly to the double 1.13.
        Assert.True(VersionCompatibility.TryParseVersionKey("1.8.9", out var old) && old < 1.13);
        Assert.True(VersionCompatibility.TryParseVersionKey("1.13", out var pivot) && pivot == 1.13);
        Assert.True(VersionCompatibility.TryParseVersionKey("1.20.1", out var recent) && recent > 1.13);
        // Snapshot ids such as 23w14a and null give no key.
        Assert.False(VersionCompatibility.TryParseVersionKey("23w14a", out _));
        Assert.False(VersionCompatibility.TryParseVersionKey(null, out _));
    }

    [Fact]
    public void Loader_checks_cover_legacy_Forge_NeoForge_and_Fabric_bounds()
    {
        // Forge 14.23.5 for 1.12.2 runs only on 8, and NeoForge 20.4.1 rejects 8. Fabric 0.16.0
        // rejects 23 while 0.17.0 accepts 25. 原版 with an empty loader version always passes.
        Assert.False(LoaderCompatibility.Check("Forge", "14.23.5", "1.12.2", 17).Compatible);
        Assert.True(LoaderCompatibility.Check("Forge", "14.23.5", "1.12.2", 8).Compatible);
        Assert.False(LoaderCompatibility.Check("NeoForge", "20.4.1", "1.20.4", 8).Compatible);
        Assert.False(LoaderCompatibility.Check("Fabric", "0.16.0", "1.20.1", 23).Compatible);
        Assert.True(LoaderCompatibility.Check("Fabric", "0.17.0", "1.20.1", 25).Compatible);
        Assert.True(LoaderCompatibility.Check("原版", "", "1.20.1", 8).Compatible);
    }
}
