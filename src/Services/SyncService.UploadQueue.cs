/*
 * Retries queued attendance punch batches against the API and records the outcome for the status
 * display. A lock-guarded flag lets only one retry pass run at a time. Each pass loads the stored
 * queue, purges items that can never succeed, and stops early if the subscription has expired or
 * the API is unreachable. Otherwise it sends each batch in turn and then removes it, marks a
 * failed attempt, or halts the whole pass on an auth failure. When updateStatus is set, the totals
 * gathered across batches become an upload diagnostic on Status, followed by a status
 * notification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JalsaVia.Models;
using JalsaVia.Security;

namespace JalsaVia.Services
{
    public partial class SyncService : IDisposable
    {
        private async Task ProcessUploadQueueAsync(ICollection<int> validCompanyIds, AuthSession? session, bool updateStatus = false)
        {
            // A second concurrent caller returns at once instead of waiting. It does not reach the
            // try block, so it never clears the flag that the running pass owns.
            lock (_uploadRetryLock)
            {
                if (_uploadRetryInFlight)
                    return;

                _uploadRetryInFlight = true;
            }

            try
            {
                // Entries that are null or have no punches are ignored here. Only the purge step
                // below removes anything from the store before any upload is tried.
                var queuedItems = AttendanceUploadQueueStore.Load();
                var queuedWithPunches = queuedItems
                    .Where(q => q != null && q.Punches != null && q.Punches.Length > 0)
                    .ToArray();
                // The purge runs even when the pass then stops for an expired subscription or no
                // connectivity. Its removal count and reasons are reported only in the empty-queue
                // branch further down.
                var cleanup = PurgeNonRetriableQueuedUploads(validCompanyIds, queuedWithPunches);
                queuedWithPunches = cleanup.RetriableItems;

                // Remaining batches stay in the store untouched, so a later pass can retry them
                // once the subscription is active again.
                if (queuedWithPunches.Length > 0 && _api.IsSubscriptionExpired)
                {
                    RemoteLogShipper.Enqueue("INFO",
                        $"[Subscription] {queuedWithPunches.Length} queued batch(es) held (subscription expired).");
                    return;
                }

                if (queuedWithPunches.Length > 0 && !await ConnectivityCheck.IsApiReachableAsync(_config))
                {
                    Logger.Log($"[UploadQueue] No internet connection - leaving {queuedWithPunches.Length} queued batch(es) for the next retry.");
                    return;
                }

                // An empty queue normally ends the pass silently. A "Skipped" warning is published
                // only if the caller asked for status updates and the purge actually removed
                // punches.
                if (queuedWithPunches.Length == 0)
                {
                    if (updateStatus && cleanup.RemovedPunches > 0)
                    {
                        var cleanupAt = DateTime.Now;
                        Status.LastSyncAt = cleanupAt;
                        Status.UploadDiagnostics = new AttendanceUploadDiagnostics
                        {
                            UploadStatus = "Skipped",
                            Message = $"{cleanup.RemovedPunches} queued attendance {RecordWord(cleanup.RemovedPunches)} were removed because they cannot be uploaded.",
                            TotalEligibleRecords = 0,
                            SkippedRecords = cleanup.RemovedPunches,
                            SkipReasons = cleanup.Reasons.ToArray(),
                            SyncCompletedAt = cleanupAt,
                            IsWarning = true
                        };
                        LogUploadDiagnostics("upload-queue-cleanup", Status.UploadDiagnostics);
                        NotifyStatus();
                    }

                    return;
                }

                Logger.Log($"[UploadQueue] Processing {queuedWithPunches.Length} queued upload batch(es), " +
                          $"punches={queuedWithPunches.Sum(q => q.Punches?.Length ?? 0)}.");

                int totalUploaded = 0;
                int totalAlreadyUploaded = 0;
                int totalFailed = 0;
                var apiMessages = new List<string>();
                var failureReasons = new List<string>();
                bool authSuspended = false;

                foreach (var queued in queuedWithPunches)
                {
                    // This is checked before every batch, so a suspension raised while sending an
                    // earlier batch stops the rest without counting an attempt against them.
                    if (_api.IsAuthSuspended)
                    {
                        authSuspended = true;
                        break;
                    }
                    try
                    {
                        // A positive id stored on the queued item wins over the session's value,
                        // and the session's value wins over 0. For example, a queued CompanyId of
                        // 0 with a session CompanyId of 7 sends 7. EmployeeId always comes from
                        // the session, and a null session leaves the tokens null.
                        var uploadSession = new AuthSession
                        {
                            Token = session?.Token,
                            RefreshToken = session?.RefreshToken,
                            Username = session?.Username,
                            RoleName = session?.RoleName,
                            CompanyId = queued.CompanyId > 0 ? queued.CompanyId : session?.CompanyId ?? 0,
                            TenantId = queued.TenantId > 0 ? queued.TenantId : session?.TenantId ?? 0,
                            UserId = queued.UserId > 0 ? queued.UserId : session?.UserId ?? 0,
                            EmployeeId = session?.EmployeeId ?? 0
                        };

                        // Only the filtered punches are sent and counted. If filtering leaves
                        // none, the batch is deleted without an upload attempt.
                        var payloadPunches = FilterQueuedPunchesForRetry(queued.Punches);
                        if (payloadPunches.Length == 0)
                        {
                            AttendanceUploadQueueStore.Remove(queued.Id);
                            Logger.Log($"[UploadQueue] queueId={queued.Id} removed because no last-month attendance punches remain eligible for retry.");
                            continue;
                        }

                        Logger.Log($"[UploadQueue] Retrying queueId={queued.Id}, attempts={queued.AttemptCount}, " +
                                  $"device={queued.DeviceName ?? queued.DeviceIp ?? "unknown"}, punches={payloadPunches.Length}.");

                        var uploadResult = await _api.SendBulkPunchesAsync(uploadSession, payloadPunches);
                        totalUploaded += uploadResult.UploadedRecords;
                        totalAlreadyUploaded += uploadResult.AlreadyUploadedRecords;
                        totalFailed += uploadResult.FailedRecords;

                        if (!string.IsNullOrWhiteSpace(uploadResult.ApiMessage))
                            apiMessages.Add(uploadResult.ApiMessage.Trim());

                        // A batch with any failed record is handled as one unit. It is either
                        // deleted because the reason is non-retriable, or kept whole with an
                        // attempt recorded, even if some of its records were uploaded.
                        if (uploadResult.HasFailures)
                        {
                            // A generic reason stands in when the API gave no message, so the
                            // failure list and MarkAttempt always receive non-empty text.
                            var failureReason = string.IsNullOrWhiteSpace(uploadResult.ApiMessage)
                                ? "Upload partially completed with validation errors."
                                : uploadResult.ApiMessage.Trim();
                            failureReasons.Add(failureReason);

                            if (IsNonRetriableUploadFailure(failureReason))
                            {
                                AttendanceUploadQueueStore.Remove(queued.Id);
                                Logger.Log($"[UploadQueue] queueId={queued.Id} removed after non-retriable validation/policy failure. " +
                                          $"uploaded={uploadResult.UploadedRecords}, failed={uploadResult.FailedRecords}, apiMessage={uploadResult.ApiMessage ?? ""}");
                            }
                            else
                            {
                                AttendanceUploadQueueStore.MarkAttempt(queued.Id, failureReason);
                                Logger.Log($"[UploadQueue] queueId={queued.Id} partially completed and remains queued. " +
                                          $"uploaded={uploadResult.UploadedRecords}, failed={uploadResult.FailedRecords}, apiMessage={uploadResult.ApiMessage ?? ""}");
                            }
                        }
                        else
                        {
                            // Confirmation is recorded before the queue entry is deleted, and only
                            // on this branch, where the result reports no failures.
                            MarkConfirmedUploadedPunches(payloadPunches, uploadResult, "crew-api-queue");
                            AttendanceUploadQueueStore.Remove(queued.Id);
                            Logger.Log($"[UploadQueue] queueId={queued.Id} completed. uploaded={uploadResult.UploadedRecords}, " +
                                      $"alreadyUploaded={uploadResult.AlreadyUploadedRecords}, failed={uploadResult.FailedRecords}, apiMessage={uploadResult.ApiMessage ?? ""}");
                        }
                    }
                    catch (Exception ex)
                    {
                        var reason = ex.Message ?? "Attendance upload failed.";
                        // Auth failure: never consume a retry attempt or fail the punches - stop.
                        if (AuthFailurePolicy.IsAuthFailure((ex as ApiException)?.StatusCode, reason) || _api.IsAuthSuspended)
                        {
                            Logger.Log($"[UploadQueue] queueId={queued.Id} kept (auth failure, attempt not counted): {reason}");
                            failureReasons.Add(reason);
                            authSuspended = true;
                            break;
                        }
                        // An exception gives no per-record counts, so every filtered punch in the
                        // batch is counted as failed. For example, a batch with 12 eligible
                        // punches adds 12 to totalFailed.
                        totalFailed += FilterQueuedPunchesForRetry(queued.Punches).Length;
                        failureReasons.Add(reason);
                        if (IsNonRetriableUploadFailure(reason))
                        {
                            AttendanceUploadQueueStore.Remove(queued.Id);
                            Logger.Log($"[UploadQueue] queueId={queued.Id} removed after non-retriable retry failure: {reason}");
                        }
                        else
                        {
                            AttendanceUploadQueueStore.MarkAttempt(queued.Id, reason);
                            Logger.Log($"[UploadQueue] queueId={queued.Id} retry failed: {reason}");
                        }
                    }
                }

                // The auth-stop path sets no LastSyncAt and no upload diagnostic. The queued-punch
                // count is read after the loop, so it includes the batch that was kept.
                if (authSuspended)
                {
                    Logger.Log($"[UploadQueue] Crew sign-in failed (401) - stopped; uploaded={totalUploaded}, " +
                              $"{AttendanceUploadQueueStore.CountQueuedPunches()} queued punch(es) waiting.");
                    if (updateStatus)
                    {
                        // Not an upload error - surface the sign-in notice, don't
                        // stamp an upload-completed diagnostic.
                        Status.LastError = _api.AuthSuspendedNotice;
                        NotifyStatus();
                    }
                    return;
                }

                if (updateStatus)
                {
                    var completedAt = DateTime.Now;
                    // This is counted after every removal and MarkAttempt in the loop, so the
                    // message reflects what a later pass will still retry.
                    var remainingQueued = AttendanceUploadQueueStore.CountQueuedPunches();
                    Status.LastSyncAt = completedAt;
                    // For example, failed=3 with uploaded=0 and already=0 gives "Failed" with
                    // IsError. Failed=3 with uploaded=5 gives "Partial" with IsWarning. Failed=0,
                    // already=4 and uploaded=0 gives "Already uploaded". All zeros, such as when
                    // every batch was dropped for having no eligible punches, gives "Success".
                    Status.UploadDiagnostics = new AttendanceUploadDiagnostics
                    {
                        UploadStatus = totalFailed > 0 && totalUploaded == 0 && totalAlreadyUploaded == 0
                            ? "Failed"
                            : totalFailed > 0
                                ? "Partial"
                                : totalAlreadyUploaded > 0 && totalUploaded == 0
                                    ? "Already uploaded"
                                    : "Success",
                        Message = BuildQueuedUploadMessage(totalUploaded, totalAlreadyUploaded, totalFailed, remainingQueued),
                        TotalEligibleRecords = totalUploaded + totalAlreadyUploaded + totalFailed,
                        UploadedRecords = totalUploaded,
                        AlreadyUploadedRecords = totalAlreadyUploaded,
                        FailedRecords = totalFailed,
                        ApiResponseMessage = apiMessages.FirstOrDefault(),
                        FailureReasons = failureReasons.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                        SyncCompletedAt = completedAt,
                        IsError = totalFailed > 0 && totalUploaded == 0 && totalAlreadyUploaded == 0,
                        IsWarning = totalFailed > 0 && (totalUploaded > 0 || totalAlreadyUploaded > 0)
                    };
                    LogUploadDiagnostics("upload-queue", Status.UploadDiagnostics);
                    NotifyStatus();
                }
            }
            finally
            {
                // This runs on every exit after the flag was set, including the early returns and
                // exceptions, so a failed pass cannot block all later retries.
                lock (_uploadRetryLock)
                    _uploadRetryInFlight = false;
            }
        }
    }
}
