/*
 * Tests ServerListPing and ServerStatusProvider against a GameServer on loopback, and
 * MinecraftSrvResolver against a DnsServer. ResolverFor builds a DnsClient LookupClient that asks
 * only that DNS server, with no cache, retries or TCP fallback and a two-second timeout, so a name
 * without a record resolves quickly. The ping tests check the parsed version, players, MOTD, icon
 * and latency level, and cover the offline cases.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using DnsClient;
using LanraLix.Core.Models;
using LanraLix.Core.Networking;
using LanraLix.Core.Protocol;
using LanraLix.Stubs;

namespace LanraLix.Tests.Core;

public class ServerStatusTests
{
    /// <summary>
    /// The server sends these bytes as its icon, and the ping must return them unchanged as a
    /// base64 PNG data URI.
    /// </summary>
    private static readonly byte[] Favicon = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];

    internal static MinecraftSrvResolver ResolverFor(DnsServer dns) => new(new LookupClient(new LookupClientOptions(new NameServer(IPAddress.Loopback, dns.Port))
    {
        UseCache = false, Retries = 0, Timeout = TimeSpan.FromSeconds(2), UseTcpFallback = false,
    }));

    [Fact]
    public async Task Ping_reads_version_players_motd_favicon_and_latency()
    {
        // "§aHello " with a gold, bold "World" extra must flatten to §r§aHello §6§lWorld: a reset
        // first, then gold as §6 and bold as §l.
        var description = JsonNode.Parse("""{"text":"§aHello ","extra":[{"text":"World","color":"gold","bold":true}]}""")!;
        using var server = new GameServer(description, "Paper 1.20.1", 763, 7, 50, Favicon);

        var status = await new ServerListPing().QueryAsync("127.0.0.1", server.Port, TimeSpan.FromSeconds(5));

        Assert.True(status.IsOnline);
        Assert.Equal(("Paper 1.20.1", 763, 7, 50), (status.VersionName, status.Protocol, status.PlayersOnline, status.PlayersMax));
        Assert.Equal("§r§aHello §6§lWorld", status.Motd);
        Assert.Equal("data:image/png;base64," + Convert.ToBase64String(Favicon), status.FaviconDataUri);
        Assert.NotNull(status.LatencyMs);
        // The level must be exactly what FromLatency gives for the measured latency.
        Assert.Equal(StatusLevels.FromLatency(status.LatencyMs!.Value), status.Level);
    }

    [Fact]
    public async Task A_closed_port_or_a_silent_server_is_offline()
    {
        // While the port listens without accepting, the connect succeeds but no reply comes, so
        // the 500 ms query ends offline. After Stop nothing listens and the connect is refused.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        var silentStatus = await new ServerListPing().QueryAsync("127.0.0.1", port, TimeSpan.FromMilliseconds(500));
        closed.Stop();

        var closedStatus = await new ServerListPing().QueryAsync("127.0.0.1", port, TimeSpan.FromSeconds(2));

        Assert.False(silentStatus.IsOnline);
        Assert.False(closedStatus.IsOnline);
        Assert.Equal(StatusLevels.Offline, closedStatus.Level);
    }

    [Fact]
    public async Task Srv_records_redirect_and_their_absence_keeps_the_address()
    {
        using var dns = new DnsServer();
        using var server = new GameServer(JsonValue.Create("§bSRV"));
        // The SRV record for play.example points at localhost. on the game server's port.
        dns.AddSrv("_minecraft._tcp.play.example", "localhost.", server.Port);
        var resolver = ResolverFor(dns);

        // A name with an SRV record maps to its target without the trailing dot. A name without a
        // record keeps its given port, and an IP literal is returned unchanged.
        Assert.Equal(("localhost", server.Port), await resolver.ResolveAsync("play.example", 25565));
        Assert.Equal(("other.example", 25570), await resolver.ResolveAsync("other.example", 25570));
        Assert.Equal(("127.0.0.1", 25565), await resolver.ResolveAsync("127.0.0.1", 25565));

        var status = await new ServerStatusProvider(resolver).QueryAsync(new ServerEntry { Address = "play.example" });
        Assert.True(status.IsOnline);
        Assert.Equal("§r§bSRV", status.Motd);
        // The handshake carries the SRV target host localhost, not the name the entry gave.
        Assert.Equal("localhost", server.LastHandshakeHost);
        // An entry with no address reports offline.
        Assert.False((await new ServerStatusProvider(resolver).QueryAsync(new ServerEntry())).IsOnline);
    }
}
