/*
 * Rates a server entry by the time to open one TCP connection, after resolving its address and
 * port through a shared resolver. The elapsed milliseconds become a status label through
 * StatusLevels.FromLatency. A missing address, a timeout, cancellation or any exception gives a
 * status with no latency.
 */
using System.Diagnostics;
using System.Net.Sockets;
using DnsClient;
using LanraLix.Core.Models;
using LanraLix.Core.Networking;

namespace LanraLix.App.Services;

/// <summary>
/// 纯本地的 TCP 连接建立耗时探测：不向服务端发送任何协议包。
/// 借 MinecraftSrvResolver 解析 SRV/A 记录后单次连接。
/// </summary>
public static class LocalLatencyProbe
{
    private static readonly MinecraftSrvResolver Resolver = new((LookupClient?)null);

    /// <summary>
    /// 仅使用本地 TCP 连接建立耗时作为质量信号。不向服务端发送任何协议包。
    /// </summary>
    public static async Task<(string Status, long? Ms)> MeasureAsync(
        ServerEntry entry, TimeSpan timeout, CancellationToken token = default)
    {
        // Entries without an address are reported as no-address rather than offline.
        if (!entry.HasAddress)
            return ("no-address", null);

        try
        {
            var (host, port) = await Resolver.ResolveAsync(entry.Address, entry.Port).ConfigureAwait(false);
            using var client = new TcpClient();

            var sw = Stopwatch.StartNew();
            var connect = client.ConnectAsync(host, port);
            // 超时/取消与连接竞速：超时则立即以 offline 返回，不等 TCP 完成。
            var winner = await Task.WhenAny(connect, Task.Delay(timeout, token)).ConfigureAwait(false);
            // Losing the race to the delay, including when the token cancels it, counts as
            // offline, and so does a connect that completed without a connected client.
            if (winner != connect || !client.Connected)
                return ("offline", null);
            sw.Stop();

            // Covers only the connect, since the stopwatch starts after ResolveAsync returns.
            var ms = sw.ElapsedMilliseconds;
            return (StatusLevels.FromLatency(ms), ms);
        }
        catch
        {
            return ("offline", null);
        }
    }
}
