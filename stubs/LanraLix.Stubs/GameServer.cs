// Game server stand-in: a TCP Server List Ping responder on 127.0.0.1. It reads the handshake,
// answers the status request with the version, players, description and favicon it is given,
// and echoes the ping payload as the pong.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace LanraLix.Stubs;

/// <summary>
/// Unlike a real game server, it serves only the status sequence on each connection: it discards
/// the handshake's protocol version and never reads its next state, so a client that asks to log in
/// is still sent the status JSON. The status request's packet id is not checked. The pong is sent
/// only for a 9-byte packet with id 0x01; anything else closes the connection without one.
/// </summary>
public sealed class GameServer : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly string _status;

    public GameServer(JsonNode description, string versionName = "1.20.1", int protocol = 763, int online = 3, int max = 20, byte[]? favicon = null)
    {
        var status = new JsonObject
        {
            ["version"] = new JsonObject { ["name"] = versionName, ["protocol"] = protocol },
            ["players"] = new JsonObject { ["online"] = online, ["max"] = max },
            ["description"] = description.DeepClone(),
        };
        if (favicon != null)
        {
            status["favicon"] = "data:image/png;base64," + Convert.ToBase64String(favicon);
        }

        _status = status.ToJsonString();
        _listener.Start();
        _ = AcceptAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>The host the last handshake named.</summary>
    public string? LastHandshakeHost { get; private set; }

    private int _statusRequests;

    /// <summary>How many status requests were answered.</summary>
    public int StatusRequests => _statusRequests;

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync();
            }
            catch (Exception)
            {
                return;
            }

            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var handshake = new MemoryStream(await ReadPacketAsync(stream));
                ReadVarInt(handshake);
                ReadVarInt(handshake);
                var hostLength = ReadVarInt(handshake);
                LastHandshakeHost = Encoding.UTF8.GetString(handshake.ToArray(), (int)handshake.Position, hostLength);
                await ReadPacketAsync(stream);
                Interlocked.Increment(ref _statusRequests);
                var json = Encoding.UTF8.GetBytes(_status);
                var response = new MemoryStream();
                WriteVarInt(response, 0x00);
                WriteVarInt(response, json.Length);
                response.Write(json);
                await WritePacketAsync(stream, response.ToArray());
                var ping = await ReadPacketAsync(stream);
                if (ping.Length == 9 && ping[0] == 0x01)
                {
                    await WritePacketAsync(stream, ping);
                }
            }
            catch (Exception)
            {
                // A client that goes away ends only its own exchange.
            }
        }
    }

    private static async Task<byte[]> ReadPacketAsync(NetworkStream stream)
    {
        var length = 0;
        var one = new byte[1];
        for (var shift = 0; shift < 35; shift += 7)
        {
            await stream.ReadExactlyAsync(one);
            length |= (one[0] & 0x7F) << shift;
            if ((one[0] & 0x80) == 0) break;
        }

        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload);
        return payload;
    }

    private static async Task WritePacketAsync(NetworkStream stream, byte[] payload)
    {
        var packet = new MemoryStream();
        WriteVarInt(packet, payload.Length);
        packet.Write(payload);
        await stream.WriteAsync(packet.ToArray());
    }

    private static int ReadVarInt(Stream stream)
    {
        var value = 0;
        for (var shift = 0; shift < 35; shift += 7)
        {
            var b = stream.ReadByte();
            value |= (b & 0x7F) << shift;
            if ((b & 0x80) == 0) break;
        }

        return value;
    }

    private static void WriteVarInt(Stream stream, int value)
    {
        var unsigned = (uint)value;
        do
        {
            var b = (byte)(unsigned & 0x7F);
            unsigned >>= 7;
            stream.WriteByte(unsigned != 0 ? (byte)(b | 0x80) : b);
        }
        while (unsigned != 0);
    }

    public void Dispose() => _listener.Stop();
}
