/*
 * Reads attendance logs from an encrypted file under the user's local application data and returns
 * those for one device, newest first. LoadForDevice unwraps the key file with DPAPI for the
 * current user and reads the store through a cache keyed on path and last-write time.
 * SelectRecords then removes duplicates and filters by the device's id, IP or key. The store is a
 * magic header followed by length-prefixed AES-GCM entries, each holding one JSON record. Any
 * failure while loading is logged and yields an empty array, and the static cache fields are
 * guarded by CacheLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using JalsaVia.Models;
using JalsaVia.Security;
using Newtonsoft.Json;

namespace JalsaVia.Services
{
    public static class LegacyAttendanceStore
    {
        private static readonly object CacheLock = new();
        /// <summary>
        /// A file that does not start with these ASCII bytes yields no records.
        /// </summary>
        private const string Magic = "CCLOG1";
        /// <summary>
        /// Each entry is laid out as nonce, then ciphertext, then tag, so an entry shorter than 28
        /// bytes cannot be valid.
        /// </summary>
        private const int NonceSize = 12;
        private const int TagSize = 16;
        /// <summary>
        /// Entry lengths are capped at 1 MiB, so a corrupt length prefix cannot trigger a huge
        /// allocation.
        /// </summary>
        private const int MaxEntrySize = 1048576;

        /// <summary>
        /// These static fields hold the path, write time and records of the last read, shared by
        /// all callers.
        /// </summary>
        private static string? _cachePath;
        private static DateTime _cacheLastWriteUtc;
        private static LogRecord[]? _cacheRecords;

        public static LogRecord[] LoadForDevice(Device device)
        {
            try
            {
                var appDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalsaVia");
                var dataDir = Path.Combine(appDir, "data");
                var attendancePath = Path.Combine(dataDir, "attendance.bin");
                var keyPath = Path.Combine(dataDir, "logs.key");

                if (!File.Exists(attendancePath) || !File.Exists(keyPath))
                    return Array.Empty<LogRecord>();

                var rawKey = File.ReadAllBytes(keyPath);
                // Unprotect throws if the key was protected under another user account; the catch
                // below turns that into an empty result.
                var key = ProtectedData.Unprotect(rawKey, null, DataProtectionScope.CurrentUser);
                var records = ReadEncryptedStoreCached(attendancePath, key);
                if (records.Count == 0)
                    return Array.Empty<LogRecord>();

                // Keys are trimmed and compared case-insensitively; a null device contributes no
                // keys.
                var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                AddKey(keys, device?.Id);
                AddKey(keys, device?.Ip);
                AddKey(keys, device?.DeviceKey);
                return SelectRecords(records, keys);
            }
            catch (Exception ex)
            {
                Logger.Log("[LegacyLogs] Load failed: " + ex.Message);
                return Array.Empty<LogRecord>();
            }
        }

        private static void AddKey(HashSet<string> keys, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                keys.Add(value.Trim());
        }

        private static List<LogRecord> ReadEncryptedStoreCached(string path, byte[] key)
        {
            // The write time is taken before reading, so a write that happens during the read
            // leaves an older stamp in the cache and forces a reread on the next call.
            var lastWriteUtc = File.GetLastWriteTimeUtc(path);
            lock (CacheLock)
            {
                if (string.Equals(_cachePath, path, StringComparison.OrdinalIgnoreCase)
                    && _cacheLastWriteUtc == lastWriteUtc
                    && _cacheRecords != null)
                {
                    // Each call gets a fresh list, so the cached array is never handed out.
                    return _cacheRecords.ToList();
                }
            }

            // Decryption runs outside the lock, so two callers can read at the same time;
            // whichever stores last wins.
            var records = ReadEncryptedStore(path, key);
            lock (CacheLock)
            {
                _cachePath = path;
                _cacheLastWriteUtc = lastWriteUtc;
                _cacheRecords = records.ToArray();
            }
            return records;
        }

        private static List<LogRecord> ReadEncryptedStore(string path, byte[] key)
        {
            var records = new List<LogRecord>();
            using (var fs = File.OpenRead(path))
            using (var reader = new BinaryReader(fs))
            {
                var magic = reader.ReadBytes(Magic.Length);
                if (System.Text.Encoding.ASCII.GetString(magic) != Magic)
                    return records;

                using (var aesGcm = new AesGcm(key, TagSize))
                {
                    while (fs.Position < fs.Length)
                    {
                        // Reading stops, keeping the records so far, on fewer than 4 bytes left, a
                        // length of 0 or above the cap, or a length longer than the remaining
                        // bytes.
                        if (fs.Length - fs.Position < 4) break;
                        var entryLength = reader.ReadUInt32();
                        if (entryLength == 0 || entryLength > MaxEntrySize)
                            break;
                        if (entryLength > fs.Length - fs.Position)
                            break;

                        var encrypted = reader.ReadBytes((int)entryLength);
                        // The length prefix has already been consumed, so an entry that fails
                        // authentication is skipped and the next one is read.
                        if (!TryDecryptLogPayload(aesGcm, encrypted, out var json))
                            continue;

                        try
                        {
                            var item = JsonConvert.DeserializeObject<LogRecord>(json!);
                            // A record is kept only if it has a positive UserId or a non-blank
                            // Timestamp; unparseable JSON is dropped silently.
                            if (item != null && (item.UserId > 0 || !string.IsNullOrWhiteSpace(item.Timestamp)))
                                records.Add(item);
                        }
                        catch (JsonException) { }
                    }
                }
            }
            return records;
        }

        private static LogRecord[] SelectRecords(List<LogRecord> records, HashSet<string> deviceKeys)
        {
            if (records == null || records.Count == 0)
                return Array.Empty<LogRecord>();

            var deviceSpecific = new List<LogRecord>();
            var all = new List<LogRecord>(records.Count);
            var seenDeviceSpecific = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seenAll = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var hasDeviceKeys = deviceKeys != null && deviceKeys.Count > 0;

            foreach (var item in records)
            {
                if (item == null) continue;
                var key = LogKey(item);
                if (!seenAll.Add(key)) continue;
                all.Add(item);

                if (!hasDeviceKeys) continue;
                if (deviceKeys!.Contains((item.DeviceId ?? string.Empty).Trim()) && seenDeviceSpecific.Add(key))
                    deviceSpecific.Add(item);
            }

            // Device-specific matches win. If keys were given but nothing matched, the result is
            // empty rather than every record; all records are returned only when the device
            // supplied no keys.
            var selected = deviceSpecific.Count > 0
                ? deviceSpecific
                : hasDeviceKeys
                    ? new List<LogRecord>()
                    : all;
            // The comparison is reversed for newest-first order; unparseable timestamps map to
            // MinValue and sort last.
            selected.Sort((left, right) => ParseTimestamp(right.Timestamp).CompareTo(ParseTimestamp(left.Timestamp)));
            return selected.ToArray();
        }

        private static bool TryDecryptLogPayload(AesGcm aesGcm, byte[] encrypted, out string? json)
        {
            json = null;
            if (encrypted == null || encrypted.Length < NonceSize + TagSize)
                return false;

            var nonce = new byte[NonceSize];
            Buffer.BlockCopy(encrypted, 0, nonce, 0, NonceSize);
            var cipherLength = encrypted.Length - NonceSize - TagSize;
            var cipher = new byte[cipherLength];
            // For example, a 100-byte entry gives a 12-byte nonce, 72 bytes of ciphertext and a
            // 16-byte trailing tag.
            Buffer.BlockCopy(encrypted, NonceSize, cipher, 0, cipherLength);
            var tag = new byte[TagSize];
            Buffer.BlockCopy(encrypted, NonceSize + cipherLength, tag, 0, TagSize);
            var plain = new byte[cipherLength];

            try
            {
                // Decrypt checks the tag and throws on a mismatch, which covers a wrong key as
                // well as tampered bytes.
                aesGcm.Decrypt(nonce, cipher, tag, plain);
            }
            catch (CryptographicException)
            {
                return false;
            }

            json = System.Text.Encoding.UTF8.GetString(plain);
            return true;
        }

        private static string LogKey(LogRecord record)
        {
            // Records that share device, user, normalized time and status collapse to one, and the
            // first one seen is kept.
            return string.Join("|",
                (record.DeviceId ?? "").Trim(),
                record.UserId.ToString(),
                NormalizeTimestampKey(record.Timestamp),
                record.Status.ToString());
        }

        private static string NormalizeTimestampKey(string value)
        {
            // Parsing uses the current culture. Values with an offset are keyed by their UTC
            // instant, so the same moment written in different zones gives the same key.
            if (DateTimeOffset.TryParse(value, out var withOffset))
                return withOffset.UtcDateTime.ToString("o");
            if (DateTime.TryParse(value, out var plain))
                return plain.ToString("o");
            return (value ?? "").Trim();
        }

        private static DateTime ParseTimestamp(string value)
        {
            if (DateTimeOffset.TryParse(value, out var withOffset))
                return withOffset.UtcDateTime;
            if (DateTime.TryParse(value, out var plain))
                return plain;
            // Falls back in the same order as NormalizeTimestampKey, ending at MinValue instead of
            // the raw text.
            return DateTime.MinValue;
        }
    }
}
