// Stand-in for an ESSL / MATRIX biometric device (ZK protocol over TCP, see
// src/Services/ZkClient.cs): serves its serial number and the users and punches it is
// given, and refuses a wrong comm key with CMD_ACK_UNAUTH as a device does.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace JalsaVia.Stubs.Devices;

public sealed record ZkUser(long UserId, string Name);

public sealed class ZkDevice : IDisposable
{
    private const ushort Connect = 1000, Exit = 1001, Auth = 1102, AckOk = 2000, AckError = 2001, AckUnauth = 2005;
    private const ushort OptionsRrq = 11, UserTempRrq = 9, AttLogRrq = 13, Data = 1501;
    private readonly TcpListener _listener;

    public string SerialNumber { get; set; }
    public int CommKey { get; set; }
    public List<ZkUser> Users { get; } = new();
    public List<FkPunch> Punches { get; } = new();
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public ZkDevice(string serialNumber, int commKey = 0, string host = "127.0.0.1", int port = 0)
    {
        SerialNumber = serialNumber;
        CommKey = commKey;
        _listener = FkDevice.Listen(host, port, Serve);
    }

    private void Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                ushort session = (ushort)Random.Shared.Next(1, 65535);
                bool authed = CommKey == 0;
                var header = new byte[8];
                while (FkDevice.ReadExact(stream, header))
                {
                    var body = new byte[BitConverter.ToUInt32(header, 4)];
                    if (!FkDevice.ReadExact(stream, body)) return;
                    ushort command = BitConverter.ToUInt16(body, 0), replyId = BitConverter.ToUInt16(body, 6);
                    byte[] data = body[8..];
                    (ushort answer, byte[] payload) = command switch
                    {
                        Connect => (authed ? AckOk : AckUnauth, Array.Empty<byte>()),
                        Auth => (authed = data.SequenceEqual(CommKeyFor(CommKey, session))) ? (AckOk, Array.Empty<byte>()) : (AckUnauth, Array.Empty<byte>()),
                        Exit => (AckOk, Array.Empty<byte>()),
                        _ when !authed => (AckUnauth, Array.Empty<byte>()),
                        OptionsRrq => (AckOk, Encoding.ASCII.GetBytes($"~SerialNumber={SerialNumber}\0")),
                        UserTempRrq => (Data, Records(Users.Select(UserRecord))),
                        AttLogRrq => (Data, Records(Punches.Select(PunchRecord))),
                        _ => (AckError, Array.Empty<byte>())
                    };
                    byte[] packet = Packet(answer, session, replyId, payload);
                    stream.Write(packet, 0, packet.Length);
                    if (command == Exit) return;
                }
            }
            catch (IOException) { }
        }
    }

    private static byte[] Records(IEnumerable<byte[]> records)
    {
        var all = records.SelectMany(r => r).ToArray();
        return BitConverter.GetBytes((uint)all.Length).Concat(all).ToArray();
    }

    private static byte[] UserRecord(ZkUser user, int index)
    {
        var r = new byte[72];
        BitConverter.GetBytes((ushort)(index + 1)).CopyTo(r, 0);
        Encoding.UTF8.GetBytes(user.Name ?? "").Take(24).ToArray().CopyTo(r, 11);
        Encoding.ASCII.GetBytes(user.UserId.ToString()).CopyTo(r, 48);
        return r;
    }

    private static byte[] PunchRecord(FkPunch punch, int index)
    {
        var r = new byte[40];
        var t = punch.Time;
        uint encoded = (uint)((((t.Year % 100) * 12 * 31) + ((t.Month - 1) * 31) + t.Day - 1) * 86400 + (t.Hour * 60 + t.Minute) * 60 + t.Second);
        BitConverter.GetBytes((ushort)(index + 1)).CopyTo(r, 0);
        Encoding.ASCII.GetBytes(punch.UserId.ToString()).CopyTo(r, 2);
        r[26] = (byte)punch.Verify;
        BitConverter.GetBytes(encoded).CopyTo(r, 27);
        r[31] = (byte)punch.State;
        return r;
    }

    // The key a client must send: bit-reversed, plus the session, XOR "ZKSO", halves swapped, XOR 50.
    private static byte[] CommKeyFor(int key, ushort session)
    {
        uint k = 0;
        for (int i = 0; i < 32; i++) k = (k << 1) | (((uint)key >> i) & 1);
        var b = BitConverter.GetBytes(k + session);
        b = new[] { (byte)(b[2] ^ 'S'), (byte)(b[3] ^ 'O'), (byte)(b[0] ^ 'Z'), (byte)(b[1] ^ 'K') };
        return new byte[] { (byte)(b[0] ^ 50), (byte)(b[1] ^ 50), 50, (byte)(b[3] ^ 50) };
    }

    private static byte[] Packet(ushort command, ushort session, ushort replyId, byte[] data)
    {
        var body = new byte[8 + data.Length];
        BitConverter.GetBytes(command).CopyTo(body, 0);
        BitConverter.GetBytes(session).CopyTo(body, 4);
        BitConverter.GetBytes(replyId).CopyTo(body, 6);
        data.CopyTo(body, 8);
        uint sum = 0;
        for (int i = 0; i < body.Length; i += 2)
        {
            sum += i + 1 < body.Length ? BitConverter.ToUInt16(body, i) : body[i];
            if (sum > 0xFFFF) sum -= 0xFFFF;
        }
        BitConverter.GetBytes((ushort)~sum).CopyTo(body, 2);
        return new byte[] { 0x50, 0x50, 0x82, 0x7D }.Concat(BitConverter.GetBytes((uint)body.Length)).Concat(body).ToArray();
    }

    public void Dispose() => _listener.Stop();
}
