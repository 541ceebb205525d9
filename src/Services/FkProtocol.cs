using System;
using System.Text;

namespace JalsaVia.Services
{
    /// <summary>One attendance record read from a CP PLUS / REALTIME device.</summary>
    public class FkRecord
    {
        public long UserId { get; set; }
        /// <summary>Device local wall-clock time.</summary>
        public DateTime Timestamp { get; set; }
        /// <summary>In/out state: 0 in, 1 out, 2 break out, 3 break in, 4 overtime in, 5 overtime out.</summary>
        public int State { get; set; }
        public int VerifyMode { get; set; }
    }

    /// <summary>
    /// The FK wire format spoken by CP PLUS / REALTIME devices on TCP 5005.
    /// <list type="bullet">
    ///   <item>Request: AA 55, counter (u16 LE), command, 0, arg1 (u16 LE), arg2 (u16 LE).</item>
    ///   <item>Reply header (10 bytes): AA 55, counter (u16 LE), command, code (0 accepted,
    ///   anything else refused), value (u32 LE; the record count for a count request).</item>
    ///   <item>Block reply: the header, 1024 data bytes, then the u32 LE sum of the data bytes.</item>
    ///   <item>Records: 12 bytes each, oldest first, packed across the 1 KB blocks.
    ///   R701: user id (u32 LE), year-2000, month, day, hour, minute, second, state, verify.
    ///   CpVta: seconds since 2000-01-01 (u32 LE), user id (u32 LE), state, verify, 0, 0.</item>
    /// </list>
    /// </summary>
    public static class FkProtocol
    {
        private const byte CmdPing = 0x01;
        private const byte CmdRecordCount = 0x02;
        private const byte CmdRecordBlock = 0x03;
        private const byte CodeAccepted = 0x00;
        private const int HeaderSize = 10;
        private const int BlockSize = 1024;
        private const int RecordSize = 12;
        private static readonly DateTime Epoch = new DateTime(2000, 1, 1);

        public static byte[] PingPayload() => Payload(CmdPing, 0, 0);

        public static byte[] RecordCountPayload() => Payload(CmdRecordCount, 0, 0);

        public static byte[] RecordBlockPayload(ushort total, ushort block) => Payload(CmdRecordBlock, total, block);

        private static byte[] Payload(byte command, ushort arg1, ushort arg2) =>
            new byte[] { command, 0, (byte)arg1, (byte)(arg1 >> 8), (byte)arg2, (byte)(arg2 >> 8) };

        public static byte[] BuildRequest(byte[] payload, ushort counter)
        {
            var packet = new byte[4 + payload.Length];
            packet[0] = 0xAA;
            packet[1] = 0x55;
            packet[2] = (byte)counter;
            packet[3] = (byte)(counter >> 8);
            Buffer.BlockCopy(payload, 0, packet, 4, payload.Length);
            return packet;
        }

        /// <summary>True when bytes 0-9 are a reply header that accepts the request.</summary>
        public static bool IsAccepted(byte[] reply) =>
            reply != null && reply.Length >= HeaderSize && reply[0] == 0xAA && reply[1] == 0x55 && reply[5] == CodeAccepted;

        public static bool IsPingOk(byte[] reply) => IsAccepted(reply) && reply[4] == CmdPing;

        public static int ParseRecordCount(byte[] reply)
        {
            if (!IsAccepted(reply)) return 0;
            return (int)Math.Min(BitConverter.ToUInt32(reply, 6), int.MaxValue);
        }

        public static int BlockCountFor(int total) => total <= 0 ? 0 : (total * RecordSize + BlockSize - 1) / BlockSize;

        public static byte[] ExtractBlock(byte[] reply)
        {
            if (reply == null || reply.Length < HeaderSize)
                throw new FormatException("The device's block reply was shorter than its header.");
            if (reply[0] != 0xAA || reply[1] != 0x55)
                throw new FormatException("The device's block reply did not start with AA 55.");
            if (!IsAccepted(reply))
                throw new FormatException($"The device refused the block request (code 0x{reply[5]:X2}).");
            if (reply.Length < HeaderSize + BlockSize + 4)
                throw new FormatException("The device's block reply was cut short.");

            var block = new byte[BlockSize];
            Buffer.BlockCopy(reply, HeaderSize, block, 0, BlockSize);
            uint sum = 0;
            foreach (byte b in block) sum += b;
            if (sum != BitConverter.ToUInt32(reply, HeaderSize + BlockSize))
                throw new FormatException("The device's block reply failed its checksum.");
            return block;
        }

        /// <summary>The layout under which more of the records decode as valid; R701 on a tie.</summary>
        public static FkRecordLayout DetectLayout(byte[] buffer, int offset, int count)
        {
            int r701 = 0, cpVta = 0;
            for (int i = 0; i < count; i++)
            {
                int at = offset + i * RecordSize;
                if (at + RecordSize > buffer.Length) break;
                if (TryParseRecord(buffer, at, FkRecordLayout.R701) != null) r701++;
                if (TryParseRecord(buffer, at, FkRecordLayout.CpVta) != null) cpVta++;
            }
            return cpVta > r701 ? FkRecordLayout.CpVta : FkRecordLayout.R701;
        }

        public static FkRecord TryParseRecord(byte[] buffer, int offset, FkRecordLayout layout)
        {
            if (buffer == null || offset < 0 || offset + RecordSize > buffer.Length)
                return null;
            bool allZero = true, allFf = true;
            for (int i = 0; i < RecordSize; i++)
            {
                allZero &= buffer[offset + i] == 0x00;
                allFf &= buffer[offset + i] == 0xFF;
            }
            if (allZero || allFf) return null;

            long userId;
            DateTime timestamp;
            int state, verify;
            if (layout == FkRecordLayout.CpVta)
            {
                uint seconds = BitConverter.ToUInt32(buffer, offset);
                userId = BitConverter.ToUInt32(buffer, offset + 4);
                state = buffer[offset + 8];
                verify = buffer[offset + 9];
                if (buffer[offset + 10] != 0 || buffer[offset + 11] != 0) return null;
                timestamp = Epoch.AddSeconds(seconds);
            }
            else
            {
                userId = BitConverter.ToUInt32(buffer, offset);
                int year = 2000 + buffer[offset + 4], month = buffer[offset + 5], day = buffer[offset + 6];
                int hour = buffer[offset + 7], minute = buffer[offset + 8], second = buffer[offset + 9];
                state = buffer[offset + 10];
                verify = buffer[offset + 11];
                if (month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth(year, month)
                    || hour > 23 || minute > 59 || second > 59)
                    return null;
                timestamp = new DateTime(year, month, day, hour, minute, second);
            }
            if (userId <= 0 || state > 15 || timestamp.Year < 2001 || timestamp.Year > 2099)
                return null;
            return new FkRecord { UserId = userId, Timestamp = timestamp, State = state, VerifyMode = verify };
        }

        public static string ToHex(byte[] bytes, int offset, int count)
        {
            if (bytes == null) return string.Empty;
            int start = Math.Max(0, offset);
            int end = Math.Min(bytes.Length, start + Math.Max(0, count));
            var sb = new StringBuilder();
            for (int i = start; i < end; i++)
            {
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(bytes[i].ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
