/*
 * Runs one sync cycle for the session's company. It loads the device list, falling back to a
 * cached snapshot when the fetch fails, then syncs each eligible device and merges their punches
 * so each one appears only once. The merged punches go up in a single bulk upload, after which
 * last-sync times are recorded and pending resyncs are acknowledged. The remote log context is set
 * at the start and flushed in the finally block on every exit path. If the API is unreachable or
 * the upload throws, the results are queued for later and the summary carries a friendly error
 * instead of the exception.
 */
using JalsaVia.Models;
using JalsaVia.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace JalsaVia.Services
{
    public partial class SyncService : IDisposable
    {
        /// <summary>
        /// A non-null onlyDeviceKey limits the run to the device with exactly that key, and
        /// SyncDeviceAsync is then told this is a single-device run. A failed device-list fetch
        /// still propagates when auth is suspended or the cache is empty.
        /// </summary>
        public async Task<CompanySyncSummary> SyncSelectedCompanyAsync(AuthSession session, string onlyDeviceKey = null)
        {
            // The company identity is filled in up front, so even the early returns report which
            // company they belong to.
            var summary = new CompanySyncSummary
            {
                Company = new TenantCompanyEntry
                {
                    TenantId = session.TenantId,
                    CompanyId = session.CompanyId,
                    CompanyName = session.CompanyName
                }
            };

            // The context is set before anything can enqueue remote log entries, so those entries
            // carry this company's id.
            RemoteLogShipper.SetContext(_api, session.CompanyId);

            try
            {
                Device[] devices;
                try
                {
                    // Fetch the company's device list. Fall back to the cached
                    // snapshot when the fetch fails.
                    devices = await _api.GetDevicesAsync(session.CompanyId);
                    NoteDetailedLogs(devices);
                }
                catch (Exception ex)
                {
                    Logger.Log($"[Sync] Device list fetch failed for company {session.CompanyId}: {ex.Message}");

                    // Don't touch the cache while the agent is logged out.
                    if (_api.IsAuthSuspended)
                        throw;

                    // Only a non-empty cache rescues the cycle. With an empty cache, the bare
                    // throw rethrows the original fetch exception with its stack trace intact.
                    devices = DeviceCacheStore.Load(session.CompanyId);
                    if (devices.Length == 0)
                        throw;

                    Logger.Log($"[Sync] Using {devices.Length} cached devices while Crew API list is unavailable.");
                }

                // A null or empty list is not an error: the summary returns with no results and no
                // ErrorMessage.
                if (devices == null || devices.Length == 0)
                {
                    Logger.Log($"[Sync] Company {session.CompanyId} ({session.CompanyName}): no devices configured.");
                    return summary;
                }

                var punches = new List<BulkPunch>();
                var deviceResults = new List<DeviceSyncResult>();
                // Captured before any device work, so ResyncUploadBypass.Clear later receives a
                // time that precedes everything this cycle did.
                var cycleStartedAtUtc = DateTime.UtcNow;

                foreach (var device in devices)
                {
                    // Checked on each iteration because an earlier device's sync can hit a 401 and
                    // suspend auth partway through the loop. The remaining devices are dropped for
                    // this cycle, not queued.
                    if (_api.IsAuthSuspended)
                    {
                        Logger.Log($"[Sync] Crew sign-in failed (401) - skipping remaining devices for company {session.CompanyId} this cycle.");
                        break;
                    }

                    if ((onlyDeviceKey != null && device.DeviceKey != onlyDeviceKey) || LocallyDeletedDeviceStore.IsLocallyDeleted(device.Id))
                        continue;

                    // A device settled at another location is skipped unless a
                    // re-probe can be claimed for it.
                    if (DeviceLocationStore.IsOtherLocation(device)
                        && !DeviceLocationStore.TryClaimReprobe(device))
                        continue;

                    // Results flagged OtherLocation are left out of the results and get no version
                    // stamp. A null result is still added, and the later loops guard against null.
                    var result = await SyncDeviceAsync(device, session, onlyDeviceKey != null);
                    if (result?.OtherLocation == true) continue;
                    deviceResults.Add(result);
                    await StampConnectorVersionAsync(session, device, result);
                }

                summary.Results = deviceResults.ToArray();

                // The property pattern skips null entries as well as error-free ones.
                foreach (var failure in summary.Results
                    .Where(r => r is { HasError: true })
                    .ToArray())
                {
                    var message = $"[Sync] Device sync failed: {failure.Device?.DisplayName ?? "unknown"} " +
                        $"stage={failure.ErrorStage}, friendly=\"{failure.ErrorMessage}\", technical=\"{failure.TechnicalError}\"";
                    Logger.Log(message);
                    // When no positive backend id resolves, null is passed, so the shipped entry
                    // is not tied to any device.
                    TryResolveBackendDeviceId(failure.Device, out var deviceIdForLog);
                    RemoteLogShipper.Enqueue(
                        "ERROR",
                        message,
                        deviceIdForLog > 0 ? deviceIdForLog : null);
                }

                var uploadableResults = summary.Results;

                // De-dupe punches across devices so the same swipe is uploaded
                // and counted only once.
                var seenPunches = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var skippedDuplicates = 0;
                foreach (var r in uploadableResults)
                {
                    // Errored results keep their punch lists untouched and add nothing to the
                    // upload.
                    if (r == null || r.HasError || r.Punches == null) continue;

                    var merged = new List<BulkPunch>();
                    foreach (var punch in r.Punches)
                    {
                        if (seenPunches.Add(BulkPunchKey(punch)))
                        {
                            punches.Add(punch);
                            merged.Add(punch);
                        }
                        else
                        {
                            skippedDuplicates++;
                            if (r.PunchStats is not null)
                            {
                                r.PunchStats.SkippedDuplicate++;
                                r.PunchStats.AddFailure(r.Device, null, "Duplicate attendance record", false);
                            }
                        }
                    }

                    // Each result's list is narrowed to the punches it actually contributed, so
                    // the per-result upload bookkeeping matches what is sent.
                    r.Punches = merged;
                }

                if (skippedDuplicates > 0)
                    Logger.Log($"[Sync] Company {session.CompanyId}: skipped {skippedDuplicates} duplicate punch(es) while merging device sync results.");

                // With nothing to upload, employee mappings are still pushed and failures are only
                // logged. When punches exist, mapping runs inside the upload try, so a mapping
                // failure aborts the upload instead.
                if (punches.Count == 0)
                {
                    try
                    {
                        await EnsureDeviceUsersMappedAsync(session, uploadableResults);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"[Sync] Employee mapping upload failed (non-fatal): {ex.Message}");
                    }
                }

                if (punches.Count > 0)
                {
                    bool online = await ConnectivityCheck.IsApiReachableAsync(_config);
                    Logger.Log(online
                        ? $"[Sync] Company {session.CompanyId}: sending {punches.Count} punches."
                        : "[Sync] No internet connection - queued for upload once connectivity is back.");

                    // Offline, the results are queued and marked failed, and the method returns
                    // before backfill completion and last-sync updates.
                    if (!online)
                    {
                        QueueFailedCycleUploads(
                            session,
                            uploadableResults,
                            "No internet connection - queued for upload once connectivity is back.");
                        AttachCycleUploadFailure(
                            uploadableResults,
                            "No internet connection - queued for upload once connectivity is back.");
                        summary.ErrorMessage = "No internet connection - queued for upload once connectivity is back.";
                        return summary;
                    }

                    try
                    {
                        await EnsureDeviceUsersMappedAsync(session, uploadableResults);

                        var uploadStopwatch = System.Diagnostics.Stopwatch.StartNew();
                        // All merged punches from every device go up in one call, and the measured
                        // elapsed milliseconds are attached to each result.
                        var uploadResult = await _api.SendBulkPunchesAsync(session, punches.ToArray(), default, false);
                        uploadStopwatch.Stop();
                        AttachCycleUploadResult(
                            uploadableResults,
                            uploadResult,
                            (long)uploadStopwatch.Elapsed.TotalMilliseconds);

                        WarnIfLocallySkippedWithNoServerConfirmation(uploadableResults);
                        MarkConfirmedUploadedPunches(punches, uploadResult, "crew-api");

                        // Partial failures queue the results for retry. A clean upload clears the
                        // bypass for each distinct device id that sent punches, bounded by the
                        // cycle start time.
                        if (uploadResult?.HasFailures == true)
                            QueueFailedCycleUploads(session, uploadableResults, uploadResult.ApiMessage ?? uploadResult.Message);
                        else
                            ResyncUploadBypass.Clear(punches.Select(p => p.DeviceId).Distinct(), cycleStartedAtUtc);

                        // This counts every merged punch sent, even when the server reported
                        // failures for some of them.
                        summary.PunchesSent = punches.Count;
                    }
                    catch (Exception ex)
                    {
                        // A thrown upload is classified as an ApiPush failure. Returning here
                        // skips backfill completion and the last-sync updates.
                        var failure = ResolveSyncFailure(null, SyncFailureStage.ApiPush, ex);
                        QueueFailedCycleUploads(session, uploadableResults, failure.FriendlyMessage);
                        AttachCycleUploadFailure(uploadableResults, failure.FriendlyMessage);
                        summary.ErrorMessage = failure.FriendlyMessage;
                        return summary;
                    }

                    // Backfill is marked complete only after an upload that did not throw.
                    foreach (var result in uploadableResults)
                    {
                        if (result?.LocalCacheBackfill == true)
                            MarkLocalCacheBackfillComplete(result.Device);
                    }
                }

                foreach (var result in uploadableResults)
                {
                    // Only qualifying results update LastSyncAt and acknowledge a
                    // pending resync.
                    if (!ShouldUpdateLastSync(result))
                        continue;

                    // The null-forgiving operators assume ShouldUpdateLastSync has rejected
                    // results without a device.
                    await UpdateLastSyncAsync(session, result!.Device!, DateTime.UtcNow);

                    if (result.Device?.HasPendingResync == true)
                    {
                        await _api.AckResyncAsync(session.CompanyId, result.Device.Id);
                        // Cleared locally after the acknowledgement so the in-memory device no
                        // longer carries the pending timestamp.
                        result.Device.PendingResyncAt = null;
                    }
                }

                summary.ErrorMessage = BuildCycleSummaryMessage(uploadableResults);
                return summary;
            }
            finally
            {
                // Runs on every exit, including early returns and rethrown fetch failures, so the
                // error entries queued during the cycle get shipped.
                await RemoteLogShipper.FlushAsync();
            }
        }
    }
}
