using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using JalsaVia.Models;

namespace JalsaVia.Services
{
    /// <summary>
    /// One TCP connection to a device. Every request shares the stream and the packet counter, and
    /// each one discards leftover bytes before sending so that only its own reply is read.
    /// </summary>
    public sealed class CpPlusClient : IDisposable
    {
        private readonly TcpClient _tcp;
        private readonly NetworkStream _stream;
        private ushort _packetCounter;

        /// <summary>
        /// Kept so that block extraction errors can quote the count reply.
        /// </summary>
        public byte[] LastCountResponse { get; private set; }
        public byte[] LastRecordBytes { get; private set; }
        /// <summary>
        /// Holds the reply for the highest-numbered block, which carries the newest records.
        /// </summary>
        public byte[] NewestBlockReply { get; private set; }
        public FkRecordLayout Layout { get; private set; }

        private CpPlusClient(TcpClient tcp)
        {
            _tcp = tcp;
            _stream = tcp.GetStream();
        }

        public const int RawTailRecords = 100;

        public static CpPlusClient Connect(string ip, int port, TimeSpan timeout)
        {
            var tcp = new TcpClient
            {
                ReceiveTimeout = (int)timeout.TotalMilliseconds,
                SendTimeout = (int)timeout.TotalMilliseconds,
            };
            try
            {
                // A non-positive port falls back to 5005. Wait bounds the connect itself, because
                // the socket timeouts only cover reads and writes.
                if (!tcp.ConnectAsync(ip, port > 0 ? port : 5005).Wait(timeout))
                {
                    throw new IOException(
                        $"Unable to connect to device {ip}:{port}. " +
                        $"TCP port {port} is not reachable (timed out after {(int)timeout.TotalMilliseconds} ms).");
                }

                var client = new CpPlusClient(tcp);
                // A failed handshake still leaves the socket open, so it goes through the catch
                // below, which disposes it.
                if (!FkProtocol.IsPingOk(client.Request(FkProtocol.PingPayload(), 10)))
                {
                    throw new IOException(
                        $"Device {ip}:{port} answered but did not accept the connection. " +
                        "Check the device's Network Mode is Local and Net Pwd is 0.");
                }
                return client;
            }
            catch (AggregateException ex) when (ex.InnerException != null)
            {
                tcp.Dispose();
                throw new IOException(
                    $"Unable to connect to device {ip}:{port}. {ex.InnerException.Message}", ex.InnerException);
            }
            catch
            {
                // The IOExceptions thrown above also land here, so the socket is never left open
                // on failure.
                tcp.Dispose();
                throw;
            }
        }

        public int GetRecordCount()
        {
            LastCountResponse = Request(FkProtocol.RecordCountPayload(), 10);
            if (!FkProtocol.IsAccepted(LastCountResponse))
                throw new IOException("Device refused the attendance request. Check the device's Net Pwd is 0.");

            return FkProtocol.ParseRecordCount(LastCountResponse);
        }

        /// <param name="stopBeforeLocal">
        /// When set, the 1 KB blocks above the first are read from the last one
        /// downwards, stopping at the first block whose last complete 12-byte
        /// record is older than this instant. Blocks not read stay zero-filled
        /// and are not parsed.
        /// </param>
        public System.Collections.Generic.List<FkRecord> ReadRecordsSince(DateTime? stopBeforeLocal)
        {
            int total = GetRecordCount();
            var records = new System.Collections.Generic.List<FkRecord>();
            if (total <= 0)
                return records;

            int blockCount = FkProtocol.BlockCountFor(total);
            int usedBytes = total * 12;
            var buffer = new byte[blockCount * 1024];

            // The count travels as 16 bits in the request.
            ushort countInRequest = (ushort)total;
            byte[] newestReply = Request(FkProtocol.RecordBlockPayload(
                countInRequest, 0), 1038);
            if (!FkProtocol.IsAccepted(newestReply))
            {
                // Retry without the record count when the device refuses the request,
                // and leave it out of the later block requests too.
                countInRequest = 0;
                newestReply = Request(FkProtocol.RecordBlockPayload(0, 0), 1038);
            }
            // With a single block, block 0 is also the newest. Otherwise the loop sets this from
            // the top block.
            if (blockCount == 1)
                NewestBlockReply = newestReply;

            byte[] firstBlock = ExtractBlockOrExplain(newestReply, 0, total);
            Buffer.BlockCopy(firstBlock, 0, buffer, 0, firstBlock.Length);

            // With several blocks, detection waits for the top block so the layout comes from the
            // newest records. It must be known before the cutoff check parses any record.
            bool detected = blockCount == 1 && DetectLayout(buffer, 0, total);
            int lowestBlockRead = 0;
            // Reading goes downward from the newest block so the cutoff can end it early. Blocks
            // skipped between 1 and the stopping block stay zero.
            for (int block = blockCount - 1; block >= 1; block--)
            {
                byte[] response = Request(
                    FkProtocol.RecordBlockPayload(countInRequest, (ushort)block),
                    1038);
                if (block == blockCount - 1)
                    NewestBlockReply = response;
                byte[] data = ExtractBlockOrExplain(response, block, total);
                Buffer.BlockCopy(data, 0, buffer, block * 1024, data.Length);
                if (!detected)
                    detected = DetectLayout(buffer, block * 1024, total);
                if (detected && stopBeforeLocal.HasValue &&
                    NewestCompleteRecordBefore(buffer, block, usedBytes, stopBeforeLocal.Value))
                {
                    // Without an early stop this stays 0, and everything from record 0 onward is
                    // parsed.
                    lowestBlockRead = block;
                    break;
                }
            }

            // Parsing starts at the first whole record inside the lowest block read.
            int lowestReadByte = lowestBlockRead * 1024;
            // Rounds up to the first record that starts inside the read range. For block 2, byte
            // 2048 gives record 171 at byte 2052. Record 170 straddles into the unread block and
            // is skipped.
            int firstRecord = (lowestReadByte + 12 - 1) / 12;
            // Re-detects over the whole range about to be parsed, replacing the guess made from
            // the top block alone.
            DetectLayout(buffer, lowestReadByte, total);
            for (int i = firstRecord; i < total; i++)
            {
                FkRecord record = FkProtocol.TryParseRecord(buffer, i * 12, Layout);
                if (record != null)
                    records.Add(record);
            }

            // The raw tail of the parsed records is kept for diagnostics.
            int tailLength = Math.Min(usedBytes - firstRecord * 12, RawTailRecords * 12);
            LastRecordBytes = new byte[Math.Max(0, tailLength)];
            Buffer.BlockCopy(buffer, usedBytes - LastRecordBytes.Length, LastRecordBytes, 0, LastRecordBytes.Length);

            int expected = total - firstRecord;
            // Up to 10% unparseable records are tolerated. With integer division, 15 expected
            // records need at least 13.
            if (expected > 0 && records.Count < expected * 9 / 10)
            {
                throw new FormatException(
                    $"Device has {total} attendance records but none could be read - " +
                    $"this machine's record format isn't supported yet.");
            }

            return records;
        }

        /// <summary>
        /// Returns false and leaves Layout as it was when no whole record starts at or after
        /// fromByte before total.
        /// </summary>
        private bool DetectLayout(byte[] buffer, int fromByte, int total)
        {
            int firstRecord = (fromByte + 12 - 1) / 12;
            int parsed = total - firstRecord;
            if (parsed <= 0) return false;
            Layout = FkProtocol.DetectLayout(buffer, firstRecord * 12, parsed);
            return true;
        }

        // True when the last complete record within block b is older than the cutoff.
        private bool NewestCompleteRecordBefore(byte[] buffer, int block, int usedBytes, DateTime cutoff)
        {
            // Capped at usedBytes so the zero tail of the top block is not read as a record.
            int blockEnd = Math.Min((block + 1) * 1024, usedBytes);
            // This is the last record ending at or before blockEnd. For block 1 with more data
            // above, blockEnd 2048 gives record 169 at bytes 2028 to 2039.
            int lastIdx = (blockEnd / 12) - 1;
            // No complete record starts in this block, so reading continues.
            if (lastIdx * 12 < block * 1024)
                return false;
            FkRecord record = FkProtocol.TryParseRecord(buffer, lastIdx * 12, Layout);
            // An unparseable record also counts as not older, so reading continues.
            return record != null && record.Timestamp < cutoff;
        }

        private byte[] ExtractBlockOrExplain(byte[] response, int blockIndex, int total)
        {
            try
            {
                return FkProtocol.ExtractBlock(response);
            }
            catch (FormatException ex)
            {
                // Include the inputs the extraction worked from, so support logs
                // show what the device actually sent.
                throw new FormatException(
                    $"{ex.Message} Block {blockIndex} of {FkProtocol.BlockCountFor(total)} " +
                    $"(records={total}, count reply [{FkProtocol.ToHex(LastCountResponse, 0, 10)}]), " +
                    $"got {(response?.Length ?? 0)} bytes [{FkProtocol.ToHex(response, 0, 48)}]" +
                    (response != null && response.Length > 48
                        ? " ... [" + FkProtocol.ToHex(response, response.Length - 8, 8) + "]" : ""), ex);
            }
        }

        /// <summary>
        /// Sends a request and returns whatever the device answers with, however
        /// much that is. Some replies are shorter than the requested
        /// <paramref name="responseSize"/>; once at least the 10-byte header has
        /// arrived, a read error or closed stream ends the reply instead of failing.
        /// Callers that need a minimum length should check the returned length.
        /// </summary>
        private byte[] Request(byte[] payload, int responseSize)
        {
            DrainPending();
            // The request carries the counter's value from before the increment. The ushort wraps
            // to 0 after 65535.
            byte[] packet = FkProtocol.BuildRequest(payload, _packetCounter++);
            _stream.Write(packet, 0, packet.Length);

            byte[] response = new byte[responseSize];
            // Bytes before the AA 55 pair are skipped, and those two bytes are already in place,
            // so got starts at 2.
            if (!SyncToHeader(response))
                throw new IOException("Device closed the connection before sending its full response.");

            int got = 2;
            while (got < responseSize)
            {
                int n;
                try
                {
                    n = _stream.Read(response, got, responseSize - got);
                }
                catch (IOException) when (got >= 10)
                {
                    break;
                }

                if (n <= 0)
                {
                    if (got >= 10) break;
                    throw new IOException("Device closed the connection before sending its full response.");
                }
                got += n;
                // A refused reply is complete; stop instead of waiting for the
                // receive timeout.
                if (got >= 10 && responseSize > 10 && !FkProtocol.IsAccepted(response))
                    break;
            }
            // Short replies come back as a trimmed copy, so the length tells callers how much
            // arrived.
            if (got == responseSize)
                return response;

            var trimmed = new byte[got];
            Buffer.BlockCopy(response, 0, trimmed, 0, got);
            return trimmed;
        }

        /// <summary>
        /// Discards whatever the device already sent that no request asked for,
        /// so every reply read belongs to the request just sent.
        /// </summary>
        private void DrainPending()
        {
            // Only bytes already received are discarded; this never waits for more.
            var scratch = new byte[256];
            while (_stream.DataAvailable)
            {
                int n = _stream.Read(scratch, 0, scratch.Length);
                if (n <= 0) break;
            }
        }

        private bool SyncToHeader(byte[] response)
        {
            byte[] one = new byte[1];
            int prev = -1;
            // Scans at most 64 bytes, one at a time, for the AA 55 pair. A closed stream returns
            // false, and a longer search throws.
            for (int i = 0; i < 64; i++)
            {
                if (_stream.Read(one, 0, 1) <= 0) return false;
                if (prev == 0xAA && one[0] == 0x55)
                {
                    response[0] = 0xAA;
                    response[1] = 0x55;
                    return true;
                }
                prev = one[0];
            }
            throw new IOException("Device reply did not start with the expected header.");
        }

        public void Dispose()
        {
            // Errors are swallowed so that Dispose never throws.
            try { _stream?.Dispose(); } catch { }
            try { _tcp?.Dispose(); } catch { }
        }
    }
}
