/*
 * Watches an install attempt by summing file count and bytes under the game directories plus any
 * extra roots every five seconds, and cancels the attempt's token source once that sum has stayed
 * the same for 120 seconds. The constructor does not arm the timer; Start does. Each probe calls
 * Sample, compares the result with the previous one and records when it last changed, and any
 * difference, even a drop, counts as progress. Dispose stops further probes; the caller keeps
 * ownership of the token source and reacts to its cancellation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace LanraLix.Core.Launcher;

/// <summary>
/// 对单次安装尝试做“卡死看门狗”。
/// <para>
/// 起因是镜像链路最糟的一种失败形态：源站建立连接后就再不响应任何字节，也不返回错误（例如 Forge CDN 把
/// “元数据本身存在、文件却不存在”的 404 交给 raw.github），下载任务会无限期挂起，而整体超时一直没有指明
/// “本次尝试超时了，请换条源”的出口。结果就是安装永远停在“下载依赖文件，请稍候（0 个文件 / 0 MB）”。
/// </para>
/// <para>
/// 看门狗定时（默认 5 秒）盘点本次尝试实际落下的字节数（<c>versions</c>/<c>libraries</c>/<c>assets</c>，
/// 覆盖 Forge 安装器自己拉回来的原版 client.jar）。该值在 <see cref="StallTimeout"/> 内没有任何进展，就判定为卡死并取消本次尝试，
/// 把候选源换到下一个：有备用源就切过去继续，全部尝试完才对用户报明确的失败。
/// </para>
/// <para>
/// 进展的定义是“前后两次探测字节数有增长”，而不是看进程有没有在输出日志：Forge 安装器在拉取超大文件
/// （例如 jei 的 sources jar）时几十秒不打印任何东西，看日志会把正常的慢下载误杀，看字节数不会。
/// </para>
/// </summary>
internal sealed class DownloadStallGuard : IDisposable
{
    private static readonly TimeSpan ProbeInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(120);
    private static readonly TimeSpan GracePeriod = TimeSpan.FromSeconds(30);

    private readonly string _gameRoot;
    private readonly string[] _extraRoots;
    private readonly CancellationTokenSource _attempt;
    private readonly Action<string>? _onLog;
    private readonly Timer _timer;
    private readonly DateTime _startedAt = DateTime.UtcNow;
    private DateTime _lastChangeAt = DateTime.UtcNow;
    private (int Files, long Bytes)? _lastSignature;
    private int _probing;
    private bool _disposed;

    /// <param name="extraRoots">
    /// 除游戏文件目录外还要合并计数的目录（例如 OptiFine 字节码补丁的临时目录）。
    /// 这些目录存在却一直没有进展时，同样判定为卡死并取消本次尝试。
    /// </param>
    public DownloadStallGuard(
        string gameRoot,
        CancellationTokenSource attempt,
        Action<string>? onLog = null,
        IEnumerable<string>? extraRoots = null)
    {
        _gameRoot = gameRoot;
        _extraRoots = (extraRoots ?? Array.Empty<string>())
            .Where(Directory.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        _attempt = attempt;
        _onLog = onLog;
        // Created with no due time, so no probe runs until Start.
        _timer = new Timer(Probe);
    }

    public void Start()
    {
        _timer.Change(ProbeInterval, ProbeInterval);
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _timer.Dispose();
    }

    private void Probe(object? _)
    {
        // The flag keeps callbacks from overlapping when scanning a large tree outlasts the
        // five-second interval; a callback that finds one running just returns.
        if (_disposed || Interlocked.Exchange(ref _probing, 1) == 1)
            return;
        try
        {
            var signature = Sample();
            // The first sample only sets the baseline. Example: the probe at 5 s moves the
            // last-change time to 5 s; if nothing changes afterwards, the probe at 125 s is the
            // first to cancel.
            if (_lastSignature is null || !_lastSignature.Equals(signature))
            {
                _lastSignature = signature;
                _lastChangeAt = DateTime.UtcNow;
                return;
            }
            if (DateTime.UtcNow - _startedAt < GracePeriod)
                return; // 刚启动，不足以判断是否卡死。
            // The IsCancellationRequested check stops later ticks from logging and cancelling a
            // second time.
            if (DateTime.UtcNow - _lastChangeAt >= StallTimeout && !_attempt.IsCancellationRequested)
            {
                _onLog?.Invoke($"下载已 {StallTimeout.TotalSeconds:0} 秒没有进展（{signature.Files} 个文件 / {signature.Bytes / 1024 / 1024} MB），判定为卡死，中断本次尝试并换源重试。");
                _attempt.Cancel();
            }
        }
        catch (Exception)
        {
            // 探测只是辅助性的观察，任何异常都不能影响真正的安装流程。
        }
        finally
        {
            Interlocked.Exchange(ref _probing, 0);
        }
    }

    private (int Files, long Bytes) Sample()
    {
        var files = 0;
        long bytes = 0;
        foreach (var dir in CountedDirectories())
        {
            if (!Directory.Exists(dir))
                continue;
            foreach (var path in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                try
                {
                    bytes += new FileInfo(path).Length;
                    files++;
                }
                catch (IOException)
                {
                    // 下载进程正在写入的瞬间会读到“文件正被占用”，跳过即可，下一轮还会再数。
                }
            }
        }
        // Extra roots were filtered to existing ones at construction; if one vanishes later,
        // enumeration throws outside the inner try, and Probe's catch drops that tick without
        // updating state.
        foreach (var root in _extraRoots)
        {
            foreach (var path in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                try
                {
                    bytes += new FileInfo(path).Length;
                    files++;
                }
                catch (IOException)
                {
                    // 同上：补丁进程正在写入的瞬间会读到“文件正被占用”。
                }
            }
        }
        return (files, bytes);
    }

    private string[] CountedDirectories()
    {
        return new[]
        {
            Path.Combine(_gameRoot, "versions"),
            Path.Combine(_gameRoot, "libraries"),
            Path.Combine(_gameRoot, "assets", "objects")
        };
    }
}
