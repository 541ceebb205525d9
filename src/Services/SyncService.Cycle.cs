/*
 * Runs the background sync for the active company. Start launches a loop that runs a cycle, waits
 * the interval and repeats until cancelled; the Sync buttons call the same RunCycleAsync directly.
 * One-permit _cycleLock lets only one cycle run at a time, and TryApplyPendingUpdateIfIdleAsync
 * holds the same lock while it installs an update. A cycle refreshes the subscription, retries the
 * upload queue, syncs the company or a single device, then publishes the shared Status object. The
 * static helpers set the retry window and the cutoff for future timestamps, purge queued uploads
 * that cannot succeed, mark confirmed punches and build the key that identifies a punch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalsaVia.Models;
using JalsaVia.Security;

namespace JalsaVia.Services
{
    /// <summary>
    /// The background sync: every interval, retry the upload queue, read each device of
    /// the active company, upload the new punches, and report to Crew.
    /// </summary>
    public partial class SyncService : IDisposable
    {
        private readonly AppConfig _config;
        private readonly ApiClient _api;
        private readonly Updater _updater;
        private TrayManager _tray;
        private readonly object _uploadRetryLock = new object();
        private bool _uploadRetryInFlight;
        /// <summary>
        /// A single permit is shared by scheduled cycles, manual syncs, per-device syncs and update
        /// installs, so none of them overlap.
        /// </summary>
        private readonly SemaphoreSlim _cycleLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The token source of the running loop. Stop swaps it out with Interlocked.Exchange, so
        /// only one caller ever cancels a given source.
        /// </summary>
        private CancellationTokenSource _loopCts;
        /// <summary>
        /// Holds 0 or 1. Interlocked.Exchange on this flag makes a second concurrent
        /// TryApplyPendingUpdateIfIdleAsync call return at once.
        /// </summary>
        private int _applyingUpdate;

        public SyncService(AppConfig config, ApiClient api, Updater updater)
        {
            _config = config;
            _api = api;
            _updater = updater;
        }

        /// <summary>Raised on a worker thread whenever <see cref="Status"/> changes.</summary>
        public event Action<SyncStatus> StatusChanged;

        /// <summary>
        /// One instance is changed in place for the service's whole life, and every StatusChanged
        /// handler receives this same object.
        /// </summary>
        public SyncStatus Status { get; } = new SyncStatus();

        public void SetTrayManager(TrayManager tray) => _tray = tray;

        /// <summary>Starts the loop for the session's company: a cycle now, then one every interval.</summary>
        public void Start(AuthSession session)
        {
            // Cancels any earlier loop first, so calling Start twice never leaves two loops
            // running.
            Stop();
            // The loop captures this local source rather than the field, so a later Start that
            // replaces _loopCts cannot change which token this loop checks.
            var cts = new CancellationTokenSource();
            _loopCts = cts;
            // Intervals below 30 seconds are raised to 30: a setting of 10 gives 30 s, and a
            // setting of 300 keeps 300 s.
            var interval = TimeSpan.FromSeconds(Math.Max(30, _config.SyncIntervalSeconds));
            Logger.Log($"[Sync] Started for company {session.CompanyId} ({session.CompanyName}), every {interval.TotalSeconds:0} s.");
            _ = Task.Run(async () =>
            {
                while (!cts.IsCancellationRequested)
                {
                    // The first cycle runs at once. A cycle that is cancelled mid-way returns
                    // normally, and the while condition then ends the loop.
                    await RunCycleAsync(session, cts.Token);
                    // A cancel during the wait throws OperationCanceledException, which is caught
                    // here to leave the loop without another cycle.
                    try { await Task.Delay(interval, cts.Token); }
                    catch (OperationCanceledException) { break; }
                }
            });
        }

        /// <summary>Stops the loop; a cycle in flight ends without publishing. Does not wait.</summary>
        public void Stop()
        {
            var cts = Interlocked.Exchange(ref _loopCts, null);
            if (cts == null) return;
            // Only the token is cancelled. A cycle already running continues until it checks the
            // token, and this method does not wait for it.
            cts.Cancel();
            Logger.Log("[Sync] Stopped.");
            // This is cleared here because a cancelled cycle's finally block skips resetting
            // Status.
            Status.Running = false;
            NotifyStatus();
        }

        /// <summary>One cycle now (the Sync button); waits for a cycle already running.</summary>
        public Task SyncNowAsync(AuthSession session) => RunCycleAsync(session, CancellationToken.None);

        /// <summary>Reads and uploads one device now (the row's Sync button).</summary>
        public Task SyncDeviceNowAsync(AuthSession session, Device device) =>
            RunCycleAsync(session, CancellationToken.None, device.DeviceKey);

        /// <summary>
        /// A null onlyDeviceKey means a full cycle. A key limits the device sync to that one device
        /// and skips the daily report and the update check.
        /// </summary>
        private async Task RunCycleAsync(AuthSession session, CancellationToken ct, string onlyDeviceKey = null)
        {
            // A cancel while waiting for the lock returns before the try block, so the finally
            // block never releases a permit that was not taken.
            try { await _cycleLock.WaitAsync(ct); }
            catch (OperationCanceledException) { return; }

            try
            {
                Status.Running = true;
                Status.LastMessage = "Syncing…";
                NotifyStatus();

                await _api.RefreshSubscriptionAsync(session.CompanyId);
                // The valid companies are every tenant's company plus the active one. With null
                // Tenants only the active company is in the set, and the HashSet drops duplicates.
                var validCompanyIds = new HashSet<int>((session.Tenants ?? new List<TenantMembership>()).Select(t => t.CompanyId))
                {
                    session.CompanyId
                };
                // The queue is retried before new reads, so older failed batches are sent before
                // this cycle's punches.
                await ProcessUploadQueueAsync(validCompanyIds, session, updateStatus: true);
                var summary = await SyncSelectedCompanyAsync(session, onlyDeviceKey);
                // Only a full cycle sends the daily install report and checks for updates; a
                // device row's Sync button skips both.
                if (onlyDeviceKey == null)
                {
                    await ConnectorInstallReporter.ReportOnceDailyAsync(_api, session.CompanyId);
                    await _updater.CheckForUpdateAsync();
                }

                // After Stop, the cycle's work is dropped and nothing is published. The finally
                // block still releases the lock.
                if (ct.IsCancellationRequested) return;
                Status.LastSyncAt = DateTime.Now;
                Status.LastError = summary.ErrorMessage;
                // With PunchesSent 1 and 3 results this reads "1 punch sent from 3 device(s).";
                // with 0 it reads "0 punches sent from 3 device(s).".
                Status.LastMessage = $"{summary.PunchesSent} {(summary.PunchesSent == 1 ? "punch" : "punches")} sent from " +
                                     $"{summary.Results.Length} device(s).";
            }
            catch (Exception ex)
            {
                Logger.Log("[Sync] Cycle failed: " + ex.Message);
                // Cancelled cycles write no error. Otherwise a suspended sign-in shows its notice,
                // and any other exception is worded as an upload-stage failure with no device.
                if (!ct.IsCancellationRequested)
                    Status.LastError = _api.IsAuthSuspended
                        ? _api.AuthSuspendedNotice
                        : ResolveSyncFailure(null, SyncFailureStage.ApiPush, ex).FriendlyMessage;
            }
            finally
            {
                // The lock is released before the status is published, so a waiting manual sync
                // can start as soon as possible.
                _cycleLock.Release();
                // A cancelled cycle leaves the progress fields alone, because Stop has already
                // published Running as false.
                if (!ct.IsCancellationRequested)
                {
                    Status.Running = false;
                    Status.CurrentDeviceKey = null;
                    Status.CurrentStage = null;
                    NotifyStatus();
                }
                // This runs even for cancelled cycles, so an auth notice reported by the client is
                // shown. A null _tray, meaning SetTrayManager was never called, shows nothing.
                if (_api.TakeAuthNotice())
                    _tray?.ShowNotice(AuthFailurePolicy.NoticeTitle, _api.AuthSuspendedNotice);
            }
        }

        /// <summary>
        /// Installs a verified update when no cycle runs and the tray says the window may be
        /// interrupted. Fire-and-forget: never throws.
        /// </summary>
        public async Task TryApplyPendingUpdateIfIdleAsync()
        {
            // Exchange returns the old value, so 1 means another call is already installing or
            // checking, and this call returns.
            if (Interlocked.Exchange(ref _applyingUpdate, 1) == 1) return;
            try
            {
                // The cycle lock is held through the install, so no cycle starts meanwhile.
                if (!_updater.HasPendingUpdate || Status.Running || !await _cycleLock.WaitAsync(0))
                    return;
                try
                {
                    // Only an explicit false stops the install. With no tray set, the null result
                    // does not equal false and the install goes ahead.
                    if (_tray?.IsAttachedWindowSafeToInterrupt() == false)
                        return;
                    // The install runs on a pool thread, and the cycle lock stays held until the
                    // finally block releases it.
                    var outcome = await Task.Run(() => _updater.InstallPendingUpdate());
                    Logger.Log("[Update] Install: " + outcome);
                }
                finally
                {
                    _cycleLock.Release();
                }
            }
            catch (Exception ex)
            {
                // Every exception is logged and swallowed, so callers may fire this method and
                // forget it.
                Logger.Log("[Update] Install failed: " + ex.Message);
            }
            finally
            {
                // The flag is reset in every case, including the early returns, so a later call
                // can try again.
                Interlocked.Exchange(ref _applyingUpdate, 0);
            }
        }

        public void Dispose() => Stop();

        /// <summary>
        /// Runs handlers on the caller's thread. A handler that throws is logged, so a faulty
        /// subscriber cannot abort a cycle or Stop.
        /// </summary>
        private void NotifyStatus()
        {
            try
            {
                StatusChanged?.Invoke(Status);
            }
            catch (Exception ex)
            {
                Logger.Log("[Sync] Status subscriber failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The progress values used are 10 connecting, 30 reading, 45 reading logs, 60 saving and
        /// 100 done or failed.
        /// </summary>
        private void SetProgress(Device device, string stage, int progress)
        {
            Status.CurrentDeviceKey = device.DeviceKey;
            Status.CurrentStage = stage;
            Status.CurrentMessage = $"{device.DisplayName}: {stage}";
            Status.CurrentProgress = progress;
            NotifyStatus();
        }

        private static string RecordWord(int n) => n == 1 ? "record" : "records";

        private static void LogUploadDiagnostics(string context, AttendanceUploadDiagnostics d)
        {
            Logger.Log($"[Sync][{context}] status={d.UploadStatus}, eligible={d.TotalEligibleRecords}, uploaded={d.UploadedRecords}, " +
                       $"alreadyUploaded={d.AlreadyUploadedRecords}, skipped={d.SkippedRecords}, failed={d.FailedRecords}, " +
                       $"message=\"{d.Message}\", api=\"{d.ApiResponseMessage}\", " +
                       $"skipReasons=[{string.Join("; ", d.SkipReasons ?? new string[0])}], " +
                       $"failureReasons=[{string.Join("; ", d.FailureReasons ?? new string[0])}]");
        }

        /// <summary>
        /// For example, (1, 0, 2, 5) gives "Queued upload: 1 record uploaded, 0 already uploaded, 2
        /// failed; 5 queued records waiting."
        /// </summary>
        private static string BuildQueuedUploadMessage(int uploaded, int alreadyUploaded, int failed, int remainingQueued) =>
            $"Queued upload: {uploaded} {RecordWord(uploaded)} uploaded, {alreadyUploaded} already uploaded, " +
            $"{failed} failed; {remainingQueued} queued {RecordWord(remainingQueued)} waiting.";

        /// <summary>The oldest punch still worth uploading: the start of last month.</summary>
        private static DateTime RetryWindowStartUtc()
        {
            // Takes local midnight on the first of the current month, goes back one month and
            // converts to UTC. In January this gives the first of December of the previous year,
            // because AddMonths carries the year.
            var today = DateTime.Today;
            return new DateTime(today.Year, today.Month, 1).AddMonths(-1).ToUniversalTime();
        }

        /// <summary>
        /// Punches stamped up to five minutes after the current UTC time still count as in range.
        /// </summary>
        private static readonly TimeSpan FutureSkew = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Keeps punches whose timestamp parses to UTC within [window start, now + 5 min], both
        /// ends included. Null entries, unparsable timestamps and a null array all yield nothing.
        /// </summary>
        private static BulkPunch[] FilterQueuedPunchesForRetry(BulkPunch[] punches)
        {
            var from = RetryWindowStartUtc();
            var to = DateTime.UtcNow + FutureSkew;
            return (punches ?? new BulkPunch[0])
                .Where(p => p != null && BiometricAttendanceStore.TryGetPunchUtc(p.PunchTs, out var utc) && utc >= from && utc <= to)
                .ToArray();
        }

        // Crew's refusals that will come back the same on every retry.
        private static readonly string[] NonRetriableMarkers =
        {
            "employee not found", "not mapped", "backdate", "upload source disabled", "invalid timestamp",
            "invalid punch", "future punch", "device not found", "device deleted"
        };

        /// <summary>
        /// Blank reasons and auth failures always stay retriable, even if the text contains a
        /// marker. Other reasons are matched case-insensitively by substring, so "Employee Not
        /// Found: 7" is not retriable.
        /// </summary>
        private static bool IsNonRetriableUploadFailure(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason) || AuthFailurePolicy.IsAuthFailure(null, reason))
                return false;
            var lower = reason.ToLowerInvariant();
            return NonRetriableMarkers.Any(lower.Contains);
        }

        /// <summary>
        /// An item is removed from the store when its company is positive and not in
        /// validCompanyIds, or when its last error cannot be retried. A CompanyId of 0 or less is
        /// never purged on the company check.
        /// </summary>
        private static QueueCleanupResult PurgeNonRetriableQueuedUploads(ICollection<int> validCompanyIds, QueuedAttendanceUpload[] items)
        {
            var result = new QueueCleanupResult();
            var keep = new List<QueuedAttendanceUpload>();
            foreach (var item in items)
            {
                // The company check comes first, so an item failing both tests is reported under
                // the company reason.
                string reason = item.CompanyId > 0 && !validCompanyIds.Contains(item.CompanyId)
                    ? $"company {item.CompanyId} is not one of this sign-in's companies"
                    : IsNonRetriableUploadFailure(item.LastError) ? item.LastError : null;
                if (reason == null)
                {
                    keep.Add(item);
                    continue;
                }
                AttendanceUploadQueueStore.Remove(item.Id);
                result.RemovedPunches += item.Punches.Length;
                // Each distinct reason is listed once, while RemovedPunches adds up every punch of
                // every purged item.
                if (!result.Reasons.Contains(reason)) result.Reasons.Add(reason);
                Logger.Log($"[UploadQueue] queueId={item.Id} purged: {reason}");
            }
            result.RetriableItems = keep.ToArray();
            return result;
        }

        /// <summary>
        /// FailedIndexes are positions in punches, and every other position is marked uploaded.
        /// With 4 punches and FailedIndexes [1], positions 0, 2 and 3 are marked. A null list marks
        /// all of them; a null result marks none.
        /// </summary>
        private static void MarkConfirmedUploadedPunches(IEnumerable<BulkPunch> punches, BulkUploadResult result, string uploadSource)
        {
            if (result == null) return;
            var failed = new HashSet<int>(result.FailedIndexes ?? new List<int>());
            BiometricAttendanceStore.MarkUploaded(punches.Where((_, i) => !failed.Contains(i)), uploadSource);
        }

        private static bool TryResolveBackendDeviceId(Device device, out int deviceId)
        {
            deviceId = 0;
            // " 42 " gives 42 and true. Null, "abc", "0" and "-5" give false; the out value is 0
            // for all but "-5", which leaves -5.
            return int.TryParse(device?.Id?.Trim(), out deviceId) && deviceId > 0;
        }

        private static string BulkPunchKey(BulkPunch p)
        {
            // A parsable time is rewritten as UTC in round-trip form, so the same instant written
            // with different offsets gives the same key. Otherwise the raw text is used.
            string at = BiometricAttendanceStore.TryGetPunchUtc(p.PunchTs, out var utc)
                ? utc.ToString("o", CultureInfo.InvariantCulture)
                : p.PunchTs;
            // Biometric id, instant and status joined with "|" form the identity of a punch.
            return $"{p.BiometricId}|{at}|{p.Status}";
        }
    }
}
