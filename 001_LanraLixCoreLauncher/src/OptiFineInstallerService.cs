/*
 * Installs OptiFine by running its installer jar with Java against the game directory, then
 * finding the version it created. Version ids are listed before and after the run, and the first
 * new id containing "OptiFine" is taken as the result. A nonzero exit code, or no such id, is
 * reported as a failure that includes the installer's output.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LanraLix.Core.Launcher;

/// <summary>
/// 用本机 Java 运行 OptiFine 安装器（--installClient 指向游戏目录），返回它新建的版本 id。
/// </summary>
public sealed class OptiFineInstallerService
{
    public async Task<OptiFineInstallOutcome> InstallAsync(
        string gameRoot,
        string javaPath,
        string installerJar,
        IProgress<InstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(installerJar))
        {
            return new OptiFineInstallOutcome(false, string.Empty, "找不到 OptiFine 安装器：" + installerJar);
        }

        progress?.Report(new InstallProgress("正在运行 OptiFine 安装器"));
        // The snapshot is taken before the run so versions that already existed are not mistaken
        // for the new one.
        var before = GameInstallationService.ExistingVersionIds(gameRoot);
        int exitCode;
        string output;
        try
        {
            (exitCode, output) = await GameInstallationService.RunJavaAsync(javaPath, gameRoot, cancellationToken,
                "-jar", installerJar, "--installClient", gameRoot).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Only these two exception types become a failed outcome; others, including
            // cancellation, propagate.
            return new OptiFineInstallOutcome(false, string.Empty, "无法运行 OptiFine 安装器：" + ex.Message);
        }

        // Ids are compared case-insensitively, so an id that differs from an older one only in
        // case does not count as new.
        var created = GameInstallationService.ExistingVersionIds(gameRoot).Except(before, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(id => id.Contains("OptiFine", StringComparison.OrdinalIgnoreCase));
        if (exitCode != 0 || created == null)
        {
            return new OptiFineInstallOutcome(false, string.Empty, $"OptiFine 安装器失败（退出码 {exitCode}）：{output.Trim()}");
        }

        progress?.Report(new InstallProgress("OptiFine 安装完成", 100));
        return new OptiFineInstallOutcome(true, created, "已安装 " + created);
    }
}
