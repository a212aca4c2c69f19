/*
 * Resolves a server host to the endpoint to connect to, using the SRV record when one exists and
 * the given host and port otherwise.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using DnsClient;
using DnsClient.Protocol;

namespace LanraLix.Core.Networking;

/// <summary>
/// 按游戏的规则解析服务器地址：先查 _minecraft._tcp.&lt;host&gt; 的 SRV 记录，没有就用原地址。
/// </summary>
public sealed class MinecraftSrvResolver(LookupClient? client = null)
{
    private readonly LookupClient _client = client ?? new LookupClient();

    public async Task<(string Host, int Port)> ResolveAsync(string host, int port)
    {
        // Blank hosts and IP literals skip DNS and come back unchanged.
        if (string.IsNullOrWhiteSpace(host) || IPAddress.TryParse(host, out _))
        {
            return (host, port);
        }

        try
        {
            var response = await _client.QueryAsync("_minecraft._tcp." + host.Trim(), QueryType.SRV).ConfigureAwait(false);
            // The lowest priority wins and, among equal priorities, the highest weight; weights
            // are not used for random selection.
            var record = response.Answers.OfType<SrvRecord>()
                .OrderBy(r => r.Priority)
                .ThenByDescending(r => r.Weight)
                .FirstOrDefault();
            if (record != null && record.Port > 0)
            {
                // The trailing root dot of the DNS name is removed; a record with port 0 is
                // ignored.
                return (record.Target.Value.TrimEnd('.'), record.Port);
            }
        }
        catch (Exception)
        {
            // 没有 SRV 记录或 DNS 不通时按原地址连接。
        }

        return (host, port);
    }
}
