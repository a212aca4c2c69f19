/*
 * Tests SkinService's skin sources and DownloadManager's queue. A skin comes from the skin site
 * for an 外置 account, from Mojang by name for an offline account, or from a file set in
 * LocalSkinStore; an unknown offline name gives null. The download tests set
 * MaxConcurrentDownloads on the shared AppSession settings before creating a DownloadManager. They
 * then check running, queued, cancelled and failed tasks, per-category counts and a category row's
 * text.
 */
using LanraLix.App.Services;
using LanraLix.Core.Launcher;
using LanraLix.Stubs;

namespace LanraLix.Tests.App;

[Collection("App")]
public class SkinAndDownloadTests
{
    [Fact]
    public async Task Skins_come_from_the_skin_site_from_Mojang_or_from_a_local_file()
    {
        using var dir = new TempFolder();
        var skins = new SkinService();
        var external = new AccountProfile { Kind = AccountKind.外置, Name = "SkinSteve", Uuid = "5f1e0c1d2b3a49c8a7d6e5f4a3b2c1d0", ServerUrl = Stubs.Internet.HttpBase + "/api/yggdrasil" };
        var offline = new AccountProfile { Kind = AccountKind.离线, Name = "OfflineFamous" };
        var local = new AccountProfile { Kind = AccountKind.离线, Name = "LocalOnly" };
        // The file's bytes must come back unchanged from the local source.
        var localPng = dir.Write("mine.png", [0x89, 0x50, 0x4E, 0x47]);
        LocalSkinStore.Set(local, localPng);

        var fromSite = await skins.ResolveAsync(external);
        var fromMojang = await skins.ResolveAsync(offline);
        var fromFile = await skins.ResolveAsync(local);
        var unknown = await skins.ResolveAsync(new AccountProfile { Kind = AccountKind.离线, Name = "NobodyHere" });

        // A skin-site account is resolved by its Uuid and reports its ServerUrl as Source.
        Assert.Equal(MojangHosts.Skin(external.Uuid), fromSite!.SkinPng);
        Assert.Equal(external.ServerUrl, fromSite.Source);
        Assert.Equal((true, "Mojang"), (fromMojang!.IsSlim, fromMojang.Source));
        Assert.Equal(MojangHosts.Skin("9b15dea6606e47a4a241420251703c59"), fromMojang.SkinPng);
        Assert.Equal([0x89, 0x50, 0x4E, 0x47], fromFile!.SkinPng);
        Assert.Equal("本地文件", fromFile.Source);
        Assert.Null(unknown);
    }

    [Fact]
    public async Task Downloads_run_within_the_concurrency_setting_cancel_while_queued_and_count_by_category()
    {
        AppSession.Current.Settings.MaxConcurrentDownloads = 1;
        var manager = new DownloadManager();
        var release = new TaskCompletionSource();
        var first = new DownloadTask("Iris", [new DownloadStep(DownloadCategory.光影, "Iris"), new DownloadStep(DownloadCategory.模组, "Sodium")]);
        var second = new DownloadTask("Sodium", [new DownloadStep(DownloadCategory.模组, "Sodium")]);
        // With a limit of 1, first must read 下载中 right after Enqueue, while second waits as 排队中.
        first.Steps[0].Status = DownloadStatus.下载中;

        manager.Enqueue(first, async (_, token) =>
        {
            // The first task holds the only slot until release is set, which keeps second queued
            // long enough to be cancelled.
            await release.Task.WaitAsync(token);
            return (true, "完成");
        });
        // This worker must not run: second is cancelled while still queued, so its Completion
        // gives false and its status is 已取消.
        manager.Enqueue(second, (_, _) => Task.FromResult((true, "不该运行")));

        Assert.Equal(1, manager.MaxConcurrency);
        Assert.Equal(DownloadStatus.下载中, first.Status);
        Assert.Equal(DownloadStatus.排队中, second.Status);
        manager.Cancel(second);
        Assert.False(await second.Completion);
        Assert.Equal(DownloadStatus.已取消, second.Status);
        release.SetResult();
        Assert.True(await first.Completion);

        Assert.Equal("完成", first.Message);
        // On success every step ends 已完成 at 100 percent, including the Sodium step that was never
        // set running.
        Assert.All(first.Steps, s => Assert.Equal((DownloadStatus.已完成, 100d), (s.Status, s.Percentage)));
        // Counts come from the steps: Iris adds one 光影 step, and Sodium is a 模组 step in both
        // tasks, so 模组 totals 2 but only 1 is done because second was cancelled.
        Assert.Equal((1, 1), (manager.Shader.Total, manager.Shader.Done));
        Assert.Equal((2, 1), (manager.Mod.Total, manager.Mod.Done));
        // Both tasks are finished or cancelled, so clearing leaves the manager empty.
        manager.ClearFinished();
        Assert.True(manager.IsEmpty);

        // A category row's percentage text follows the percentage while its counts stay put.
        var raised = new List<string?>();
        manager.Mod.UpdateStage("下载中", true);
        // Judging by the expected text, the arguments are percent, total and done; the handler is
        // attached afterwards, so only the change to 60 is recorded.
        manager.Mod.Update(30, 2, 0);
        manager.Mod.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        manager.Mod.Update(60, 2, 0);
        Assert.Contains(nameof(CategoryProgress.DetailText), raised);
        Assert.Equal("0/2 完成（60%）", manager.Mod.DetailText);
    }

    [Fact]
    public async Task A_failing_or_cancelled_download_is_reported_so()
    {
        // A limit of 2 lets both tasks start, so cancelled is cancelled while running rather than
        // while queued.
        AppSession.Current.Settings.MaxConcurrentDownloads = 2;
        var manager = new DownloadManager();
        var failing = new DownloadTask("坏包", [new DownloadStep(DownloadCategory.游戏本体, "整合包") { Status = DownloadStatus.下载中 }]);
        var cancelled = new DownloadTask("取消", [new DownloadStep(DownloadCategory.模组加载器, "Fabric")]);

        manager.Enqueue(failing, (_, _) => Task.FromResult((false, "整合包格式不对")));
        // This worker ends only through its token.
        manager.Enqueue(cancelled, async (_, token) => { await Task.Delay(Timeout.Infinite, token); return (true, ""); });
        manager.Cancel(cancelled);

        Assert.False(await failing.Completion);
        Assert.False(await cancelled.Completion);
        // A worker returning false marks the task and its step 失败 and keeps the worker's message.
        Assert.Equal((DownloadStatus.失败, "整合包格式不对", DownloadStatus.失败), (failing.Status, failing.Message, failing.Steps[0].Status));
        Assert.Equal((DownloadStatus.已取消, "已取消"), (cancelled.Status, cancelled.Message));
    }

    [Fact]
    public async Task A_running_mod_download_that_is_cancelled_ends_cancelled()
    {
        using var dir = new TempFolder();
        var manager = new DownloadManager();
        var task = new DownloadTask("模组 Sodium", [new DownloadStep(DownloadCategory.模组, "Sodium") { Status = DownloadStatus.下载中 }]);

        // As ModDownloadWindow queues it; the user cancels once the download has begun.
        manager.Enqueue(task, async (_, token) =>
        {
            // The progress callback cancels the task at ModDownloadService's first report, and the
            // task must still end 已取消 rather than failed.
            var outcome = await new ModDownloadService().DownloadAsync("AANobbMI", "1.20.1", "Fabric", dir.Path, new SyncProgress<InstallProgress>(_ => manager.Cancel(task)), token);
            return (outcome.Success, outcome.Message);
        });

        Assert.False(await task.Completion);
        Assert.Equal((DownloadStatus.已取消, "已取消"), (task.Status, task.Message));
    }
}
