/*
 * Checks a catalog server's status by resolving its SRV record and pinging the result with a
 * five-second timeout. Each result is cached per address and port.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using LanraLix.Core.Models;
using LanraLix.Core.Protocol;

namespace LanraLix.Core.Networking;

/// <summary>
/// 查询一个目录服务器的状态：先解析 SRV，再做 Server List Ping。同一地址的结果在缓存时长内复用。
/// </summary>
public sealed class ServerStatusProvider
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    private readonly MinecraftSrvResolver _resolver;
    private readonly ServerListPing _ping = new();
    /// <summary>
    /// Keys are the trimmed address and the catalog port, compared case-insensitively; offline
    /// results are cached like any other.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTime At, ServerStatus Status)> _cache = new(StringComparer.OrdinalIgnoreCase);

    public ServerStatusProvider(MinecraftSrvResolver? resolver = null)
    {
        _resolver = resolver ?? new MinecraftSrvResolver();
    }

    /// <param name="cacheTime">上次的结果不超过这个时长时直接复用，不再 Ping；零 = 总是重新查询。</param>
    public async Task<ServerStatus> QueryAsync(ServerEntry entry, TimeSpan cacheTime = default)
    {
        if (!entry.HasAddress)
        {
            // Entries without an address return Offline without touching DNS or the cache.
            return ServerStatus.Offline;
        }

        var address = entry.Address.Trim();
        var key = $"{address}:{entry.Port}";
        // With the default zero cacheTime, an entry's age is never below it, so every call queries
        // again.
        if (_cache.TryGetValue(key, out var cached) && DateTime.UtcNow - cached.At < cacheTime)
        {
            return cached.Status;
        }

        var (host, port) = await _resolver.ResolveAsync(address, entry.Port).ConfigureAwait(false);
        var status = await _ping.QueryAsync(host, port, Timeout).ConfigureAwait(false);
        // Concurrent queries for the same key both ping, and the later write replaces the earlier
        // one.
        _cache[key] = (DateTime.UtcNow, status);
        return status;
    }
}
