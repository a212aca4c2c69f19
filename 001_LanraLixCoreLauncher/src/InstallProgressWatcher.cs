/*
 * Reports install progress for a game directory on a timer. Start records a baseline of the file
 * count and bytes under versions, libraries and assets/objects. Each tick then re-counts them and
 * reports only the growth since that baseline, tagged with the last known stage and percentage.
 * ReportExternal replaces that stage and percentage and passes its report straight through. While
 * opaque mode is on, ticks report nothing, and the caller reports elapsed time through
 * ReportOpaqueStep instead.
 */
using System;
using System.IO;
using System.Threading;

namespace LanraLix.Core.Launcher;

/// <summary>
/// 安装进度的集中监视：每 intervalMs 盘点游戏目录下新落地的文件与字节，连同当前阶段一起报告；
/// 外部的细分进度原样转发；安装器这类没有细分进度的步骤切到不定量模式，按耗时报告。
/// </summary>
public sealed class InstallProgressWatcher : IDisposable
{
    private readonly string _gameRoot;
    private readonly IProgress<InstallProgress> _progress;
    private readonly Timer _timer;
    private readonly int _intervalMs;
    /// <summary>
    /// Counts taken by Start; each tick subtracts them so only files that appeared during this
    /// install are reported.
    /// </summary>
    private (int Files, long Bytes) _baseline;
    private string _stage = string.Empty;
    private int _percentage = -1;
    private volatile bool _opaque;

    public InstallProgressWatcher(string gameRoot, IProgress<InstallProgress> progress, int intervalMs)
    {
        _gameRoot = gameRoot;
        _progress = progress;
        // Clamped so a tiny or negative interval ticks no more often than every 50 ms, e.g. 10
        // becomes 50.
        _intervalMs = Math.Max(50, intervalMs);
        // The timer is created stopped; nothing is sampled until Start gives it a due time and
        // period.
        _timer = new Timer(_ => Tick());
    }

    public void Start(string stage)
    {
        _stage = stage;
        _baseline = Sample();
        _progress.Report(new InstallProgress(stage));
        _timer.Change(_intervalMs, _intervalMs);
    }

    public void ReportExternal(InstallProgress progress)
    {
        _stage = progress.Stage;
        _percentage = progress.Percentage;
        _progress.Report(progress);
    }

    public void SetOpaqueMode(bool opaque) => _opaque = opaque;

    /// <summary>
    /// Elapsed time is shown as whole minutes and zero-padded seconds, e.g. 75 seconds reads 1:15.
    /// </summary>
    public void ReportOpaqueStep(string stage, TimeSpan elapsed)
        => _progress.Report(new InstallProgress($"{stage}（已用 {(int)elapsed.TotalMinutes}:{elapsed.Seconds:00}）"));

    private void Tick()
    {
        // The timer keeps firing in opaque mode; the tick simply skips the directory scan.
        if (_opaque)
        {
            return;
        }

        var (files, bytes) = Sample();
        // Clamped at zero so files removed since the baseline never show a negative count.
        var newFiles = Math.Max(0, files - _baseline.Files);
        var newBytes = Math.Max(0, bytes - _baseline.Bytes);
        // Bytes are shown in MB with one decimal, e.g. 5,242,880 new bytes reads 5.0 MB; the raw
        // byte count goes in FileDone.
        _progress.Report(new InstallProgress(_stage, _percentage,
            $"已下载 {newFiles} 个文件 / {newBytes / 1024d / 1024d:0.0} MB", FileDone: newBytes));
    }

    private (int Files, long Bytes) Sample()
    {
        var files = 0;
        long bytes = 0;
        foreach (var folder in new[] { "versions", "libraries", Path.Combine("assets", "objects") })
        {
            var path = Path.Combine(_gameRoot, folder);
            if (!Directory.Exists(path))
            {
                continue;
            }

            foreach (var file in new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories))
            {
                try
                {
                    bytes += file.Length;
                    files++;
                }
                catch (IOException)
                {
                    // 正在写入的文件下一轮再数。
                }
            }
        }

        return (files, bytes);
    }

    public void Dispose() => _timer.Dispose();
}
