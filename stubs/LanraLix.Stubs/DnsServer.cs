// DNS stand-in: a small UDP name server on 127.0.0.1 that answers SRV questions from its own
// table (for example _minecraft._tcp.play.example → 127.0.0.1:port) and NXDOMAIN for the rest.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LanraLix.Stubs;

/// <summary>
/// Unlike a real name server, this one answers only SRV questions for names in its own table, with
/// a fixed priority of 0, weight of 5 and TTL of 60 seconds. It never recurses and reads only the
/// first question. Any other type for a known name, including an A question, gets NXDOMAIN rather
/// than an empty answer.
/// </summary>
public sealed class DnsServer : IDisposable
{
    private const ushort SrvType = 33;
    private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly ConcurrentDictionary<string, (string Target, int Port)> _srv = new(StringComparer.OrdinalIgnoreCase);

    public DnsServer()
    {
        _ = ServeAsync();
    }

    public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

    public void AddSrv(string name, string target, int port) => _srv[name.TrimEnd('.')] = (target, port);

    private async Task ServeAsync()
    {
        while (true)
        {
            UdpReceiveResult request;
            try
            {
                request = await _udp.ReceiveAsync();
            }
            catch (Exception)
            {
                return;
            }

            try
            {
                await _udp.SendAsync(Answer(request.Buffer), request.RemoteEndPoint);
            }
            catch (Exception)
            {
                // A malformed question gets no answer.
            }
        }
    }

    private byte[] Answer(byte[] query)
    {
        var offset = 12;
        var labels = new List<string>();
        while (query[offset] != 0)
        {
            labels.Add(Encoding.ASCII.GetString(query, offset + 1, query[offset]));
            offset += query[offset] + 1;
        }

        var questionEnd = offset + 5;
        var type = BinaryPrimitives.ReadUInt16BigEndian(query.AsSpan(offset + 1));
        var found = _srv.TryGetValue(string.Join('.', labels), out var record) && type == SrvType;

        var response = new List<byte>(query[..questionEnd]);
        response[2] = 0x81;
        response[3] = (byte)(found ? 0x80 : 0x83);
        response[6] = 0;
        response[7] = (byte)(found ? 1 : 0);
        response[8] = response[9] = response[10] = response[11] = 0;
        if (found)
        {
            var target = new List<byte>();
            foreach (var label in record.Target.TrimEnd('.').Split('.'))
            {
                target.Add((byte)label.Length);
                target.AddRange(Encoding.ASCII.GetBytes(label));
            }

            target.Add(0);
            var answer = new byte[2 + 2 + 2 + 4 + 2 + 6];
            BinaryPrimitives.WriteUInt16BigEndian(answer, 0xC00C);
            BinaryPrimitives.WriteUInt16BigEndian(answer.AsSpan(2), SrvType);
            BinaryPrimitives.WriteUInt16BigEndian(answer.AsSpan(4), 1);
            BinaryPrimitives.WriteUInt32BigEndian(answer.AsSpan(6), 60);
            BinaryPrimitives.WriteUInt16BigEndian(answer.AsSpan(10), (ushort)(6 + target.Count));
            BinaryPrimitives.WriteUInt16BigEndian(answer.AsSpan(12), 0);
            BinaryPrimitives.WriteUInt16BigEndian(answer.AsSpan(14), 5);
            BinaryPrimitives.WriteUInt16BigEndian(answer.AsSpan(16), (ushort)record.Port);
            response.AddRange(answer);
            response.AddRange(target);
        }

        return response.ToArray();
    }

    public void Dispose() => _udp.Dispose();
}
