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
        Assert.Equal(3, report.Passed);
    }

    [Fact]
    public async Task Missing_and_altered_files_are_counted_and_listed()
    {
        using var game = new GameFolder().WithVanilla();
        File.Delete(Path.Combine(game.Root, "libraries", GameFolder.LibraryPath));
        var assetHash = GameFolder.Sha1(GameFolder.Asset);
        game.Write($"assets/objects/{assetHash[..2]}/{assetHash}", "changed");
        var log = new List<IntegrityLogEntry>();

        var report = await new IntegrityService().CheckAsync(game.Root, GameFolder.Vanilla, new SyncProgress<IntegrityLogEntry>(log.Add));

        Assert.False(report.IsHealthy);
        Assert.Equal((3, 1, 1, 1), (report.Checked, report.Passed, report.Missing, report.HashMismatch));
        Assert.Contains(report.Issues, i => i.Category == "库文件" && i.Target == GameFolder.LibraryPath && i.Reason == "文件缺失");
        Assert.Contains(report.Issues, i => i.Category == "资源" && i.Target == "minecraft/lang.json");
        Assert.Equal(2, log.Count(e => e.Kind == IntegrityLogKind.Fail));
    }

    [Fact]
    public async Task A_missing_version_is_reported_as_missing()
    {
        using var game = new GameFolder();

        var report = await new IntegrityService().CheckAsync(game.Root, "nope");

        Assert.False(report.IsHealthy);
        Assert.Equal("版本 JSON 不存在", Assert.Single(report.Issues).Reason);
    }
}
