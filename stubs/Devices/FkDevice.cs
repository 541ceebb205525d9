// Stand-in for a CP PLUS / REALTIME biometric device (FK protocol over TCP, see
// src/Services/FkProtocol.cs): serves the attendance records it is given, in either
// record layout, and refuses what a device refuses (attendance requests while its
// Net Pwd is set, blocks past the end, unknown commands, and on firmware that does,
// block requests carrying the record count).
using System.Net;
using System.Net.Sockets;

namespace JalsaVia.Stubs.Devices;

public sealed record FkPunch(long UserId, DateTime Time, int State, int Verify = 1);

public sealed class FkDevice : IDisposable
{
    private readonly TcpListener _listener;
    private readonly List<FkPunch> _punches;
    private readonly bool _cpVta;

    /// <summary>When set, the device refuses attendance requests, as one with a Net Pwd does.</summary>
    public bool NetPasswordSet { get; set; }

    /// <summary>When set, the device refuses block requests that carry the record count.</summary>
    public bool RefusesCountInBlockRequests { get; set; }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public FkDevice(IEnumerable<FkPunch> punches, bool cpVta, string host = "127.0.0.1", int port = 0)
    {
        _punches = punches.OrderBy(p => p.Time).ToList();
        _cpVta = cpVta;
        _listener = Listen(host, port, Serve);
    }

    /// <summary>A listener on host:port that serves each connection on its own task.</summary>
    internal static TcpListener Listen(string host, int port, Action<TcpClient> serve)
    {
        var listener = new TcpListener(IPAddress.Parse(host), port);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch { return; }
                _ = Task.Run(() => serve(client));
            }
        });
        return listener;
    }

    private void Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var request = new byte[10];
                while (ReadExact(stream, request))
                {
                    byte[] reply = Answer(request);
                    stream.Write(reply, 0, reply.Length);
                }
            }
            catch (IOException) { }
        }
    }

    private byte[] Answer(byte[] request)
    {
        if (request[0] != 0xAA || request[1] != 0x55) return Header(request, 0, 0x02, 0);
        byte command = request[4];
        int block = request[8] | (request[9] << 8);
        byte[] area = Area();
        int blocks = area.Length / 1024;
        switch (command)
        {
            case 0x01:
                return Header(request, command, 0x00, 0);
            case 0x02:
                return NetPasswordSet ? Header(request, command, 0x01, 0) : Header(request, command, 0x00, (uint)_punches.Count);
            case 0x03:
                bool carriesCount = (request[6] | request[7]) != 0;
                if (NetPasswordSet || block >= blocks || (RefusesCountInBlockRequests && carriesCount))
                    return Header(request, command, 0x01, 0);
                var reply = new byte[10 + 1024 + 4];
                Buffer.BlockCopy(Header(request, command, 0x00, 1024), 0, reply, 0, 10);
                Buffer.BlockCopy(area, block * 1024, reply, 10, 1024);
                uint sum = 0;
                for (int i = 0; i < 1024; i++) sum += area[block * 1024 + i];
                BitConverter.GetBytes(sum).CopyTo(reply, 1034);
                return reply;
            default:
                return Header(request, command, 0x03, 0);
        }
    }

    private static byte[] Header(byte[] request, byte command, byte code, uint value)
    {
        var header = new byte[10];
        header[0] = 0xAA;
        header[1] = 0x55;
        header[2] = request[2];
        header[3] = request[3];
        header[4] = command;
        header[5] = code;
        BitConverter.GetBytes(value).CopyTo(header, 6);
        return header;
    }

    // The attendance area: 12-byte records, oldest first, in whole 1 KB blocks.
    private byte[] Area()
    {
        int used = _punches.Count * 12;
        var area = new byte[(used + 1023) / 1024 * 1024];
        for (int i = 0; i < _punches.Count; i++)
        {
            var p = _punches[i];
            int at = i * 12;
            if (_cpVta)
            {
                BitConverter.GetBytes((uint)(p.Time - new DateTime(2000, 1, 1)).TotalSeconds).CopyTo(area, at);
                BitConverter.GetBytes((uint)p.UserId).CopyTo(area, at + 4);
                area[at + 8] = (byte)p.State;
                area[at + 9] = (byte)p.Verify;
            }
            else
            {
                BitConverter.GetBytes((uint)p.UserId).CopyTo(area, at);
                area[at + 4] = (byte)(p.Time.Year - 2000);
                area[at + 5] = (byte)p.Time.Month;
                area[at + 6] = (byte)p.Time.Day;
                area[at + 7] = (byte)p.Time.Hour;
                area[at + 8] = (byte)p.Time.Minute;
                area[at + 9] = (byte)p.Time.Second;
                area[at + 10] = (byte)p.State;
                area[at + 11] = (byte)p.Verify;
            }
        }
        return area;
    }

    internal static bool ReadExact(Stream stream, byte[] buffer)
    {
        int got = 0;
        while (got < buffer.Length)
        {
            int n = stream.Read(buffer, got, buffer.Length - got);
            if (n <= 0) return false;
            got += n;
        }
        return true;
    }

    public void Dispose() => _listener.Stop();
}
