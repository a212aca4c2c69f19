/*
 * Installs a game version for the current session in stages: the base game, then an optional mod
 * loader, then an optional shader, then a rename to the user's chosen name. The local gameVersion
 * carries the directory name forward. Each stage may replace it with the name its installer
 * actually produced, and later stages install into that directory. Each stage marks its
 * DownloadStep as downloading and, on success, as complete at 100 percent. A failure returns early
 * with a message and a null version id, and the shared progress watcher is disposed on every exit
 * path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

using LanraLix.Core.Launcher;

namespace LanraLix.App.Services
{
    /// <summary>
    /// 版本安装编排：游戏本体 → 模组加载器 → 光影；
    /// 装完加载器后按其版本补齐游戏文件；
    /// 最后改成用户想要的名字（重名就顺延）。
    /// </summary>
    public static class VersionInstallService
    {
        /// <summary>执行安装。Success 时 VersionId 是最终落地的目录名（由加载器自行命名的也在内）。</summary>
        public static async Task<(bool Success, string Message, string? VersionId)> InstallAsync(
            VersionInstallPlan plan,
            IReadOnlyList<DownloadStep> steps,
            IProgress<InstallProgress> progress,
            CancellationToken token)
        {
            // Starts as plan.GameVersion and is overwritten by whichever installer names the
            // directory last.
            var session = AppSession.Current;
            var downloader = new ModDownloadService();
            var versionsDir = Path.Combine(session.GameRoot, "versions");
            var gameVersion = plan.GameVersion;
            var notes = new List<string>();

            // 集中进度监视器
            var watcher = new InstallProgressWatcher(session.GameRoot, progress, 500);
            // The finally block disposes the watcher on success, early return or exception alike.
            try
            {
                // Installer progress goes through the watcher rather than straight to the caller's
                // progress.
                var external = new Progress<InstallProgress>(watcher.ReportExternal);
                watcher.Start("正在准备安装");

                // —— 选择覆盖时先删掉目标目录 ——
                var targetVersionDir = Path.Combine(versionsDir, plan.TargetName);
                // Deleting the target first also means the name-taken check in the rename stage
                // will not find it, so the wanted name is kept.
                if (plan.Overwrite && Directory.Exists(targetVersionDir))
                    Directory.Delete(targetVersionDir, true);

                // —— ① 游戏本体（本地已有同版本目录就跳过） ——
                var gameStep = steps.First(s => s.Category == DownloadCategory.游戏本体);
                gameStep.Status = DownloadStatus.下载中;
                // Also used in the rename stage: a base game folder that already existed is never
                // renamed.
                var gameExisted = Directory.Exists(Path.Combine(versionsDir, plan.GameVersion));
                if (!gameExisted)
                {
                    var gameOutcome = await session.Installation.InstallWithFallbackAsync(
                        plan.GameVersion, "原版", null, session.GameRoot,
                        session.Settings.UseMirror, external, token);
                    if (!gameOutcome.Success)
                        return (false, $"游戏本体安装失败：{gameOutcome.Message}", null);
                    // A blank VersionId from the installer falls back to the requested version.
                    gameVersion = string.IsNullOrWhiteSpace(gameOutcome.VersionId) ? plan.GameVersion : gameOutcome.VersionId;
                }
                // Set to complete even when the download was skipped because the folder existed.
                gameStep.Percentage = 100;
                gameStep.Status = DownloadStatus.已完成;

                // —— ② 模组加载器（加载器自行命名的目录就用它自己的名字） ——
                if (plan.Loader != VersionInstallPlan.NoLoader)
                {
                    var loaderStep = steps.First(s => s.Category == DownloadCategory.模组加载器);
                    loaderStep.Status = DownloadStatus.下载中;

                    // The loader is always installed against plan.GameVersion, not against any
                    // renamed directory.
                    var loaderOutcome = await session.Installation.InstallWithFallbackAsync(
                        plan.GameVersion, plan.Loader, plan.LoaderVersion, session.GameRoot,
                        session.Settings.UseMirror, external, token);
                    if (!loaderOutcome.Success)
                        return (false, $"{plan.Loader} 安装失败：{loaderOutcome.Message}", null);

                    // For example, if the loader reports a directory named after itself, that name
                    // replaces "1.20.1" and the file top-up below uses it.
                    gameVersion = string.IsNullOrWhiteSpace(loaderOutcome.VersionId) ? gameVersion : loaderOutcome.VersionId;

                    // 按加载器版本补齐游戏文件
                    await new GameFileDownloader()
                        .DownloadAsync(gameVersion, session.GameRoot,
                            session.Settings.UseMirror, 8, progress, token);

                    // Reached only after the game file top-up finishes; an exception there skips
                    // these lines.
                    loaderStep.Percentage = 100;
                    loaderStep.Status = DownloadStatus.已完成;
                }

                // —— ③ 光影（装到当前版本目录） ——
                if (plan.Shader != VersionInstallPlan.NoShader)
                {
                    var shaderStep = steps.First(s => s.Category == DownloadCategory.光影);
                    shaderStep.Status = DownloadStatus.下载中;
                    // Uses gameVersion, so after a loader install the shader lands in the loader's
                    // directory.
                    var targetDir = Path.Combine(versionsDir, gameVersion);

                    if (plan.Shader == "Iris")
                    {
                        // Any loader other than Fabric or NeoForge, including none, downloads the
                        // Fabric build of Iris.
                        var loaderId = plan.Loader is "Fabric" or "NeoForge" ? plan.Loader : "Fabric";
                        var r = await downloader.DownloadIrisAsync(plan.GameVersion, loaderId,
                            Path.Combine(targetDir, "mods"), progress, token);
                        if (!r.Success) return (false, $"Iris 下载失败：{r.Message}", null);
                    }
                    else if (plan.Shader == "OptiFine")
                    {
                        // OptiFine 先把安装器下载到缓存目录，再用本机 Java 运行它
                        var cache = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            "LanraLix", "optifine-installers");
                        // The installer jar is kept in a per-user cache so the user can run it by
                        // hand if automatic install fails.
                        var r = await downloader.DownloadOptiFineAsync(
                            plan.GameVersion, cache, progress, token);
                        if (!r.Success || string.IsNullOrWhiteSpace(r.FilePath))
                            return (false, $"OptiFine 下载失败：{r.Message}", null);

                        // A null result means no usable Java was found, and the user is told where
                        // the jar was saved.
                        var javaExe = ResolveJavaForOptiFine(session, plan.GameVersion);
                        if (javaExe == null)
                            return (false, $"OptiFine 安装器已下载到 {cache}，但本机没有可用的 Java，无法自动安装。" +
                                          "请手动运行该 jar 完成安装（装好后点设置页的「刷新版本列表」）。", null);

                        // 安装器运行期间没有细分进度：
                        // 切不定量进度 + 计时器每秒报告耗时，别让用户以为卡死了
                        var installer = new OptiFineInstallerService();
                        var started = DateTime.Now;
                        watcher.SetOpaqueMode(true);
                        // The timer's Tick drives ReportOpaqueStep once per second with the time
                        // elapsed since started.
                        var opaqueTimer = new System.Windows.Threading.DispatcherTimer
                        {
                            Interval = TimeSpan.FromSeconds(1)
                        };
                        opaqueTimer.Tick += (_, _) =>
                            watcher.ReportOpaqueStep("正在用 OptiFine 安装器注入（约 1-2 分钟）", DateTime.Now - started);
                        opaqueTimer.Start();
                        // The finally block stops the timer and leaves opaque mode even when the
                        // installer fails, throws or is cancelled.
                        try
                        {
                            var installed = await installer.InstallAsync(
                                session.GameRoot, javaExe, r.FilePath,
                                progress, token);
                            if (!installed.Success || string.IsNullOrWhiteSpace(installed.VersionId))
                                return (false, $"OptiFine 自动安装失败：{installed.Message}\n" +
                                              $"安装器已保留在 {cache}，可手动运行完成安装。", null);
                            // OptiFine 安装器自行定名，最终目录名跟着它走
                            gameVersion = installed.VersionId;
                        }
                        finally
                        {
                            opaqueTimer.Stop();
                            watcher.SetOpaqueMode(false);
                        }
                    }

                    // Any other Shader value skips both branches and is still marked complete.
                    shaderStep.Percentage = 100;
                    shaderStep.Status = DownloadStatus.已完成;
                }

                // —— ④ 改成用户想要的名字 ——
                // 用户的名字被占用时自动顺延（a → a (2)），
                // 而且要告诉用户，别让他以为没重命名
                if (!string.Equals(gameVersion, plan.TargetName, StringComparison.OrdinalIgnoreCase))
                {
                    // The comparison above ignores case, so a directory differing only in case
                    // from TargetName is not renamed.
                    var wanted = plan.TargetName;
                    var desired = wanted;
                    // When the name is taken, a note is recorded so the final message explains the
                    // changed name.
                    if (Directory.Exists(Path.Combine(versionsDir, desired)))
                    {
                        // For example, with "a" and "a (2)" both present, this returns "a (3)".
                        desired = ResolveAvailableName(session.GameRoot, wanted);
                        notes.Add($"「{wanted}」这个目录名已被占用");
                    }
                    // A game folder that was there before may be shared by other versions, so it
                    // stays, and the new name gets a version that inherits it.
                    if (gameExisted && string.Equals(gameVersion, plan.GameVersion, StringComparison.OrdinalIgnoreCase))
                        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(versionsDir, desired)).FullName, desired + ".json"),
                            new JsonObject { ["id"] = desired, ["inheritsFrom"] = gameVersion }.ToJsonString());
                    else if (!GameInstallationService.TryRenameVersion(
                        session.GameRoot, gameVersion, desired, out var renameError))
                        return (false, $"重命名失败：{renameError}", null);
                    // After either branch, the new name is the version reported and made current.
                    gameVersion = desired;
                }

                // The installed version becomes the session's selected version.
                session.CurrentVersionId = gameVersion;
                // With one note, the message ends with that note in full-width parentheses. With
                // none, the tail is empty.
                var tail = notes.Count == 0 ? "" : $"（{string.Join("；", notes)}，已自动装成这个名字）";
                return (true, $"安装完成：{gameVersion}{tail}", gameVersion);
            }
            finally
            {
                // Releases the watcher however the try block exits.
                watcher.Dispose();
            }
        }

        /// <summary>找一个空的目录名：版本名后面加 (2)、(3)…；都占了就加时间戳兜底</summary>
        public static string ResolveAvailableName(string gameRoot, string wanted)
        {
            var versionsDir = Path.Combine(gameRoot, "versions");
            // A free name is returned unchanged.
            if (!Directory.Exists(Path.Combine(versionsDir, wanted))) return wanted;
            // Tries suffixes (2) through (99) in order and returns the first free one.
            for (var index = 2; index < 100; index++)
            {
                var candidate = $"{wanted} ({index})";
                if (!Directory.Exists(Path.Combine(versionsDir, candidate))) return candidate;
            }
            // When all 98 suffixes are taken, falls back to the current time as HHmmss without
            // checking that this name is free.
            return $"{wanted} ({DateTime.Now:HHmmss})";
        }

        /// <summary>
        /// 给 OptiFine 安装器配 Java：优先用户挑好的，否则按游戏需求的版本要求找，
        /// 实在没有也挑一个最高版本的。
        /// </summary>
        private static string? ResolveJavaForOptiFine(AppSession session, string gameVersion)
        {
            // A user-picked runtime wins only if its executable still exists on disk.
            if (session.CurrentJava is { } picked && File.Exists(picked.JavaPath))
                return picked.JavaPath;

            // The version requirement is read for this game version under the game root.
            var requireFeature = JavaRuntimeService.RequiredFeatureVersion(session.GameRoot, gameVersion);
            var candidates = session.GetJavaRuntimes(false)
                .Where(r => File.Exists(r.JavaPath))
                .ToList();
            // Candidates are limited to runtimes whose executable exists.
            var best = JavaRuntimeService.PickBest(candidates, gameVersion, requireFeature);
            if (best is not null) return best.JavaPath;

            // 要求的版本谁都不满足 → 退而求其次用版本最高的
            var fallback = candidates.OrderByDescending(r => r.MajorVersion).FirstOrDefault();
            // Null only when no runtime with an existing executable was found; InstallAsync then
            // asks for a manual install.
            return fallback?.JavaPath;
        }
    }
}
