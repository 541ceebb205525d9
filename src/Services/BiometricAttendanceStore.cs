/*
 * Keeps a per-user JSON file of attendance punches read from biometric devices. It also holds one
 * checkpoint per device and the list of devices whose legacy backfill has run. Merge filters a
 * fetched batch to a time range and drops punches already stored or within the duplicate tolerance
 * of a stored one. It stores the rest and returns them for upload; MarkUploaded later stamps the
 * stored entries that match uploaded punches, using the same hash. All reads and writes go through
 * one in-memory cache guarded by Lock, which is loaded from disk on first use and rewritten whole
 * on each save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using JalsaVia.Models;
using JalsaVia.Security;

namespace JalsaVia.Services
{
    /// <summary>
    /// Counters and outputs of one Merge call for one device and one time range.
    /// </summary>
    public class BiometricAttendanceMergeResult
    {
        public string Source { get; set; }
        public int FetchedLogs { get; set; }
        public int OutOfRangeLogsSkipped { get; set; }
        public int OlderRecordsPruned { get; set; }
        public int NewLogsInserted { get; set; }
        /// <summary>
        /// Counts a hash seen a second time within the same fetched batch, not a match against
        /// stored entries.
        /// </summary>
        public int ExistingDuplicateLogs { get; set; }
        public int AlreadyProcessedLogsIgnored { get; set; }
        /// <summary>
        /// Counts stored punches that have no upload stamp yet and were read again; Merge does not
        /// add them to RecordsForUpload.
        /// </summary>
        public int ExistingPendingLogsQueued { get; set; }
        public int HistoricalDuplicateLogsRemoved { get; set; }
        /// <summary>
        /// Counts new punches dropped because a stored punch with the same tolerance key lies
        /// within DuplicateTolerance.
        /// </summary>
        public int DuplicateToleranceSkipped { get; set; }
        public int UniqueRecordsRemaining { get; set; }
        /// <summary>
        /// Holds at most five "id at timestamp" texts of tolerance-skipped punches.
        /// </summary>
        public List<string> DuplicateSamples { get; } = new List<string>();
        /// <summary>
        /// New punches, plus already-uploaded ones when bypassUploaded is set, in fetch order.
        /// </summary>
        public LogRecord[] RecordsForUpload { get; set; } = new LogRecord[0];
        public int ProcessedEmployeesCount { get; set; }
        public DateTime RangeStartUtc { get; set; }
        public DateTime RangeEndUtc { get; set; }
        public string CheckpointSummary { get; set; }
    }

    public class BiometricAttendanceCleanupResult
    {
        public int RemovedDuplicates { get; set; }
        public int OlderRecordsPruned { get; set; }
        public int UniqueRecordsRemaining { get; set; }
        public List<string> Samples { get; } = new List<string>();
        public int ProcessedEmployeesCount { get; set; }
        public DateTime RangeStartUtc { get; set; }
        public DateTime RangeEndUtc { get; set; }
        public string CheckpointSummary { get; set; }
    }

    /// <summary>
    /// Detached copy of a checkpoint handed out by GetCheckpoint, so callers cannot change the
    /// cached state through it.
    /// </summary>
    public class BiometricAttendanceCheckpointSnapshot
    {
        public string DeviceKey { get; set; }
        public string DeviceBackendId { get; set; }
        public string DeviceIp { get; set; }
        public string DeviceSerialNumber { get; set; }
        public DateTime? LastPunchUtc { get; set; }
        public string LastAttendanceHash { get; set; }
        public string LastAttendanceLogId { get; set; }
        public string LastTransactionId { get; set; }
        public string LastBiometricId { get; set; }
        public string LastUploadedBiometricId { get; set; }
        public DateTime? LastUploadedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
    }

    /// <summary>
    /// Root object of the JSON file; the cache holds one instance of it for the whole process.
    /// </summary>
    internal class BiometricAttendanceState
    {
        public BiometricAttendanceEntry[] Entries { get; set; } = new BiometricAttendanceEntry[0];
        public BiometricAttendanceCheckpoint[] Checkpoints { get; set; } = new BiometricAttendanceCheckpoint[0];
        public string[] LegacyBackfilledDeviceKeys { get; set; } = new string[0];
    }

    internal class BiometricAttendanceEntry
    {
        /// <summary>
        /// Hash is the identity of a punch (device, id, whole second, status); ToleranceKey groups
        /// the punches of one person on one device with one status for the tolerance check.
        /// </summary>
        public string Hash { get; set; }
        public string ToleranceKey { get; set; }
        public long EmployeeId { get; set; }
        public string BiometricId { get; set; }
        public int CompanyId { get; set; }
        public string DeviceBackendId { get; set; }
        public string DeviceKey { get; set; }
        public string DeviceIp { get; set; }
        public string DeviceName { get; set; }
        public string DeviceSerialNumber { get; set; }
        public string PunchId { get; set; }
        public string AttendanceLogId { get; set; }
        public string TransactionId { get; set; }
        public string VerifyMode { get; set; }
        public string WorkCode { get; set; }
        public DateTime PunchUtc { get; set; }
        public string Timestamp { get; set; }
        public int Status { get; set; }
        public string Direction { get; set; }
        public string Name { get; set; }
        public DateTime FirstSeenAtUtc { get; set; }
        public DateTime LastSeenAtUtc { get; set; }
        public int SeenCount { get; set; }
        public string Source { get; set; }
        /// <summary>
        /// Null until MarkUploaded matches this entry; LoadDeviceLogs shows Pending or Uploaded
        /// from it.
        /// </summary>
        public DateTime? UploadedAtUtc { get; set; }
        public string UploadSource { get; set; }
    }

    internal class BiometricAttendanceCheckpoint
    {
        public string DeviceKey { get; set; }
        public string DeviceBackendId { get; set; }
        public string DeviceIp { get; set; }
        public string DeviceSerialNumber { get; set; }
        /// <summary>
        /// Stays DateTime.MinValue until UpdateCheckpointUnsafe first fills it, which lets the
        /// first newest punch pass its age check.
        /// </summary>
        public DateTime LastPunchUtc { get; set; }
        public string LastAttendanceHash { get; set; }
        public string LastAttendanceLogId { get; set; }
        public string LastTransactionId { get; set; }
        public string LastBiometricId { get; set; }
        /// <summary>
        /// The upload fields are set only by MarkUploaded; UpdateCheckpointUnsafe leaves them
        /// alone.
        /// </summary>
        public string LastUploadedBiometricId { get; set; }
        public DateTime? LastUploadedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
    }

    /// <summary>
    /// The punches read from the devices within the retry window, each with its upload
    /// state, and a checkpoint per device (biometric_attendance.json). A punch is offered
    /// for upload once, when first read; again only while Crew's resync is in force.
    /// </summary>
    public static class BiometricAttendanceStore
    {
        /// <summary>Punches of one person in one direction this close together are one swipe.</summary>
        public static readonly TimeSpan DuplicateTolerance = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Guards _cache and the file; every method named Unsafe assumes the caller already holds
        /// it.
        /// </summary>
        private static readonly object Lock = new object();
        /// <summary>
        /// Lives under the current user's local application data, so each Windows user has a
        /// separate store.
        /// </summary>
        private static readonly string StorePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EvmeRo", "JalsaVia", "biometric_attendance.json");

        /// <summary>
        /// Loaded once by LoadUnsafe and kept for the life of the process; the file is not read
        /// again, so edits made to it by another process are not seen.
        /// </summary>
        private static BiometricAttendanceState _cache;

        /// <summary>
        /// The range is inclusive at both ends and also sets the retention floor: stored entries
        /// older than rangeStartUtc are deleted. With bypassUploaded, punches already stamped as
        /// uploaded are returned again when read.
        /// </summary>
        public static BiometricAttendanceMergeResult Merge(Device device, IEnumerable<LogRecord> fetched, string source,
            DateTime rangeStartUtc, DateTime rangeEndUtc, bool bypassUploaded)
        {
            lock (Lock)
            {
                // state is the cached object itself, so the changes below reach SaveUnsafe, which
                // serializes _cache.
                var state = LoadUnsafe();
                var result = new BiometricAttendanceMergeResult { Source = source, RangeStartUtc = rangeStartUtc, RangeEndUtc = rangeEndUtc };
                var entries = state.Entries.ToList();
                // Pruning runs over the entries of all devices, not only this device, so the count
                // can include other devices.
                result.OlderRecordsPruned = entries.RemoveAll(e => e.PunchUtc < rangeStartUtc);
                var byHash = new Dictionary<string, BiometricAttendanceEntry>();
                // If the file holds two entries with the same hash, the later one wins here.
                foreach (var e in entries) byHash[e.Hash] = e;
                // Built from the surviving entries so that a new punch is also checked against
                // punches stored by earlier merges.
                var timesByPerson = entries.GroupBy(e => e.ToleranceKey)
                    .ToDictionary(g => g.Key, g => g.Select(e => e.PunchUtc).ToList());
                // Hashes handled in this call; a record repeated in the batch is processed only
                // once.
                var readNow = new HashSet<string>();
                var forUpload = new List<LogRecord>();
                DateTime now = DateTime.UtcNow;

                // A null batch is treated as empty; null records are skipped without being
                // counted.
                foreach (var record in fetched ?? Enumerable.Empty<LogRecord>())
                {
                    if (record == null) continue;
                    result.FetchedLogs++;
                    // Unparsable timestamps are counted as out of range too; both range ends are
                    // inclusive.
                    if (!TryGetPunchUtc(record.Timestamp, out var punchUtc) || punchUtc < rangeStartUtc || punchUtc > rangeEndUtc)
                    {
                        result.OutOfRangeLogsSkipped++;
                        continue;
                    }
                    // Falls back to the numeric user id, formatted invariantly so the hash text
                    // does not depend on the machine culture.
                    string biometricId = record.BiometricId ?? record.UserId.ToString(CultureInfo.InvariantCulture);
                    string hash = HashOf(device.DeviceKey, biometricId, punchUtc, record.Status);
                    if (!readNow.Add(hash))
                    {
                        result.ExistingDuplicateLogs++;
                        continue;
                    }
                    if (byHash.TryGetValue(hash, out var known))
                    {
                        known.LastSeenAtUtc = now;
                        known.SeenCount++;
                        // Pending entries are only counted, not returned; uploaded ones are
                        // returned again only when bypassUploaded is set.
                        if (known.UploadedAtUtc == null) result.ExistingPendingLogsQueued++;
                        else if (bypassUploaded) forUpload.Add(record);
                        else result.AlreadyProcessedLogsIgnored++;
                        continue;
                    }
                    // Same text as the ToleranceKey of stored entries, so old and new punches
                    // share one time list.
                    string toleranceKey = device.DeviceKey + "|" + biometricId + "|" + record.Status;
                    if (!timesByPerson.TryGetValue(toleranceKey, out var times))
                        timesByPerson[toleranceKey] = times = new List<DateTime>();
                    // Example: with 08:00:00 stored, a new 08:00:45 is 45 s away and skipped,
                    // while 08:01:01 is 61 s away and stored. Duration makes the check symmetric,
                    // and since status is part of the key, an in punch and an out punch seconds
                    // apart are both kept.
                    if (times.Any(t => (t - punchUtc).Duration() <= DuplicateTolerance))
                    {
                        result.DuplicateToleranceSkipped++;
                        if (result.DuplicateSamples.Count < 5)
                            result.DuplicateSamples.Add($"{biometricId} at {record.Timestamp}");
                        continue;
                    }
                    // Added before the next record, so later punches in the same batch are also
                    // measured against this one.
                    times.Add(punchUtc);
                    // DeviceSerialNumber prefers the record's own serial over the device's
                    // configured one.
                    var entry = new BiometricAttendanceEntry
                    {
                        Hash = hash, ToleranceKey = toleranceKey, EmployeeId = record.UserId, BiometricId = biometricId,
                        DeviceBackendId = device.Id, DeviceKey = device.DeviceKey, DeviceIp = device.Ip, DeviceName = device.DisplayName,
                        DeviceSerialNumber = record.DeviceSerialNumber ?? device.SerialNo, PunchId = record.PunchId,
                        AttendanceLogId = record.AttendanceLogId, TransactionId = record.TransactionId, VerifyMode = record.VerifyMode,
                        WorkCode = record.WorkCode, PunchUtc = punchUtc, Timestamp = record.Timestamp, Status = record.Status,
                        Name = record.Name, FirstSeenAtUtc = now, LastSeenAtUtc = now, SeenCount = 1, Source = source
                    };
                    entries.Add(entry);
                    byHash[hash] = entry;
                    result.NewLogsInserted++;
                    forUpload.Add(record);
                }

                // The checkpoint is computed from the pruned and merged list, so it reflects this
                // device's newest stored punch.
                var checkpoint = UpdateCheckpointUnsafe(state, device, entries);
                state.Entries = entries.ToArray();
                // A failed save is only logged; the cache keeps the changes and the next
                // successful save writes them.
                SaveUnsafe();

                result.RecordsForUpload = forUpload.ToArray();
                // Counts this device's stored entries after pruning and inserting.
                result.UniqueRecordsRemaining = entries.Count(e => e.DeviceKey == device.DeviceKey);
                // Distinct ids among the returned records, not among all fetched ones.
                result.ProcessedEmployeesCount = forUpload.Select(r => r.BiometricId ?? r.UserId.ToString()).Distinct().Count();
                result.CheckpointSummary = checkpoint == null ? "no punches yet"
                    : $"last punch {checkpoint.LastPunchUtc:o} (user {checkpoint.LastBiometricId}), " +
                      $"last uploaded {checkpoint.LastUploadedAtUtc?.ToString("o") ?? "never"}";
                return result;
            }
        }

        /// <summary>Records that Crew took these punches.</summary>
        public static void MarkUploaded(IEnumerable<BulkPunch> punches, string uploadSource)
        {
            lock (Lock)
            {
                var state = LoadUnsafe();
                // Grouping keeps the first entry per hash, so a duplicate hash in the file cannot
                // make ToDictionary throw.
                var byHash = state.Entries.GroupBy(e => e.Hash).ToDictionary(g => g.Key, g => g.First());
                DateTime now = DateTime.UtcNow;
                int marked = 0;
                // A null collection throws here, since foreach needs an instance.
                foreach (var punch in punches)
                {
                    if (punch == null || !TryGetPunchUtc(punch.PunchTs, out var punchUtc)) continue;
                    // The hash must be built from the same four values Merge used: punch.DeviceId
                    // must equal the device key and BiometricId must be the same text. Otherwise
                    // the punch is silently skipped, as are punches with unparsable times.
                    if (!byHash.TryGetValue(HashOf(punch.DeviceId, punch.BiometricId, punchUtc, punch.Status), out var entry)) continue;
                    entry.UploadedAtUtc = now;
                    entry.UploadSource = uploadSource;
                    // The checkpoint ends up recording the last matched punch in enumeration
                    // order, not the newest one.
                    var checkpoint = state.Checkpoints.FirstOrDefault(c => c.DeviceKey == entry.DeviceKey);
                    if (checkpoint != null)
                    {
                        checkpoint.LastUploadedBiometricId = entry.BiometricId;
                        checkpoint.LastUploadedAtUtc = now;
                    }
                    marked++;
                }
                // Nothing is written when no punch matched.
                if (marked > 0) SaveUnsafe();
            }
        }

        public static BiometricAttendanceCheckpointSnapshot GetCheckpoint(Device device)
        {
            lock (Lock)
            {
                // A null device compares against a null key; the result is null when no checkpoint
                // exists for the key.
                var c = LoadUnsafe().Checkpoints.FirstOrDefault(x => x.DeviceKey == device?.DeviceKey);
                return c == null ? null : new BiometricAttendanceCheckpointSnapshot
                {
                    DeviceKey = c.DeviceKey, DeviceBackendId = c.DeviceBackendId, DeviceIp = c.DeviceIp,
                    DeviceSerialNumber = c.DeviceSerialNumber, LastPunchUtc = c.LastPunchUtc, LastAttendanceHash = c.LastAttendanceHash,
                    LastAttendanceLogId = c.LastAttendanceLogId, LastTransactionId = c.LastTransactionId,
                    LastBiometricId = c.LastBiometricId, LastUploadedBiometricId = c.LastUploadedBiometricId,
                    LastUploadedAtUtc = c.LastUploadedAtUtc, UpdatedAtUtc = c.UpdatedAtUtc
                };
            }
        }

        /// <summary>
        /// The device's punches for the logs view, newest first, each with its upload state:
        /// those this PC read, and those of the legacy store not read again since.
        /// </summary>
        public static DeviceLogsLoadResult LoadDeviceLogs(Device device)
        {
            List<LogRecord> records;
            DateTime? lastUploadedUtc;
            var known = new HashSet<string>();
            // Only the store read happens under the lock; the legacy store is read after the lock
            // is released.
            lock (Lock)
            {
                var state = LoadUnsafe();
                var entries = state.Entries.Where(e => e.DeviceKey == device.DeviceKey).ToList();
                records = entries.Select(e =>
                {
                    // Collects the hashes shown so the legacy pass below can skip punches already
                    // listed.
                    known.Add(e.Hash);
                    return new LogRecord
                    {
                        DeviceId = e.DeviceBackendId, UserId = e.EmployeeId, BiometricId = e.BiometricId, Name = e.Name,
                        Timestamp = e.Timestamp, Status = e.Status, VerifyMode = e.VerifyMode,
                        SyncStatus = e.UploadedAtUtc.HasValue ? "Uploaded" : "Pending"
                    };
                }).ToList();
                lastUploadedUtc = state.Checkpoints.FirstOrDefault(c => c.DeviceKey == device.DeviceKey)?.LastUploadedAtUtc;
            }

            // Counted before legacy rows are appended, for the source summary.
            int fromThisPc = records.Count;
            foreach (var legacy in LegacyAttendanceStore.LoadForDevice(device))
            {
                string biometricId = legacy.BiometricId ?? legacy.UserId.ToString(CultureInfo.InvariantCulture);
                // Legacy rows are hashed the same way Merge does, with this device's key. Rows
                // with unparsable timestamps or an already listed hash are left out, and known.Add
                // also drops repeats within the legacy rows.
                if (TryGetPunchUtc(legacy.Timestamp, out var utc) && known.Add(HashOf(device.DeviceKey, biometricId, utc, legacy.Status)))
                {
                    legacy.SyncStatus = "Earlier version";
                    records.Add(legacy);
                }
            }

            // Rows that fail to parse would map to DateTime.MinValue and sort last.
            var times = records.Select(r => TryGetPunchUtc(r.Timestamp, out var utc) ? utc : DateTime.MinValue).ToList();
            // With no rows, FromUtc and ToUtc stay default.
            return new DeviceLogsLoadResult
            {
                Records = records.OrderByDescending(r => TryGetPunchUtc(r.Timestamp, out var utc) ? utc : DateTime.MinValue).ToArray(),
                FromUtc = times.Count == 0 ? default : times.Min(),
                ToUtc = times.Count == 0 ? default : times.Max(),
                SourceSummary = $"{fromThisPc} punch(es) read by this PC, {records.Count - fromThisPc} from the earlier version's store",
                WarningMessage = records.Any(r => r.SyncStatus == "Pending") ? "Some punches are not uploaded yet; they go up with the next sync." : null,
                LastSyncedAtUtc = lastUploadedUtc
            };
        }

        public static bool IsLegacyBackfillDone(Device device)
        {
            // A null device looks up a null key, which MarkLegacyBackfillDone never adds.
            lock (Lock)
                return LoadUnsafe().LegacyBackfilledDeviceKeys.Contains(device?.DeviceKey);
        }

        public static void MarkLegacyBackfillDone(Device device)
        {
            lock (Lock)
            {
                var state = LoadUnsafe();
                // Null keys are ignored and an existing key is not added twice, so the array stays
                // a set.
                if (device?.DeviceKey == null || state.LegacyBackfilledDeviceKeys.Contains(device.DeviceKey)) return;
                state.LegacyBackfilledDeviceKeys = state.LegacyBackfilledDeviceKeys.Append(device.DeviceKey).ToArray();
                SaveUnsafe();
            }
        }

        /// <summary>
        /// True for a name that did not decode: control characters, U+FFFD, UTF-8 read as
        /// Windows-1252 ("Ã©"), or text that is mostly not letters.
        /// </summary>
        public static bool IsGarbledName(string name)
        {
            // Empty or blank names count as not garbled.
            if (string.IsNullOrWhiteSpace(name)) return false;
            string text = name.Trim();
            // Tab is the only control character allowed.
            if (text.Any(ch => ch == '\uFFFD' || (char.IsControl(ch) && ch != '\t')))
                return true;
            // Example: a UTF-8 no-break space read as Windows-1252 becomes 'Â' followed by U+00A0,
            // which lies in the checked range and returns true; a lone trailing 'Ã' is not
            // checked.
            for (int i = 0; i + 1 < text.Length; i++)
            {
                if ((text[i] == 'Ã' || text[i] == 'Â') && text[i + 1] >= '\u0080' && text[i + 1] <= '\u00FF')
                    return true;
            }
            // Letters and digits of any script count as readable, plus space, dot, hyphen,
            // apostrophe and underscore.
            int readable = text.Count(ch => char.IsLetterOrDigit(ch) || ch == ' ' || ch == '.' || ch == '-' || ch == '\'' || ch == '_');
            // True when fewer than half the characters are readable: "#@!%ab" has 2 of 6 and 4 <
            // 6, so it is garbled; exactly half, as in "ab##", is not.
            return readable * 2 < text.Length;
        }

        /// <summary>
        /// Points the device's checkpoint at its newest stored punch, creating the checkpoint on
        /// first use. With no entries for the device it returns the existing checkpoint, or null,
        /// unchanged. A newest punch older than the recorded one leaves the checkpoint as is, so it
        /// never moves backwards; an equal time refreshes it.
        /// </summary>
        private static BiometricAttendanceCheckpoint UpdateCheckpointUnsafe(BiometricAttendanceState state, Device device,
            List<BiometricAttendanceEntry> entries)
        {
            var newest = entries.Where(e => e.DeviceKey == device.DeviceKey).OrderByDescending(e => e.PunchUtc).FirstOrDefault();
            var checkpoint = state.Checkpoints.FirstOrDefault(c => c.DeviceKey == device.DeviceKey);
            if (newest == null) return checkpoint;
            if (checkpoint == null)
            {
                checkpoint = new BiometricAttendanceCheckpoint { DeviceKey = device.DeviceKey };
                // Arrays are replaced rather than resized, and the new checkpoint lands in the
                // cached state.
                state.Checkpoints = state.Checkpoints.Append(checkpoint).ToArray();
            }
            if (newest.PunchUtc < checkpoint.LastPunchUtc) return checkpoint;
            checkpoint.DeviceBackendId = device.Id;
            checkpoint.DeviceIp = device.Ip;
            checkpoint.DeviceSerialNumber = newest.DeviceSerialNumber;
            checkpoint.LastPunchUtc = newest.PunchUtc;
            checkpoint.LastAttendanceHash = newest.Hash;
            checkpoint.LastAttendanceLogId = newest.AttendanceLogId;
            checkpoint.LastTransactionId = newest.TransactionId;
            checkpoint.LastBiometricId = newest.BiometricId;
            checkpoint.UpdatedAtUtc = DateTime.UtcNow;
            return checkpoint;
        }

        /// <summary>
        /// Builds the identity of a punch from the trimmed device key and id (null as empty), the
        /// UTC time to whole seconds and the status, joined with '|'. The result is SHA-256 hashed
        /// and cut to the first 32 uppercase hex characters. Times 08:00:00.400 and 08:00:00.900
        /// give the same hash because milliseconds are dropped.
        /// </summary>
        private static string HashOf(string deviceKey, string biometricId, DateTime punchUtc, int status)
        {
            string key = string.Join("|", (deviceKey ?? "").Trim(), (biometricId ?? "").Trim(),
                punchUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture), status);
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).Substring(0, 32);
        }

        /// <summary>
        /// Reads any format DateTimeOffset accepts under the invariant culture. A timestamp without
        /// an offset is taken as this machine's local time, so on a UTC+2 machine 08:00 becomes
        /// 06:00 UTC.
        /// </summary>
        internal static bool TryGetPunchUtc(string timestamp, out DateTime punchUtc)
        {
            punchUtc = default;
            if (!DateTimeOffset.TryParse(timestamp, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed))
                return false;
            punchUtc = parsed.UtcDateTime;
            return true;
        }

        /// <summary>
        /// Returns the cached state, reading the file only the first time. A missing file, a file
        /// holding JSON null or an unreadable file all give an empty state. An unreadable file is
        /// logged and renamed first, so the next save writes a fresh file while the bad copy is
        /// kept.
        /// </summary>
        private static BiometricAttendanceState LoadUnsafe()
        {
            if (_cache != null) return _cache;
            try
            {
                _cache = File.Exists(StorePath)
                    ? JsonConvert.DeserializeObject<BiometricAttendanceState>(File.ReadAllText(StorePath))
                    : null;
            }
            catch (Exception ex)
            {
                Logger.Log("[AttendanceStore] Load failed: " + ex.Message);
                CorruptFile.SetAside(StorePath);
            }
            return _cache ??= new BiometricAttendanceState();
        }

        /// <summary>
        /// Serializes _cache as a whole; every caller loads it first under Lock. Errors are only
        /// logged, so callers cannot tell that a save failed.
        /// </summary>
        private static void SaveUnsafe()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
                AtomicFileWrite.WriteAllText(StorePath, JsonConvert.SerializeObject(_cache));
            }
            catch (Exception ex)
            {
                Logger.Log("[AttendanceStore] Save failed: " + ex.Message);
            }
        }
    }
}
