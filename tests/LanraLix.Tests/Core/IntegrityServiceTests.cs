/*
 * Checks IntegrityService.CheckAsync against a game folder built by GameFolder. That folder holds
 * one vanilla version whose jar, single library and single asset carry real SHA-1s, so a complete
 * folder gives three passes. The tests then delete or overwrite files, add an inheriting version
 * with a natives classifier, or ask for a version that has no JSON. Each test reads the report's
 * counts, its issue list and the Fail entries sent to a progress callback.
 */
using System.Text.Json.Nodes;
using LanraLix.Core.Launcher;

namespace LanraLix.Tests.Core;

public class IntegrityServiceTests
{
    [Fact]
    public async Task A_complete_version_is_healthy()
    {
        using var game = new GameFolder().WithVanilla();

        var report = await new IntegrityService().CheckAsync(game.Root, GameFolder.Vanilla);

        Assert.True(report.IsHealthy);
        // The three checked items are the client jar, the one library and the one asset listed in
        // index 5.
        Assert.Equal(3, report.Passed);
    }

    [Fact]
    public async Task Missing_and_altered_files_are_counted_and_listed()
    {
        using var game = new GameFolder().WithVanilla();
        // Deleting the library gives one Missing. Overwriting the asset object at its hash path
        // keeps the file present but changes its SHA-1, which gives one HashMismatch.
        File.Delete(Path.Combine(game.Root, "libraries", GameFolder.LibraryPath));
        var assetHash = GameFolder.Sha1(GameFolder.Asset);
        game.Write($"assets/objects/{assetHash[..2]}/{assetHash}", "changed");
        var log = new List<IntegrityLogEntry>();

        // Entries reach the log through the progress callback, and one Fail entry is expected per
        // problem.
        var report = await new IntegrityService().CheckAsync(game.Root, GameFolder.Vanilla, new SyncProgress<IntegrityLogEntry>(log.Add));

        Assert.False(report.IsHealthy);
        // The counts add up: 3 checked = 1 passed (the client jar) + 1 missing + 1 hash mismatch.
        Assert.Equal((3, 1, 1, 1), (report.Checked, report.Passed, report.Missing, report.HashMismatch));
        Assert.Contains(report.Issues, i => i.Category == "库文件" && i.Target == GameFolder.LibraryPath && i.Reason == "文件缺失");
        Assert.Contains(report.Issues, i => i.Category == "资源" && i.Target == "minecraft/lang.json");
        Assert.Equal(2, log.Count(e => e.Kind == IntegrityLogKind.Fail));
    }

    [Fact]
    public async Task A_natives_classifier_named_with_the_arch_placeholder_is_checked()
    {
        using var game = new GameFolder().WithVanilla();
        // Every OS maps to natives-${arch}, so the key the service must look up is natives-64 or
        // natives-32 on this host, and the classifier entry is named with that resolved key.
        var natives = new JsonObject { ["windows"] = "natives-${arch}", ["linux"] = "natives-${arch}", ["osx"] = "natives-${arch}" };
        var classifier = "natives-" + (Environment.Is64BitOperatingSystem ? "64" : "32");
        game.Write("versions/old/old.json", new JsonObject
        {
            ["id"] = "old",
            ["inheritsFrom"] = GameFolder.Vanilla,
            ["libraries"] = new JsonArray(new JsonObject
            {
                ["name"] = "org.lwjgl:lwjgl-platform:2.9.4",
                ["natives"] = natives,
                ["downloads"] = new JsonObject { ["classifiers"] = new JsonObject { [classifier] = new JsonObject { ["path"] = "org/lwjgl/platform-natives.jar", ["sha1"] = "00", ["size"] = 1 } } },
            }),
        }.ToJsonString());

        // The classifier jar is never written, so seeing it reported missing shows the placeholder
        // was resolved; its sha1 value is never reached.
        var report = await new IntegrityService().CheckAsync(game.Root, "old");

        Assert.Contains(report.Issues, i => i.Target == "org/lwjgl/platform-natives.jar" && i.Reason == "文件缺失");
    }

    [Fact]
    public async Task A_missing_version_is_reported_as_missing()
    {
        // No WithVanilla here, so the folder has no versions at all.
        using var game = new GameFolder();

        var report = await new IntegrityService().CheckAsync(game.Root, "nope");

        Assert.False(report.IsHealthy);
        // Assert.Single shows that a missing version JSON yields exactly one issue and nothing
        // else is checked.
        Assert.Equal("版本 JSON 不存在", Assert.Single(report.Issues).Reason);
    }
}
