/*
 * Tests GameInstallationService, GameFileDownloader, IntegrityService and OptiFineInstallerService
 * against the hosts in LanraLix.Stubs. They cover the remote version list, vanilla, Fabric and
 * Forge installs into a TempFolder with the downloads and checks that follow, and the fallback to
 * the mirror when a source fails. Loader version lists per game version, an OptiFine installer run
 * with the Java in AdoptiumHost.JdkFolder, renaming, and listing of broken versions are covered
 * too. A second class checks InstallProgressWatcher's reports over time.
 */
using System.Text.Json.Nodes;
using LanraLix.Core.Launcher;
using LanraLix.Stubs;

namespace LanraLix.Tests.Core;

public class GameInstallationTests
{
    private static string StandInJava => Path.Combine(AdoptiumHost.JdkFolder, "bin", "java.exe");

    [Fact]
    public async Task The_remote_list_gives_releases_and_snapshots()
    {
        var versions = await new GameInstallationService().GetRemoteVersionsAsync();

        // Only the three releases are expected, in the order the list gives them; 23w31a must be a
        // snapshot marked 远程可下载.
        Assert.Equal(["1.20.1", "1.20.4", "1.12.2"], versions.Where(v => v.Type == "release").Select(v => v.Id));
        Assert.Contains(versions, v => v.Id == "23w31a" && v.Type == "snapshot" && v.Source == VersionSource.远程可下载);
    }

    [Fact]
    public async Task A_vanilla_install_is_healthy_and_a_second_run_skips_every_file()
    {
        using var game = new TempFolder();
        var service = new GameInstallationService();

        // After installing and checking, a second DownloadAsync over the same folder must download
        // nothing and skip all 5 files that the integrity check passed.
        var outcome = await service.InstallWithFallbackAsync("1.20.1", "原版", null, game.Path, false, null, CancellationToken.None);
        var report = await new IntegrityService().CheckAsync(game.Path, "1.20.1");
        var again = await new GameFileDownloader().DownloadAsync("1.20.1", game.Path, false, 4, null, CancellationToken.None);

        Assert.True(outcome.Success, outcome.Message);
        Assert.Equal("1.20.1", outcome.VersionId);
        Assert.True(report.IsHealthy, report.Summary);
        Assert.Equal(5, report.Passed);
        Assert.Equal((true, 0, 0), (again.Success, again.Downloaded, again.Failed));
        Assert.Equal(5, again.Skipped);
    }

    [Fact]
    public async Task A_failing_source_falls_back_to_the_other()
    {
        using var game = new TempFolder();
        // Marking the 1.12.2 version JSON as down makes the first source fail; the install must
        // then succeed through the mirror, naming 镜像源 in its message and recording a packages
        // request to the mirror.
        GameDownloadHosts.Down[GameDownloadHosts.VersionJsonUrl("1.12.2")] = true;

        var outcome = await new GameInstallationService().InstallWithFallbackAsync("1.12.2", "原版", null, game.Path, false, null, CancellationToken.None);

        Assert.True(outcome.Success, outcome.Message);
        Assert.Contains("镜像源", outcome.Message);
        Assert.Contains(GameDownloadHosts.Requests, r => r.StartsWith("bmclapi2.bangbang93.com/v1/packages/", StringComparison.Ordinal));
        Assert.True((await new IntegrityService().CheckAsync(game.Path, "1.12.2")).IsHealthy);
    }

    [Fact]
    public async Task A_Fabric_install_gives_a_chain_the_launcher_can_build()
    {
        using var game = new TempFolder();

        var outcome = await new GameInstallationService().InstallWithFallbackAsync("1.20.1", "Fabric", null, game.Path, true, null, CancellationToken.None);
        var files = await new GameFileDownloader().DownloadAsync(outcome.VersionId!, game.Path, true, 8, null, CancellationToken.None);
        using var builder = new GameArgumentsBuilder(game.Path, outcome.VersionId!);
        var line = string.Join(" ", (await builder.BuildAsync(new AccountService(game.Path).LoginOffline("Steve"), 512, 1024, 854, 480, false)).Segments);

        // The Fabric profile id joins the loader and game versions, and the following download
        // fetches exactly 2 files, the loader jar among them.
        Assert.Equal("fabric-loader-0.16.9-1.20.1", outcome.VersionId);
        Assert.True(files.Success, files.Message);
        Assert.Equal(2, files.Downloaded);
        var loaderJar = Path.Combine(game.Path, "libraries", "net", "fabricmc", "fabric-loader", "0.16.9", "fabric-loader-0.16.9.jar");
        Assert.True(File.Exists(loaderJar));
        Assert.Contains(loaderJar, line);
        Assert.Contains("net.fabricmc.loader.impl.launch.knot.KnotClient", line);
        Assert.Contains(Path.Combine(game.Path, "versions", "1.20.1", "1.20.1.jar"), line);
    }

    [Fact]
    public async Task Forge_installs_through_its_installer()
    {
        using var game = new TempFolder();

        var outcome = await new GameInstallationService().InstallWithFallbackAsync("1.20.1", "Forge", "47.2.0", game.Path, false, null, CancellationToken.None);

        Assert.True(outcome.Success, outcome.Message);
        Assert.Equal("1.20.1-forge-47.2.0", outcome.VersionId);
        // The profile written by the Forge installer must inherit from 1.20.1.
        var json = JsonNode.Parse(File.ReadAllText(Path.Combine(game.Path, "versions", outcome.VersionId!, outcome.VersionId + ".json")))!;
        Assert.Equal("1.20.1", json["inheritsFrom"]!.GetValue<string>());
        Assert.True((await new GameFileDownloader().DownloadAsync(outcome.VersionId!, game.Path, false, 2, null, CancellationToken.None)).Success);
    }

    [Fact]
    public async Task Loader_version_lists_follow_the_game_version()
    {
        var service = new GameInstallationService();
        // The lists are read from the mirror; NeoForge has none for 1.19.2, which gives an empty
        // list.
        service.SetDownloadSource(useMirror: true);

        Assert.Equal(["47.2.0", "47.1.0"], await service.GetForgeVersionsAsync("1.20.1"));
        Assert.Equal(["20.4.237", "20.4.190"], await service.GetNeoForgeVersionsAsync("1.20.4"));
        Assert.Equal(GameDownloadHosts.FabricLoaders, await service.GetFabricLoaderVersionsAsync("1.20.1"));
        Assert.Equal(GameDownloadHosts.QuiltLoaders, await service.GetQuiltLoaderVersionsAsync("1.20.1"));
        Assert.Empty(await service.GetNeoForgeVersionsAsync("1.19.2"));
    }

    [Fact]
    public async Task The_OptiFine_installer_returns_the_version_it_created()
    {
        using var game = new TempFolder();
        // The installer bytes come from ModrinthHost; the second call points at a path that does
        // not exist and must fail.
        var jar = game.Write("OptiFine.jar", ModrinthHost.OptiFineInstaller);

        var outcome = await new OptiFineInstallerService().InstallAsync(game.Path, StandInJava, jar, null, CancellationToken.None);
        var missing = await new OptiFineInstallerService().InstallAsync(game.Path, StandInJava, jar + ".gone", null, CancellationToken.None);

        Assert.True(outcome.Success, outcome.Message);
        Assert.Equal(ModrinthHost.OptiFineVersionId, outcome.VersionId);
        Assert.False(missing.Success);
    }

    [Fact]
    public void Versions_are_renamed_with_their_files_and_id_and_broken_ones_listed_unusable()
    {
        using var game = new GameFolder().WithVanilla().WithChild("fabric-1.20.1");
        // One folder holds invalid JSON and the other inherits from a version not installed here,
        // so both are listed but marked unusable.
        game.Write("versions/broken/broken.json", "{ not json");
        game.Write("versions/orphan/orphan.json", "{\"id\":\"orphan\",\"inheritsFrom\":\"1.7.10\"}");

        // Renaming moves the folder and files and rewrites the id inside the JSON; renaming to
        // 1.20.1, which already exists, fails and sets the error.
        Assert.True(GameInstallationService.TryRenameVersion(game.Root, "fabric-1.20.1", "My Pack", out var error), error);
        Assert.False(GameInstallationService.TryRenameVersion(game.Root, "My Pack", "1.20.1", out var taken));
        var installed = new GameInstallationService().GetInstalledVersions(game.Root);

        Assert.NotNull(taken);
        var renamed = JsonNode.Parse(File.ReadAllText(Path.Combine(game.Root, "versions", "My Pack", "My Pack.json")))!;
        Assert.Equal("My Pack", renamed["id"]!.GetValue<string>());
        // The expected order is alphabetical ignoring case, so broken comes before My Pack and My
        // Pack before orphan.
        Assert.Equal(
            [("1.20.1", true), ("broken", false), ("My Pack", true), ("orphan", false)],
            installed.Select(v => (v.Id, v.IsUsable)));
    }
}

public class InstallProgressWatcherTests
{
    [Fact]
    public async Task The_watcher_reports_landed_files_passes_external_reports_on_and_goes_quiet_in_opaque_mode()
    {
        using var game = new TempFolder();
        var reports = new System.Collections.Concurrent.ConcurrentQueue<InstallProgress>();
        // Reports are collected in a ConcurrentQueue and read while the watcher is still running.
        using var watcher = new InstallProgressWatcher(game.Path, new SyncProgress<InstallProgress>(reports.Enqueue), 50);

        // Start's stage must be the first report; ReportExternal sets the stage and percentage
        // that the later file report keeps.
        watcher.Start("正在准备安装");
        watcher.ReportExternal(new InstallProgress("下载游戏文件", 30));
        game.Write("libraries/a.jar", new byte[2048]);
        // Polls up to 60 times at 50 ms, about 3 seconds, until a report counts the 2048-byte
        // file; 2048 bytes is about 0.002 MB, shown as 0.0 MB.
        for (var i = 0; i < 60 && !reports.Any(r => r.FileDone == 2048); i++) await Task.Delay(50);
        // The first 200 ms pause lets any report in flight arrive; the count must then hold
        // through the next 200 ms until ReportOpaqueStep adds exactly one.
        watcher.SetOpaqueMode(true);
        await Task.Delay(200);
        var quietFrom = reports.Count;
        await Task.Delay(200);
        // The elapsed time is appended to the stage: 75 seconds shows as 1:15.
        watcher.ReportOpaqueStep("正在用 OptiFine 安装器注入", TimeSpan.FromSeconds(75));

        Assert.Equal("正在准备安装", reports.First().Stage);
        Assert.Contains(reports, r => r.Stage == "下载游戏文件" && r.Percentage == 30 && r.Detail == "已下载 1 个文件 / 0.0 MB" && r.FileDone == 2048);
        Assert.Equal(quietFrom + 1, reports.Count);
        Assert.Equal("正在用 OptiFine 安装器注入（已用 1:15）", reports.Last().Stage);
    }
}
