/*
 * Talks to an attendance device over one TCP connection, sending framed request packets and
 * reading framed replies in strict turn. Connect opens the socket, does the connect and optional
 * comm-key handshake, and keeps the session id the device returns, which is written into every
 * later packet. The read methods send one request each. ReadData joins a reply that arrives as
 * several data chunks, and the caller then slices the bytes into fixed-size records. Dispose sends
 * an exit packet without waiting for an answer and closes the stream and socket, ignoring any
 * error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace JalsaVia.Services
{
    /// <summary>One attendance punch read from an ESSL / MATRIX device.</summary>
    public class ZkAttendance
    {
        /// <summary>
        /// Parsed from the record's ASCII digits; ReadAttendance only yields values above zero.
        /// </summary>
        public long UserId { get; set; }
        /// <summary>Device local wall-clock time.</summary>
        public DateTime Timestamp { get; set; }
        /// <summary>
        /// Raw byte at record offset 31, not interpreted.
        /// </summary>
        public int State { get; set; }
        /// <summary>
        /// Raw byte at record offset 26, not interpreted.
        /// </summary>
        public int VerifyMode { get; set; }
    }

    /// <summary>
    /// ZK protocol over TCP (ESSL and MATRIX devices, port 4370). Each packet is
    /// 50 50 82 7D, the u32 LE length of the rest, then command, checksum, session id and
    /// reply id (u16 LE each) and the data. A device with a comm key answers the connect
    /// with CMD_ACK_UNAUTH and wants CMD_AUTH with the key scrambled by the session id.
    /// </summary>
    public sealed class ZkClient : IDisposable
    {
        private const ushort CmdConnect = 1000, CmdExit = 1001, CmdAuth = 1102;
        private const ushort CmdAckOk = 2000, CmdAckUnauth = 2005;
        private const ushort CmdOptionsRrq = 11, CmdUserTempRrq = 9, CmdAttLogRrq = 13;
        private const ushort CmdPrepareData = 1500, CmdData = 1501;
        /// <summary>
        /// Record strides for ReadUsers and ReadAttendance; a trailing partial record is dropped.
        /// </summary>
        private const int UserRecordSize = 72, AttendanceRecordSize = 40;

        private readonly TcpClient _tcp;
        private readonly NetworkStream _stream;
        private readonly string _endpoint;
        /// <summary>
        /// Zero until Connect stores the id from the connect reply; every packet after that carries
        /// it.
        /// </summary>
        private ushort _session;
        /// <summary>
        /// Pre-incremented before each send, so the first packet carries 1; it wraps at 65535.
        /// </summary>
        private ushort _replyId;

        private ZkClient(TcpClient tcp, string endpoint)
        {
            _tcp = tcp;
            _stream = tcp.GetStream();
            _endpoint = endpoint;
        }

        public static ZkClient Connect(string ip, int port, int commKey, TimeSpan timeout)
        {
            string endpoint = $"{ip}:{port}";
            var tcp = new TcpClient { ReceiveTimeout = (int)timeout.TotalMilliseconds, SendTimeout = (int)timeout.TotalMilliseconds };
            try
            {
                // A false Wait throws a SocketException, which the catch below wraps like any
                // other connect failure.
                if (!tcp.ConnectAsync(ip, port).Wait(timeout))
                    throw new SocketException((int)SocketError.TimedOut);
            }
            catch (Exception ex)
            {
                tcp.Dispose();
                // Unwraps the AggregateException that Wait raises so the message shows the socket
                // error.
                var reason = (ex as AggregateException)?.InnerException ?? ex;
                throw new IOException($"Unable to connect to device {endpoint}. TCP socket could not be opened: {reason.Message}", reason);
            }

            var client = new ZkClient(tcp, endpoint);
            try
            {
                // The connect packet goes out with session 0 because _session is not yet set.
                var reply = client.Request(CmdConnect, Array.Empty<byte>());
                client._session = reply.Session;
                if (reply.Command == CmdAckUnauth)
                    reply = client.Request(CmdAuth, MakeCommKey(commKey, client._session));
                if (reply.Command == CmdAckUnauth)
                    throw new IOException($"Device {endpoint} refused the comm key (CMD_ACK_UNAUTH 0x07D5).");
                if (reply.Command != CmdAckOk)
                    throw new IOException($"ZK handshake failed at {endpoint}: the device answered command {reply.Command}.");
                return client;
            }
            catch (IOException ex) when (ex.Message.Contains("comm key") || ex.Message.StartsWith("ZK handshake failed"))
            {
                client.Dispose();
                throw;
            }
            catch (Exception ex)
            {
                client.Dispose();
                throw new IOException($"ZK handshake failed at {endpoint}: {ex.Message}", ex);
            }
        }

        public string ReadSerialNumber()
        {
            // The reply is expected as text of the form name=value; without '=' the result is
            // null.
            var reply = Request(CmdOptionsRrq, Encoding.ASCII.GetBytes("~SerialNumber\0"));
            string text = Encoding.ASCII.GetString(reply.Data).TrimEnd('\0');
            int eq = text.IndexOf('=');
            return eq < 0 ? null : text.Substring(eq + 1).Trim();
        }

        /// <summary>The enrolled users: numeric user id to name.</summary>
        public Dictionary<long, string> ReadUsers()
        {
            // An unknown reply command makes ReadData return an empty array, so the result is an
            // empty dictionary.
            byte[] data = ReadData(CmdUserTempRrq, new byte[] { 5 });
            var users = new Dictionary<long, string>();
            // Records start at offset 4, so the first four bytes belong to no record.
            for (int at = 4; at + UserRecordSize <= data.Length; at += UserRecordSize)
            {
                // Ids that are not numeric or not positive are skipped; a repeated id keeps the
                // last name seen.
                if (long.TryParse(Text(data, at + 48, 24), out long userId) && userId > 0)
                    users[userId] = Text(data, at + 11, 24);
            }
            return users;
        }

        public List<ZkAttendance> ReadAttendance()
        {
            byte[] data = ReadData(CmdAttLogRrq, Array.Empty<byte>());
            var punches = new List<ZkAttendance>();
            for (int at = 4; at + AttendanceRecordSize <= data.Length; at += AttendanceRecordSize)
            {
                if (!long.TryParse(Text(data, at + 2, 24), out long userId) || userId <= 0) continue;
                // The u32 sits at offset 27, which is not 4-aligned; BitConverter reads it anyway,
                // in machine byte order.
                DateTime? time = DecodeTime(BitConverter.ToUInt32(data, at + 27));
                if (time == null) continue;
                punches.Add(new ZkAttendance { UserId = userId, Timestamp = time.Value, VerifyMode = data[at + 26], State = data[at + 31] });
            }
            return punches;
        }

        /// <summary>Seconds since 2000 counted in 31-day months, as the device stores them.</summary>
        private static DateTime? DecodeTime(uint t)
        {
            // Example: t = 5184000 gives 0 s, 0 min, 0 h, then 60 days, so day 30, month 2, year
            // 2000.
            int second = (int)(t % 60); t /= 60;
            int minute = (int)(t % 60); t /= 60;
            int hour = (int)(t % 24); t /= 24;
            int day = (int)(t % 31) + 1; t /= 31;
            int month = (int)(t % 12) + 1; t /= 12;
            int year = (int)t + 2000;
            // Feb 30 from the example fails the DaysInMonth check and yields null, because every
            // month is counted as 31 days.
            if (year > 2099 || day > DateTime.DaysInMonth(year, month)) return null;
            return new DateTime(year, month, day, hour, minute, second);
        }

        /// <summary>The comm key as CMD_AUTH carries it: bit-reversed, plus the session id, scrambled with "ZKSO".</summary>
        private static byte[] MakeCommKey(int key, ushort session)
        {
            uint k = 0;
            for (int i = 0; i < 32; i++)
                k = (k << 1) | (((uint)key >> i) & 1);
            k += session;
            byte[] b = BitConverter.GetBytes(k);
            b[0] ^= (byte)'Z'; b[1] ^= (byte)'K'; b[2] ^= (byte)'S'; b[3] ^= (byte)'O';
            byte[] swapped = { b[2], b[3], b[0], b[1] };
            const byte ticks = 50;
            // The third byte is the constant itself, not XORed, and swapped[2] is dropped.
            return new[] { (byte)(swapped[0] ^ ticks), (byte)(swapped[1] ^ ticks), ticks, (byte)(swapped[3] ^ ticks) };
        }

        private byte[] ReadData(ushort command, byte[] data)
        {
            var reply = Request(command, data);
            // A small result comes back inline in one CmdData reply.
            if (reply.Command == CmdData) return reply.Data;
            if (reply.Command != CmdPrepareData)
                return Array.Empty<byte>();
            // For a chunked transfer, the first four bytes of the prepare reply give the total
            // size.
            int size = (int)BitConverter.ToUInt32(reply.Data, 0);
            using var buffer = new MemoryStream();
            ushort last = CmdData;
            while (buffer.Length < size)
            {
                var chunk = Receive();
                last = chunk.Command;
                // A non-data packet stops the loop early; what was gathered so far is returned.
                if (last != CmdData) break;
                buffer.Write(chunk.Data, 0, chunk.Data.Length);
            }
            // The acknowledgement that ends the transfer, unless the loop already took it.
            if (last == CmdData) Receive();
            return buffer.ToArray();
        }

        private (ushort Command, ushort Session, byte[] Data) Request(ushort command, byte[] data)
        {
            // Each request waits for exactly one reply, so calls must not overlap on this
            // connection.
            byte[] packet = BuildPacket(command, _session, ++_replyId, data);
            _stream.Write(packet, 0, packet.Length);
            return Receive();
        }

        private (ushort Command, ushort Session, byte[] Data) Receive()
        {
            byte[] header = ReadExact(8);
            if (header[0] != 0x50 || header[1] != 0x50 || header[2] != 0x82 || header[3] != 0x7D)
                throw new IOException($"ZK handshake failed at {_endpoint}: the reply did not start with 50 50 82 7D.");
            // The header length counts the 8-byte command block plus the data.
            byte[] body = ReadExact((int)BitConverter.ToUInt32(header, 4));
            var data = new byte[body.Length - 8];
            Buffer.BlockCopy(body, 8, data, 0, data.Length);
            // The reply checksum and reply id are not read; only the command, session and data are
            // returned.
            return (BitConverter.ToUInt16(body, 0), BitConverter.ToUInt16(body, 4), data);
        }

        private byte[] ReadExact(int count)
        {
            var buffer = new byte[count];
            for (int got = 0; got < count;)
            {
                // Read may return fewer bytes than asked for, so it loops until the count is met;
                // a zero read means the peer closed.
                int n = _stream.Read(buffer, got, count - got);
                if (n <= 0) throw new IOException($"Device {_endpoint} closed the connection.");
                got += n;
            }
            return buffer;
        }

        private static byte[] BuildPacket(ushort command, ushort session, ushort replyId, byte[] data)
        {
            var body = new byte[8 + data.Length];
            BitConverter.GetBytes(command).CopyTo(body, 0);
            BitConverter.GetBytes(session).CopyTo(body, 4);
            BitConverter.GetBytes(replyId).CopyTo(body, 6);
            data.CopyTo(body, 8);
            // The checksum is computed while its field is still zero, then written into bytes 2
            // and 3.
            BitConverter.GetBytes(Checksum(body)).CopyTo(body, 2);
            var packet = new byte[8 + body.Length];
            packet[0] = 0x50; packet[1] = 0x50; packet[2] = 0x82; packet[3] = 0x7D;
            BitConverter.GetBytes((uint)body.Length).CopyTo(packet, 4);
            body.CopyTo(packet, 8);
            return packet;
        }

        // One's complement of the folded 16-bit sum, taken with the checksum field zero.
        private static ushort Checksum(byte[] body)
        {
            uint sum = 0;
            for (int i = 0; i < body.Length; i += 2)
            {
                // An odd final byte counts as its own value. Example: command 1000, session 0,
                // reply id 1 sums to 1001, giving checksum 0xFC16.
                sum += i + 1 < body.Length ? BitConverter.ToUInt16(body, i) : body[i];
                // Folds the carry back in, so the sum stays within 16 bits.
                if (sum > 0xFFFF) sum -= 0xFFFF;
            }
            return (ushort)~sum;
        }

        // Names are UTF-8 on newer firmware and Windows-1252 / Latin-1 on older.
        private static string Text(byte[] data, int offset, int length)
        {
            // Stops at the first zero byte inside the field, or uses the whole length if there is
            // none.
            int end = Array.IndexOf(data, (byte)0, offset, length);
            int count = (end < 0 ? offset + length : end) - offset;
            // The strict decoder throws on invalid UTF-8, which sends the bytes to the Latin-1
            // path instead.
            try { return new UTF8Encoding(false, true).GetString(data, offset, count).Trim(); }
            catch (DecoderFallbackException) { return Encoding.Latin1.GetString(data, offset, count).Trim(); }
        }

        public void Dispose()
        {
            try
            {
                // Uses the current session, which is still zero when Connect fails before the
                // handshake.
                byte[] packet = BuildPacket(CmdExit, _session, ++_replyId, Array.Empty<byte>());
                _stream.Write(packet, 0, packet.Length);
            }
            catch { }
            try { _stream?.Dispose(); } catch { }
            try { _tcp?.Dispose(); } catch { }
        }
    }
}
