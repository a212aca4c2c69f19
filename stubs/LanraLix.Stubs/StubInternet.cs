// The internet stand-in: an HTTPS forward proxy on 127.0.0.1 (for HTTPS_PROXY) that answers
// CONNECT by tunnelling into a local HTTPS server. That server presents a certificate for the
// requested host from the stand-in CA and hands each request, by its Host, to that host's
// stand-in (Hosts/). A plain HTTP listener serves the stand-ins a user types an address for.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace LanraLix.Stubs;

public sealed class StubInternet : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly TcpListener _proxy;
    private readonly CancellationTokenSource _stop = new();
    private int _httpsPort;

    private StubInternet(string folder)
    {
        Folder = folder;
        Certificates = new StubCertificates(folder);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(options =>
        {
            options.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(https =>
                https.ServerCertificateSelector = (_, name) => Certificates.For(name ?? "localhost")));
            options.Listen(IPAddress.Loopback, 0);
        });
        _app = builder.Build();
        GameDownloadHosts.Map(_app);
        MicrosoftHosts.Map(_app);
        AuthServers.Map(_app);
        AgentHosts.Map(_app);
        AdoptiumHost.Map(_app);
        ModrinthHost.Map(_app);
        CatalogServer.Map(_app);
        MojangHosts.Map(_app);
        _proxy = new TcpListener(IPAddress.Loopback, 0);
    }

    /// <summary>The folder the stand-ins keep their files in (the CA, packed downloads).</summary>
    public string Folder { get; }

    public StubCertificates Certificates { get; }

    /// <summary>The proxy address for HTTPS_PROXY.</summary>
    public string ProxyUrl => $"http://127.0.0.1:{((IPEndPoint)_proxy.LocalEndpoint).Port}";

    /// <summary>The plain HTTP listener, for the servers a user types the address of.</summary>
    public string HttpBase { get; private set; } = string.Empty;

    /// <summary>The catalog server stand-in's endpoint (the App's catalog-endpoint setting).</summary>
    public string CatalogEndpoint => HttpBase + CatalogServer.Prefix;

    public static async Task<StubInternet> StartAsync(string folder)
    {
        var internet = new StubInternet(folder);
        await internet._app.StartAsync();
        var addresses = internet._app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses;
        internet._httpsPort = new Uri(addresses.First(a => a.StartsWith("https:", StringComparison.Ordinal))).Port;
        internet.HttpBase = addresses.First(a => a.StartsWith("http:", StringComparison.Ordinal)).TrimEnd('/');
        internet._proxy.Start();
        _ = internet.AcceptAsync();
        return internet;
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _proxy.AcceptTcpClientAsync(_stop.Token);
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
                return;
            }

            _ = TunnelAsync(client);
        }
    }

    private async Task TunnelAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var head = await ReadHeadAsync(stream);
                var requestLine = Encoding.ASCII.GetString(head).Split("\r\n")[0].Split(' ');
                var isConnect = requestLine[0] == "CONNECT";
                var port = isConnect ? _httpsPort : new Uri(HttpBase).Port;
                using var upstream = new TcpClient();
                await upstream.ConnectAsync(IPAddress.Loopback, port);
                var target = upstream.GetStream();
                if (isConnect)
                {
                    await stream.WriteAsync("HTTP/1.1 200 Connection Established\r\n\r\n"u8.ToArray());
                }
                else
                {
                    await target.WriteAsync(head);
                }

                await Task.WhenAny(stream.CopyToAsync(target, _stop.Token), target.CopyToAsync(stream, _stop.Token));
            }
            catch (Exception)
            {
                // A dropped tunnel only ends that connection.
            }
        }
    }

    private static async Task<byte[]> ReadHeadAsync(NetworkStream stream)
    {
        var head = new List<byte>();
        var one = new byte[1];
        while (head.Count < 16384 && await stream.ReadAsync(one) == 1)
        {
            head.Add(one[0]);
            if (head.Count >= 4 && head[^1] == '\n' && head[^2] == '\r' && head[^3] == '\n' && head[^4] == '\r')
            {
                break;
            }
        }

        return head.ToArray();
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _proxy.Stop();
        await _app.DisposeAsync();
    }
}
