/*
 * Holds the result of one status ping and maps latency to a signal level and its display label.
 * Level is computed from IsOnline and LatencyMs, so an online result without a latency still reads
 * as offline.
 */
namespace LanraLix.Core.Models;

/// <summary>
/// 一次服务器状态查询（Server List Ping）的结果。
/// </summary>
public sealed record ServerStatus
{
    /// <summary>
    /// Shared default result: IsOnline is false, so its Level is offline.
    /// </summary>
    public static readonly ServerStatus Offline = new();

    public bool IsOnline { get; init; }
    public long? LatencyMs { get; init; }
    public string? VersionName { get; init; }
    public int? Protocol { get; init; }
    public int? PlayersOnline { get; init; }
    public int? PlayersMax { get; init; }
    /// <summary>带 § 格式码的 MOTD 原文。</summary>
    public string Motd { get; init; } = string.Empty;
    /// <summary>"data:image/png;base64,…"；服务器没有图标时为 null。</summary>
    public string? FaviconDataUri { get; init; }

    /// <summary>信号等级（good/fair/poor/offline）。</summary>
    public string Level => IsOnline && LatencyMs is { } ms ? StatusLevels.FromLatency(ms) : StatusLevels.Offline;
}

/// <summary>
/// 信号等级：good、fair、poor、offline、no-address、unknown。
/// </summary>
public static class StatusLevels
{
    public const string Good = "good";
    public const string Fair = "fair";
    public const string Poor = "poor";
    public const string Offline = "offline";
    public const string NoAddress = "no-address";
    public const string Unknown = "unknown";

    /// <summary>
    /// Thresholds are inclusive: 100 ms is good, 180 ms fair, 251 ms poor, and a negative latency
    /// offline.
    /// </summary>
    public static string FromLatency(long ms) => ms switch
    {
        < 0 => Offline,
        <= 100 => Good,
        <= 250 => Fair,
        _ => Poor,
    };

    /// <summary>
    /// Unknown, null and any unrecognized level all fall through to the default label.
    /// </summary>
    public static string DisplayName(string? level) => level switch
    {
        Good => "良好",
        Fair => "一般",
        Poor => "较差",
        Offline => "离线",
        NoAddress => "无地址",
        _ => "未检测",
    };
}
