/*
 * Turns byte counts, rates, durations and InstallProgress values into short display strings using
 * 1024-based units. Duration rounds sub-minute values up to at least one second, so 0.2 s shows as
 * 1 秒 and 3725 s as 1 小时 2 分. Describe builds on Metrics, which combines Size, Speed and Duration.
 */
using LanraLix.Core.Launcher;

namespace LanraLix.App.Services;

/// <summary>
/// 下载进度 / 剩余时间的统一文案格式化。
/// </summary>
internal static class ProgressFormat
{
    /// <summary>字节数的可读表示（B / KB / MB / GB）。</summary>
    public static string Size(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:0.#} KB",
        < 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024):0.#} MB",
        _ => $"{bytes / (1024.0 * 1024 * 1024):0.##} GB"
    };

    /// <summary>
    /// 字节速率的可读表示（KB/s / MB/s）。这里须是 1024 进制，使速度与
    /// 上方 <see cref="Size"/> 的单位完全一致。
    /// </summary>
    public static string Speed(double bytesPerSecond) => bytesPerSecond switch
    {
        < 1024 * 1024 => $"{bytesPerSecond / 1024.0:0} KB/s",
        _ => $"{bytesPerSecond / (1024.0 * 1024):0.0} MB/s"
    };

    /// <summary>自然语言的时长表示（秒 / 分 / 小时），仅用于展示估算剩余。</summary>
    public static string Duration(TimeSpan remaining) => remaining.TotalHours switch
    {
        >= 1 => $"{(int)remaining.TotalHours} 小时 {remaining.Minutes} 分",
        _ when remaining.TotalMinutes >= 1 => $"{(int)remaining.TotalMinutes} 分 {remaining.Seconds} 秒",
        _ => $"{Math.Max(1, (int)Math.Ceiling(remaining.TotalSeconds))} 秒"
    };

    /// <summary>
    /// 文件级进度的速度/剩余时间文本（不含百分比，由调用方按自己的进度条位置添加前缀）；
    /// 没有可展示的信息时返回 null。
    /// </summary>
    public static string? Metrics(InstallProgress progress)
    {
        var parts = new List<string>();
        // With a known total this shows, e.g., 1536 of 3145728 bytes as 1.5 KB / 3 MB; a total of
        // zero or less shows only the done size.
        if (progress.File is not null)
            parts.Add(progress.FileTotal > 0
                ? $"{Size(progress.FileDone)} / {Size(progress.FileTotal)}"
                : Size(progress.FileDone));
        // A zero or negative rate is left out; e.g. 1572864 B/s shows as 1.5 MB/s and 512000 B/s
        // as 500 KB/s.
        if (progress.BytesPerSecond > 0)
            parts.Add(Speed(progress.BytesPerSecond));
        // 剩余时间为零或超过一天时不展示
        if (progress.Remaining is { TotalSeconds: > 0 and < 86400 } remaining)
            parts.Add($"剩余约 {Duration(remaining)}");
        // Parts are joined with a middle dot, e.g. 1.5 KB / 3 MB · 500 KB/s · 剩余约 1 分 30 秒.
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    /// <summary>将进度信息格式化为可读的状态文本（文件级进度时附带速度与剩余时间）。</summary>
    public static string Describe(InstallProgress progress)
    {
        var metrics = Metrics(progress);
        // For file-level progress the metrics come first and Detail is the fallback; otherwise
        // Detail comes first and the metrics fill in only when it is null.
        return progress.File is not null ? (metrics ?? progress.Detail) : (progress.Detail ?? metrics);
    }
}
