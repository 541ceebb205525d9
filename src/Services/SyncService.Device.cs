/*
 * Reads one device and turns its new records into punches to upload, then provides the steps used
 * around the upload. SyncDeviceAsync picks a reader from the device's way: the CpPlus client, the
 * ETimeOffice client for TIMEMACHINE, the Biomax ODBC provider for BIOMAX, or ZkClient otherwise.
 * Each reader returns LogRecords that are given names, merged into BiometricAttendanceStore within
 * the retry window and converted to BulkPunch items. The later helpers stamp the connector
 * version, send enrolled users, queue or attach upload outcomes, warn about unconfirmed punches
 * and report the last sync. NoteDetailedLogs records per-device expiry times, and
 * IsDetailedLogging checks them before the readers write extra diagnostic lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using JalsaVia.Models;
using JalsaVia.Security;

namespace JalsaVia.Services
{
    public partial class SyncService
    {
        /// <summary>
        /// This 12-second limit is passed to the CpPlus and ZkClient connects and to the
        /// ETimeOffice client.
        /// </summary>
        private static readonly TimeSpan DeviceTimeout = TimeSpan.FromSeconds(12);
        /// <summary>
        /// Maps a DeviceKey, compared case-insensitively, to the UTC time its detailed logging
        /// ends. Every access locks on this dictionary.
        /// </summary>
        private readonly Dictionary<string, DateTime> _detailedLogsUntilUtc = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds "deviceId|version" pairs already stamped while this service lives, so each version
        /// is sent once per device. A failed stamp is removed again.
        /// </summary>
        private readonly HashSet<string> _stampedVersions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a DeviceKey to the signature of the last user set sent, so an unchanged set is not
        /// sent again.
        /// </summary>
        private readonly Dictionary<string, string> _mappedUserSets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reads one device's punches by its way, keeps them in the attendance store and
        /// returns the new ones as punches to upload. Never throws: a failure comes back
        /// as HasError with its stage, a friendly message and the technical text.
        /// </summary>
        private async Task<DeviceSyncResult> SyncDeviceAsync(Device device, AuthSession session, bool manual)
        {
            var result = new DeviceSyncResult { Device = device };
            var stats = result.PunchStats;
            stats.DeviceName = device.DisplayName;
            stats.DeviceIp = device.Ip;
            // The stage moves forward before each phase, so a caught exception reports where it
            // happened. The default branch never changes it, so a ReadZkAsync failure reports
            // Connect.
            var stage = SyncFailureStage.Connect;
            var watch = Stopwatch.StartNew();
            Logger.Log($"[Sync] {device.DisplayName} ({device.NormalizedWay} {device.Ip}): {(manual ? "manual" : "scheduled")} sync.");
            SetProgress(device, "Connecting", 10);
            try
            {
                // For a pending resync, the bypass is armed with the requested time read as UTC.
                // An unparsable PendingResyncAt uses the current time.
                bool resync = device.HasPendingResync;
                if (resync)
                    ResyncUploadBypass.Arm(device.Id, DateTime.TryParse(device.PendingResyncAt, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var requestedAt) ? requestedAt : DateTime.UtcNow);

                LogRecord[] records;
                string way = device.NormalizedWay, cursor = null;
                // The CpPlus read is synchronous, so it runs on a pool thread to keep this method
                // from blocking.
                if (device.IsCpPlusWay)
                {
                    stage = SyncFailureStage.ReadLogs;
                    records = await Task.Run(() => ReadCpPlus(device, resync, stats));
                }
                else if (way == "TIMEMACHINE")
                {
                    stage = SyncFailureStage.ReadLogs;
                    (records, cursor) = await ReadETimeOfficeAsync(device);
                }
                else if (way == "BIOMAX")
                {
                    stage = SyncFailureStage.ReadLogs;
                    records = await ReadBiomaxAsync(device, resync);
                }
                else
                {
                    // ESSL (the default way) and MATRIX speak the ZK protocol.
                    var zk = await ReadZkAsync(device, session, stats);
                    // Null means the device is judged to belong to another location. The result
                    // goes back with no punches and no error, and it skips the duration and final
                    // progress set after the catch.
                    if (zk == null)
                    {
                        result.OtherLocation = true;
                        return result;
                    }
                    records = zk;
                }
                // This counts the raw records read from the device, before any legacy backfill
                // records are added.
                stats.DirectFetchedLogs = records.Length;

                stage = SyncFailureStage.Process;
                SetProgress(device, "Saving", 60);
                // Blank names are filled from the saved user list first and garbled names cleared
                // after, so a garbled stored name is dropped as well.
                var names = EnrolledUserStore.Load(device.DeviceKey);
                foreach (var record in records)
                {
                    if (string.IsNullOrWhiteSpace(record.Name) && names.TryGetValue(record.UserId, out var name))
                        record.Name = name;
                    if (record.Name != null && BiometricAttendanceStore.IsGarbledName(record.Name))
                        record.Name = null;
                }

                // Until MarkLocalCacheBackfillComplete runs for this device, every read adds the
                // legacy store's records to the merge.
                if (!BiometricAttendanceStore.IsLegacyBackfillDone(device))
                {
                    var legacy = LegacyAttendanceStore.LoadForDevice(device);
                    stats.CachedAvailableLogs = legacy.Length;
                    records = records.Concat(legacy).ToArray();
                    result.LocalCacheBackfill = true;
                }

                // The merge gets the window from the start of last month to five minutes past now,
                // and whether the resync bypass is active for this device.
                var merge = BiometricAttendanceStore.Merge(device, records, way, RetryWindowStartUtc(),
                    DateTime.UtcNow + FutureSkew, ResyncUploadBypass.IsActive(device.Id));
                stats.TotalFetchedRecords = merge.FetchedLogs;
                stats.NewLogsInserted = merge.NewLogsInserted;
                stats.ExistingDuplicateLogs = merge.ExistingDuplicateLogs;
                stats.AlreadyProcessedLogsIgnored = merge.AlreadyProcessedLogsIgnored;
                stats.HistoricalDuplicateLogsRemoved = merge.HistoricalDuplicateLogsRemoved;
                stats.DuplicateTimeToleranceSkipped = merge.DuplicateToleranceSkipped;
                stats.ProcessedEmployeesCount = merge.ProcessedEmployeesCount;
                stats.FetchSource = merge.Source;
                stats.LastSyncRange = $"{merge.RangeStartUtc:o} - {merge.RangeEndUtc:o}";
                stats.CheckpointSummary = merge.CheckpointSummary;
                result.PendingUnconfirmed = merge.ExistingPendingLogsQueued;
                // The cursor is saved only after the merge has stored the records. A failure
                // earlier keeps the old cursor, so the same punches are fetched again next time.
                if (!string.IsNullOrWhiteSpace(cursor))
                    ETimeOfficeMaxRecordStore.Save(device.DeviceKey, cursor);

                // Without a positive numeric Crew id, every record marked for upload is counted as
                // skipped and logged as a failure, and no punches are built.
                bool hasBackendId = TryResolveBackendDeviceId(device, out _);
                foreach (var record in merge.RecordsForUpload)
                {
                    if (!hasBackendId)
                    {
                        stats.SkippedNoBackendId++;
                        stats.AddFailure(device, record, "The device has no Crew device id", false);
                        continue;
                    }
                    // A record without a BiometricId uses its numeric UserId, and a record without
                    // a serial number uses the device's configured SerialNo.
                    result.Punches.Add(new BulkPunch
                    {
                        DeviceId = device.Id.Trim(),
                        BiometricId = record.BiometricId ?? record.UserId.ToString(CultureInfo.InvariantCulture),
                        Name = record.Name,
                        PunchTs = record.Timestamp,
                        Status = record.Status,
                        DeviceSerialNumber = record.DeviceSerialNumber ?? device.SerialNo,
                        AttendanceLogId = record.AttendanceLogId,
                        VerifyMode = record.VerifyMode
                    });
                }
                stats.TotalEligibleRecords = result.Punches.Count;
                Logger.Log($"[Sync] {device.DisplayName}: read {records.Length}, new {merge.NewLogsInserted}, " +
                           $"already uploaded {merge.AlreadyProcessedLogsIgnored}, to upload {result.Punches.Count}.");
            }
            catch (Exception ex)
            {
                // The exception becomes the result's error fields. Punches already added before
                // the failure stay in result.Punches.
                var failure = ResolveSyncFailure(device, stage, ex);
                result.HasError = true;
                result.ErrorStage = failure.Stage;
                result.ErrorMessage = failure.FriendlyMessage;
                result.TechnicalError = failure.TechnicalError;
                stats.IsError = true;
                stats.Message = failure.FriendlyMessage;
            }
            stats.DeviceSyncDurationMs = watch.ElapsedMilliseconds;
            SetProgress(device, result.HasError ? "Failed" : "Read", 100);
            return result;
        }

        /// <summary>
        /// A resync ignores the checkpoint and reads every record. Otherwise reading stops at the
        /// last stored punch, converted to local time because device records carry local wall-clock
        /// times.
        /// </summary>
        private LogRecord[] ReadCpPlus(Device device, bool resync, AttendanceUploadDiagnostics stats)
        {
            var checkpoint = resync ? null : BiometricAttendanceStore.GetCheckpoint(device);
            DateTime? stopBeforeLocal = checkpoint?.LastPunchUtc?.ToLocalTime();
            // The connection is disposed when the method returns or throws.
            using var client = CpPlusClient.Connect(device.Ip, device.EffectivePort, DeviceTimeout);
            SetProgress(device, "Reading", 30);
            List<FkRecord> fkRecords;
            try
            {
                fkRecords = client.ReadRecordsSince(stopBeforeLocal);
            }
            finally
            {
                // Runs in finally, so the hex dumps are logged even when the read throws. The
                // tails start 48 bytes from the end: a 1038-byte reply is dumped from offset 990.
                if (IsDetailedLogging(device))
                    LogDetail(device, $"count reply [{FkProtocol.ToHex(client.LastCountResponse, 0, 10)}], layout {client.Layout}, " +
                                      $"newest block tail [{FkProtocol.ToHex(client.NewestBlockReply, Math.Max(0, (client.NewestBlockReply?.Length ?? 0) - 48), 48)}], " +
                                      $"last records [{FkProtocol.ToHex(client.LastRecordBytes, Math.Max(0, (client.LastRecordBytes?.Length ?? 0) - 48), 48)}]");
            }

            // ParseRecordCount gives 0 for a refused reply. When Sanitize returns null, the raw
            // count falls back to the number of records actually decoded.
            int? count = AttendanceRecordCountPolicy.Sanitize(FkProtocol.ParseRecordCount(client.LastCountResponse), 0);
            if (count == null)
                Logger.Log($"[Sync] {device.DisplayName}: the device reported an implausible record count.");
            stats.TotalRawFetchedLogs = count ?? fkRecords.Count;

            // The device's local time is tagged Local and written with this PC's UTC offset. On a
            // +05:30 machine, 09:05:00 becomes "…T09:05:00+05:30".
            return fkRecords.Select(r => new LogRecord
            {
                DeviceId = device.Id,
                UserId = r.UserId,
                BiometricId = r.UserId.ToString(CultureInfo.InvariantCulture),
                Timestamp = new DateTimeOffset(DateTime.SpecifyKind(r.Timestamp, DateTimeKind.Local)).ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture),
                Status = r.State,
                VerifyMode = r.VerifyMode.ToString(CultureInfo.InvariantCulture),
                DeviceSerialNumber = device.SerialNo
            }).ToArray();
        }

        /// <summary>
        /// Reads the device's users and punches over the ZK protocol; null when the device
        /// is judged to be another location's (never reachable from this PC).
        /// </summary>
        private async Task<LogRecord[]> ReadZkAsync(Device device, AuthSession session, AttendanceUploadDiagnostics stats)
        {
            // MATRIX devices may expose only their web port; either port open is the preflight.
            if (device.NormalizedWay == "MATRIX"
                && !await NetworkDiscoveryService.CanReachDevicePortAsync(device.Ip, 80, System.Threading.CancellationToken.None)
                && !await NetworkDiscoveryService.CanReachDevicePortAsync(device.Ip, device.EffectivePort, System.Threading.CancellationToken.None))
                throw new IOException(DeviceErrorMessages.BuildDeviceUnavailableMessage(device));

            // The connect runs on a pool thread, and connection refusals are counted toward the
            // other-location decision.
            ZkClient client;
            try
            {
                client = await Task.Run(() => ZkClient.Connect(device.Ip, device.EffectivePort, device.EffectivePin, DeviceTimeout));
            }
            catch (IOException ex) when (ex.Message.StartsWith("Unable to connect"))
            {
                // Only an IOException whose message starts with "Unable to connect" counts as a
                // miss. When Observe returns true the device is treated as another location's;
                // otherwise the error is rethrown.
                if (DeviceLocationStore.Observe(device, reached: false, unreachable: true))
                    return null;
                throw;
            }

            Dictionary<long, string> users;
            List<ZkAttendance> punches;
            using (client)
            {
                // Any successful connect is recorded as reaching the device before the serial
                // check runs.
                DeviceLocationStore.Observe(device, reached: true, unreachable: false);
                string serial = client.ReadSerialNumber();
                // The check runs only when both serials are known; they are trimmed and compared
                // case-insensitively, so "ABC1 " matches "abc1". On a mismatch the reached flag is
                // forgotten before throwing.
                if (!string.IsNullOrWhiteSpace(device.SerialNo) && !string.IsNullOrWhiteSpace(serial)
                    && !string.Equals(serial.Trim(), device.SerialNo.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    DeviceLocationStore.ForgetReached(device);
                    throw new IOException($"Serial number mismatch: expected {device.SerialNo.Trim()}, the device answering is {serial.Trim()}.");
                }
                SetProgress(device, "Reading users", 30);
                users = client.ReadUsers();
                // Users are saved before the logs are read, so SyncDeviceAsync can fill in names
                // from the store even for records read without a name.
                EnrolledUserStore.Save(device.DeviceKey, users);
                SetProgress(device, "Reading logs", 45);
                punches = client.ReadAttendance();
            }
            stats.TotalRawFetchedLogs = punches.Count;
            // This runs after the connection is disposed, so a slow employee lookup does not hold
            // the device open.
            await UpdateFetchUsersSnapshotAsync(device, session, users, punches);

            return punches.Select(p => new LogRecord
            {
                DeviceId = device.Id,
                UserId = p.UserId,
                BiometricId = p.UserId.ToString(CultureInfo.InvariantCulture),
                Name = users.TryGetValue(p.UserId, out var name) ? name : null,
                Timestamp = new DateTimeOffset(DateTime.SpecifyKind(p.Timestamp, DateTimeKind.Local)).ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture),
                Status = p.State,
                VerifyMode = p.VerifyMode.ToString(CultureInfo.InvariantCulture),
                DeviceSerialNumber = device.SerialNo
            }).ToArray();
        }

        /// <summary>
        /// The fetch-users view of the device: its users split by Crew's employee mapping into
        /// Tracked (an active employee), Exited (a former one) and Untracked (none), with each one's last punch.
        /// </summary>
        private async Task UpdateFetchUsersSnapshotAsync(Device device, AuthSession session, Dictionary<long, string> users, List<ZkAttendance> punches)
        {
            List<CrewEmployee> employees;
            try
            {
                employees = await _api.GetEmployeesAsync(session.CompanyId);
            }
            catch (Exception ex)
            {
                // A failed employee lookup leaves the previous snapshot in place rather than
                // marking every user as untracked.
                Logger.Log($"[Sync] {device.DisplayName}: employee mapping not read, fetch-users left as it was: {ex.Message}");
                return;
            }
            // Employees are keyed by trimmed biometric id. When ids repeat, the first employee in
            // the list wins.
            var byBiometricId = employees.Where(e => !string.IsNullOrWhiteSpace(e.BiometricId))
                .GroupBy(e => e.BiometricId.Trim()).ToDictionary(g => g.Key, g => g.First());
            // Holds each user's latest punch time. A user with no punches gets a null
            // LastPunchTime, and punches from users missing from the device's user list are
            // ignored.
            var lastPunch = punches.GroupBy(p => p.UserId).ToDictionary(g => g.Key, g => g.Max(p => p.Timestamp));
            var rows = users.Select(u => (Employee: byBiometricId.TryGetValue(u.Key.ToString(CultureInfo.InvariantCulture), out var e) ? e : null,
                Row: new FetchUsersRowSnapshot
                {
                    BiometricDeviceId = u.Key.ToString(CultureInfo.InvariantCulture),
                    Name = u.Value,
                    LastPunchTime = lastPunch.TryGetValue(u.Key, out var at) ? at.ToString("dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture) : null
                })).ToList();
            // An employee flagged Exited goes to Exited, a mapped employee not flagged Exited goes
            // to Tracked, and a user with no mapping goes to Untracked, so each user is in exactly
            // one list.
            FetchUsersStatusStore.Update(FetchUsersStatusStore.KeyFor(device), new FetchUsersDeviceSnapshot
            {
                UpdatedAtLocal = DateTime.Now,
                Tracked = rows.Where(r => r.Employee != null && !r.Employee.Exited).Select(r => r.Row).ToArray(),
                Exited = rows.Where(r => r.Employee?.Exited == true).Select(r => r.Row).ToArray(),
                Untracked = rows.Where(r => r.Employee == null).Select(r => r.Row).ToArray()
            });
        }

        /// <summary>
        /// Two separate throttles with their own intervals: one limits the stale warning, the other
        /// limits how often the identity details are attached to it.
        /// </summary>
        private readonly WarningThrottle _biomaxWarnThrottle = new WarningThrottle(BiomaxStaleness.WarningInterval);
        private readonly WarningThrottle _biomaxInfoThrottle = new WarningThrottle(BiomaxStaleness.RemoteInfoInterval);

        /// <summary>
        /// The Att rows the device wrote since its checkpoint; warns (throttled) when its
        /// serial's newest row is stale, naming the serials that do have newer rows.
        /// </summary>
        private async Task<LogRecord[]> ReadBiomaxAsync(Device device, bool resync)
        {
            // The trimmed serial selects which Att rows to read and is also the throttle key's
            // serial.
            string serial = device.SerialNo?.Trim();
            var provider = new BiomaxOdbcPushProvider(_config.OdbcDriver, device);
            var checkpoint = resync ? null : BiometricAttendanceStore.GetCheckpoint(device);
            var rows = await provider.ReadAttFromAsync(serial, checkpoint?.LastPunchUtc?.ToLocalTime());

            // The newest time is the latest parsable row time, with unparsable rows counted as
            // DateTime.MinValue. With no rows it is the checkpoint's last punch, and null if there
            // is none.
            DateTime? newest = rows.Count > 0
                ? rows.Max(r => BiometricAttendanceStore.TryGetPunchUtc(r.Timestamp, out var utc) ? utc : DateTime.MinValue).ToLocalTime()
                : checkpoint?.LastPunchUtc?.ToLocalTime();
            string key = BiomaxStaleness.DeviceThrottleKey(device.DeviceKey, serial);
            DateTime nowUtc = DateTime.UtcNow;
            // CanFire is checked first so a throttled device skips the two extra queries.
            // TryAcquire is checked again after the awaited queries, so at most one warning is
            // sent per interval.
            if (BiomaxStaleness.IsStale(newest, DateTime.Now, BiomaxStaleness.StaleThreshold) && _biomaxWarnThrottle.CanFire(key, nowUtc))
            {
                var probe = await provider.QueryHealthCheckAsync(serial);
                var topSerials = await provider.QueryNewestPerSerialAsync();
                if (_biomaxWarnThrottle.TryAcquire(key, nowUtc))
                {
                    // The probe's own newest time is preferred over the rows' time. Identity
                    // details are added only when the info throttle allows it.
                    string warning = BiomaxStaleness.BuildWarning(serial, probe.SerialNewestLogDateTime ?? newest, DateTime.Now, topSerials,
                        _biomaxInfoThrottle.TryAcquire(key, nowUtc) ? probe.DescribeIdentity() : null);
                    Logger.Log(warning);
                    RemoteLogShipper.Enqueue("WARN", warning, TryResolveBackendDeviceId(device, out var id) ? id : null);
                }
            }
            if (IsDetailedLogging(device))
                LogDetail(device, $"Att rows read for serial {serial}: {rows.Count}, newest {newest:o}");
            // The rows come back without the configured device id, so it is set here before they
            // are merged.
            foreach (var row in rows) row.DeviceId = device.Id;
            return rows.ToArray();
        }

        /// <summary>
        /// Tried in order with exact matching. A PunchDate matching none of these is passed on as
        /// its raw text.
        /// </summary>
        private static readonly string[] ETimeOfficeDateFormats = { "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss" };

        /// <summary>The punches after the device's e-timeoffice cursor, and the cursor to keep once they are stored.</summary>
        private async Task<(LogRecord[] records, string cursor)> ReadETimeOfficeAsync(Device device)
        {
            // Without a saved cursor, the first read starts from last month: its month and year in
            // MMyyyy form followed by "$0".
            string cursor = ETimeOfficeMaxRecordStore.Load(device.DeviceKey);
            if (string.IsNullOrWhiteSpace(cursor))
                cursor = RetryWindowStartUtc().ToLocalTime().ToString("MMyyyy", CultureInfo.InvariantCulture) + "$0";
            using var client = new ETimeOfficeClient(device.CorporateId, device.Username, device.Password, DeviceTimeout, _config.ETimeOfficeBaseUrl);
            var response = await client.DownloadLastPunchDataAsync("ALL", cursor, System.Threading.CancellationToken.None);
            if (IsDetailedLogging(device))
                LogDetail(device, $"e-timeoffice cursor {cursor} -> {response.MaxRecord}, {response.PunchData.Count} punch(es)");

            // Null entries are dropped. A non-numeric Empcode gives UserId 0 but keeps its trimmed
            // text as BiometricId, and an MFlag starting with "O" in any case gives status 1,
            // anything else 0.
            var records = response.PunchData.Where(p => p != null).Select(p => new LogRecord
            {
                DeviceId = device.Id,
                UserId = long.TryParse(p.Empcode, out var userId) ? userId : 0,
                BiometricId = p.Empcode?.Trim(),
                Name = p.Name?.Trim(),
                Timestamp = DateTime.TryParseExact(p.PunchDate?.Trim(), ETimeOfficeDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var at)
                    ? new DateTimeOffset(at).ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture)
                    : p.PunchDate,
                Status = (p.MFlag ?? "").Trim().StartsWith("O", StringComparison.OrdinalIgnoreCase) ? 1 : 0,
                AttendanceLogId = p.Id.ToString(CultureInfo.InvariantCulture)
            }).ToArray();
            // A blank MaxRecord keeps the current cursor, so the next read starts from the same
            // point.
            return (records, string.IsNullOrWhiteSpace(response.MaxRecord) ? cursor : response.MaxRecord);
        }

        /// <summary>Remembers the devices Crew asked detailed logs for, until when.</summary>
        private void NoteDetailedLogs(Device[] devices)
        {
            // The same lock is taken by IsDetailedLogging, so a lookup never sees a half-updated
            // dictionary.
            lock (_detailedLogsUntilUtc)
            {
                foreach (var device in devices ?? new Device[0])
                {
                    if (device?.DeviceKey == null) continue;
                    // An unparsable or already past DetailedLogsExpiresAt turns logging off and
                    // removes the key.
                    bool on = DateTime.TryParse(device.DetailedLogsExpiresAt, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var untilUtc) && untilUtc > DateTime.UtcNow;
                    bool wasOn = _detailedLogsUntilUtc.ContainsKey(device.DeviceKey);
                    if (on) _detailedLogsUntilUtc[device.DeviceKey] = untilUtc;
                    else _detailedLogsUntilUtc.Remove(device.DeviceKey);
                    // Logs only on a change, so a device that stays on or off does not log every
                    // cycle.
                    if (on != wasOn)
                        Logger.Log($"[Sync] {device.DisplayName}: detailed logs {(on ? $"on until {untilUtc:o}" : "off")}.");
                }
            }
        }

        private bool IsDetailedLogging(Device device)
        {
            // The expiry is checked again here, so logging stops at its deadline even before the
            // next NoteDetailedLogs call removes the key.
            lock (_detailedLogsUntilUtc)
                return device?.DeviceKey != null && _detailedLogsUntilUtc.TryGetValue(device.DeviceKey, out var until) && until > DateTime.UtcNow;
        }

        private static void LogDetail(Device device, string text)
        {
            // Each line goes to the local log and is queued for remote shipping, tagged with the
            // device's Crew id, or null when it has none.
            string line = $"[Sync][Detail] {device.DisplayName}: {text}";
            Logger.Log(line);
            RemoteLogShipper.Enqueue("INFO", line, TryResolveBackendDeviceId(device, out var id) ? id : null);
        }

        /// <summary>
        /// The checks are ordered: auth failures first, then ApiException text as sent. Network
        /// errors get the queued wording only at ApiPush, and FormatException, such as a failed
        /// block checksum, gets the unsupported-format wording.
        /// </summary>
        private SyncFailure ResolveSyncFailure(Device device, SyncFailureStage stage, Exception ex)
        {
            string friendly;
            if (AuthFailurePolicy.IsAuthFailure((ex as ApiException)?.StatusCode, ex.Message) || (_api.IsAuthSuspended && stage == SyncFailureStage.ApiPush))
                friendly = AuthFailurePolicy.QueuedWhileSuspendedReason;
            else if (ex is ApiException)
                friendly = ex.Message;
            else if (stage == SyncFailureStage.ApiPush && (ex is HttpRequestException || ex is TaskCanceledException || ex is TimeoutException))
                friendly = "Crew could not be reached - queued for upload once connectivity is back.";
            else if (ex is FormatException)
                friendly = $"Attendance records of {device?.DisplayName} could not be read - this machine's record format isn't supported yet.";
            else if (!string.IsNullOrWhiteSpace(device?.Ip) && (ex is IOException || ex is SocketException || ex is TimeoutException))
                friendly = DeviceErrorMessages.NormalizeDeviceErrorMessage(device, ex);
            else
                friendly = ex.Message;
            // The full exception, stack included, goes to the log and to TechnicalError, while the
            // user sees only the friendly text.
            Logger.Log($"[Sync] {device?.DisplayName ?? "upload"} failed at {stage}: {ex}");
            return new SyncFailure { Stage = stage, FriendlyMessage = friendly, TechnicalError = ex.ToString() };
        }

        private async Task StampConnectorVersionAsync(AuthSession session, Device device, DeviceSyncResult result)
        {
            // Stamps only results without error whose device has a Crew id.
            if (result == null || result.HasError || !TryResolveBackendDeviceId(device, out _)) return;
            // The version uses three parts, major.minor.build.
            string version = Updater.CurrentVersion.ToString(3);
            // Add returns false for a pair already stamped, so each version is sent once per
            // device while this service lives.
            if (!_stampedVersions.Add(device.Id.Trim() + "|" + version)) return;
            try
            {
                await _api.StampConnectorVersionAsync(session.CompanyId, device.Id.Trim(), version);
            }
            catch (Exception ex)
            {
                // Removing the pair lets the next cycle try the stamp again.
                _stampedVersions.Remove(device.Id.Trim() + "|" + version);
                Logger.Log($"[Sync] Connector version not stamped on {device.DisplayName}: {ex.Message}");
            }
        }

        /// <summary>Sends Crew the users enrolled on each device read, when they changed.</summary>
        private async Task EnsureDeviceUsersMappedAsync(AuthSession session, DeviceSyncResult[] results)
        {
            foreach (var r in results ?? new DeviceSyncResult[0])
            {
                // Skips results with an error, results from another location and devices without a
                // Crew id; a device with no saved users is skipped next.
                if (r?.Device == null || r.HasError || r.OtherLocation || !TryResolveBackendDeviceId(r.Device, out _)) continue;
                var users = EnrolledUserStore.Load(r.Device.DeviceKey);
                if (users.Count == 0) continue;
                // Users are sorted by id, so the dictionary's order does not matter: {7:"A",
                // 3:"B"} gives "3=B;7=A".
                string signature = string.Join(";", users.OrderBy(u => u.Key).Select(u => u.Key + "=" + u.Value));
                if (_mappedUserSets.TryGetValue(r.Device.DeviceKey, out var sent) && sent == signature) continue;
                // If this throws, the signature is not stored, so the set is sent again next
                // cycle, and the exception goes to the caller.
                await _api.UploadDeviceUsersAsync(session.CompanyId, r.Device.Id.Trim(), users);
                _mappedUserSets[r.Device.DeviceKey] = signature;
                Logger.Log($"[Sync] {r.Device.DisplayName}: {users.Count} enrolled user(s) sent to Crew.");
            }
        }

        private void QueueFailedCycleUploads(AuthSession session, DeviceSyncResult[] results, string reason)
        {
            // A suspended sign-in replaces the caller's reason, so the queue item keeps the
            // suspension wording.
            if (_api.IsAuthSuspended)
                reason = AuthFailurePolicy.QueuedWhileSuspendedReason;
            int queued = 0;
            foreach (var r in results ?? new DeviceSyncResult[0])
            {
                if (r == null || r.HasError || r.Punches == null || r.Punches.Count == 0) continue;
                // Each result with punches becomes one queue item under the session's company,
                // tenant and user, stamped with the reason as its last error.
                AttendanceUploadQueueStore.Enqueue(new QueuedAttendanceUpload
                {
                    CompanyId = session.CompanyId,
                    TenantId = session.TenantId,
                    UserId = session.UserId,
                    DeviceName = r.Device?.DisplayName,
                    DeviceIp = r.Device?.Ip,
                    Punches = r.Punches.ToArray(),
                    LastError = reason
                });
                // A queued result no longer qualifies for ShouldUpdateLastSync, so its last sync
                // is not reported.
                r.UploadQueued = true;
                queued += r.Punches.Count;
            }
            if (queued > 0)
                Logger.Log($"[UploadQueue] Queued {queued} punch(es): {reason}");
        }

        /// <summary>
        /// Marks every result that has punches as failed for the whole batch, counting all of its
        /// punches as failed.
        /// </summary>
        private static void AttachCycleUploadFailure(DeviceSyncResult[] results, string message)
        {
            foreach (var r in results ?? new DeviceSyncResult[0])
            {
                if (r == null || r.HasError || r.Punches == null || r.Punches.Count == 0) continue;
                var d = r.PunchStats;
                d.UploadStatus = "Failed";
                d.Message = message;
                d.FailedRecords = r.Punches.Count;
                d.IsError = true;
                d.SyncCompletedAt = DateTime.Now;
            }
        }

        private static void AttachCycleUploadResult(DeviceSyncResult[] results, BulkUploadResult upload, long uploadDurationMs)
        {
            // A null upload changes nothing, and each result with punches receives the same
            // batch-wide totals.
            if (upload == null) return;
            foreach (var r in results ?? new DeviceSyncResult[0])
            {
                if (r == null || r.HasError || r.Punches == null || r.Punches.Count == 0) continue;
                var d = r.PunchStats;
                d.UploadedRecords = upload.UploadedRecords;
                d.AlreadyUploadedRecords = upload.AlreadyUploadedRecords;
                d.FailedRecords = upload.FailedRecords;
                d.ApiResponseMessage = upload.ApiMessage;
                d.UploadDurationMs = uploadDurationMs;
                // For example, 3 failed and nothing uploaded gives Failed; 1 failed and 2 uploaded
                // gives Partial; 5 already uploaded and nothing else gives Already uploaded. All
                // zeros gives Success.
                d.UploadStatus = upload.FailedRecords > 0 && upload.UploadedRecords == 0 && upload.AlreadyUploadedRecords == 0 ? "Failed"
                    : upload.FailedRecords > 0 ? "Partial"
                    : upload.AlreadyUploadedRecords > 0 && upload.UploadedRecords == 0 ? "Already uploaded"
                    : "Success";
                d.IsError = d.UploadStatus == "Failed";
                d.IsWarning = d.UploadStatus == "Partial";
                d.SyncCompletedAt = DateTime.Now;
                LogUploadDiagnostics("upload " + r.Device?.DisplayName, d);
            }
        }

        /// <summary>Warns about punches read before that Crew never confirmed and no queue holds.</summary>
        private static void WarnIfLocallySkippedWithNoServerConfirmation(DeviceSyncResult[] results)
        {
            // Any queued punch at all suppresses the warning for every result.
            if (AttendanceUploadQueueStore.CountQueuedPunches() > 0) return;
            foreach (var r in results ?? new DeviceSyncResult[0])
            {
                // Skips results with an error or with no punches pending confirmation.
                if (r == null || r.HasError || r.PendingUnconfirmed == 0) continue;
                string line = $"[Sync] {r.Device?.DisplayName}: {r.PendingUnconfirmed} punch(es) were read earlier but Crew never confirmed them.";
                Logger.Log(line);
                RemoteLogShipper.Enqueue("WARN", line, TryResolveBackendDeviceId(r.Device, out var id) ? id : null);
                r.PunchStats.IsWarning = true;
            }
        }

        /// <summary>
        /// Once marked, SyncDeviceAsync stops adding the legacy store's records to this device's
        /// reads.
        /// </summary>
        private static void MarkLocalCacheBackfillComplete(Device device) => BiometricAttendanceStore.MarkLegacyBackfillDone(device);

        // Only qualifying results update LastSyncAt and acknowledge a pending resync.
        private static bool ShouldUpdateLastSync(DeviceSyncResult r) =>
            r?.Device != null && !r.HasError && !r.OtherLocation && !r.UploadQueued;

        private async Task UpdateLastSyncAsync(AuthSession session, Device device, DateTime utc)
        {
            // The local LastSyncAt is set even when the device has no Crew id and nothing is
            // reported.
            device.LastSyncAt = utc.ToString("o");
            if (!TryResolveBackendDeviceId(device, out _)) return;
            try
            {
                // A failed report is only logged, so the cycle goes on.
                await _api.UpdateDeviceLastSyncAsync(session.CompanyId, device.Id.Trim(), utc);
            }
            catch (Exception ex)
            {
                Logger.Log($"[Sync] Last sync of {device.DisplayName} not reported: {ex.Message}");
            }
        }

        private static string BuildCycleSummaryMessage(DeviceSyncResult[] results)
        {
            var all = (results ?? new DeviceSyncResult[0]).Where(r => r != null).ToArray();
            var failed = all.Where(r => r.HasError).ToArray();
            // Null means no device failed. Otherwise, with 2 of 5 failing, the text is "2 of 5
            // device(s) failed: " followed by the first failure's message.
            if (failed.Length == 0) return null;
            return $"{failed.Length} of {all.Length} device(s) failed: {failed[0].ErrorMessage}";
        }
    }
}
