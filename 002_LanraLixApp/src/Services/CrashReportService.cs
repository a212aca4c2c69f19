/*
 * Gathers evidence after a game run by copying files from the crash-reports and logs folders under
 * an optional version directory and the game root. The files go into a new timestamped folder
 * beneath the app's own crash-reports directory. The result is that folder and the copied paths,
 * or null when no source folder exists or no file was copied.
 */
namespace LanraLix.App.Services;

/// <summary>
/// 收集最新一次游戏运行的崩溃线索并归档。
///
/// 来源是实例目录与游戏根目录下的 crash-reports/ 和 logs/。
/// </summary>
public sealed class CrashReportService
{
    public static string Root => Path.Combine(AppSettings.Directory, "crash-reports");

    /// <summary>归档最近一次启动的证据；一条证据都没有时返回 null。</summary>
    public (string Directory, IReadOnlyList<string> Files)? Collect(string gameRoot, string versionId, string? versionDirectory = null)
    {
        var sources = new List<(DirectoryInfo Dir, bool LatestOnly)>();
        // The version directory is searched before the game root, and crash-reports before logs
        // within each. This order decides which file keeps its plain name when names clash.
        foreach (var root in new[] { versionDirectory, gameRoot })
        {
            if (string.IsNullOrWhiteSpace(root))
            {
                continue;
            }

            foreach (var relative in new[] { "crash-reports", "logs" })
            {
                var dir = new DirectoryInfo(Path.Combine(root, relative));
                if (dir.Exists)
                {
                    sources.Add((dir, LatestOnly: relative == "logs"));
                }
            }
        }

        if (sources.Count == 0)
        {
            return null;
        }

        // The folder name is the local time as yyyyMMdd-HHmmss plus the sanitised version id, so
        // two collections in the same second share one folder.
        var bundle = Path.Combine(Root, $"{DateTime.Now:yyyyMMdd-HHmmss}_{Sanitize(versionId)}");
        Directory.CreateDirectory(bundle);

        var copied = new List<string>();
        foreach (var (dir, latestOnly) in sources)
        {
            // 日志目录只取 latest.log，不复制历史日志。
            var files = latestOnly
                ? dir.EnumerateFiles("latest.log", SearchOption.TopDirectoryOnly)
                : dir.EnumerateFiles("*", SearchOption.AllDirectories);
            foreach (var file in files)
            {
                try
                {
                    var name = file.Name;
                    var target = Path.Combine(bundle, name);
                    // Files from subfolders are flattened by name. A second file with the same
                    // name gets its source folder name as a prefix, so two latest.log files become
                    // latest.log and logs_latest.log. A third clash overwrites the prefixed copy.
                    if (File.Exists(target))
                    {
                        target = Path.Combine(bundle, $"{dir.Name}_{name}");
                    }

                    File.Copy(file.FullName, target, overwrite: true);
                    copied.Add(target);
                }
                catch (Exception ex)
                {
                    // A failed copy is logged and skipped, so the remaining files are still
                    // collected.
                    App.LogLine($"复制崩溃日志失败（{file.FullName}）：{ex.Message}");
                }
            }
        }

        if (copied.Count == 0)
        {
            return null;
        }

        return (bundle, copied);
    }

    private static string Sanitize(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            // Each character that is invalid in a file name becomes '_'.
            name = name.Replace(c, '_');
        }

        return name;
    }
}
