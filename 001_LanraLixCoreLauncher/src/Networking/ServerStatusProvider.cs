using System;
using System.Threading.Tasks;
using LanraLix.Core.Models;
using LanraLix.Core.Protocol;

namespace LanraLix.Core.Networking;

/// <summary>
/// 查询一个目录服务器的状态：先解析 SRV，再做 Server List Ping。
/// </summary>
public sealed class ServerStatusProvider
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    private readonly MinecraftSrvResolver _resolver;
    private readonly ServerListPing _ping = new();

    public ServerStatusProvider(MinecraftSrvResolver? resolver = null)
    {
        _resolver = resolver ?? new MinecraftSrvResolver();
    }

    public async Task<ServerStatus> QueryAsync(ServerEntry entry)
    {
        if (!entry.HasAddress)
        {
            return ServerStatus.Offline;
        }

        var (host, port) = await _resolver.ResolveAsync(entry.Address.Trim(), entry.Port).ConfigureAwait(false);
        return await _ping.QueryAsync(host, port, Timeout).ConfigureAwait(false);
    }
}
