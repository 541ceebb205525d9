using System;
using System.Linq;

namespace JalsaVia.Models
{
    public class AttendanceUploadDiagnostics
    {
        public string UploadStatus { get; set; }
        public string Message { get; set; }
        public int TotalRawFetchedLogs { get; set; }
        public int TotalFetchedRecords { get; set; }
        public int UniqueValidLogs { get; set; }
        public int DuplicateLogsRemoved { get; set; }
        public int NewLogsInserted { get; set; }
        public int ExistingDuplicateLogs { get; set; }
        public int AlreadyProcessedLogsIgnored { get; set; }
        public int HistoricalDuplicateLogsRemoved { get; set; }
        public int TotalValidationRecords { get; set; }
        public int TotalEligibleRecords { get; set; }
        public int UploadedRecords { get; set; }
        public int AlreadyUploadedRecords { get; set; }
        public int SkippedRecords { get; set; }
        public int FailedRecords { get; set; }
        public string FirstSkippedRecordSample { get; set; }
        public string ApiPayloadPreview { get; set; }
        public string ApiResponseMessage { get; set; }
        public DateTime? SyncCompletedAt { get; set; }
        public string DeviceName { get; set; }
        public string DeviceIp { get; set; }
        public string DeviceConnectionState { get; set; }
        public string NetworkDiagnostics { get; set; }
        public string FetchSource { get; set; }
        public string LastSyncRange { get; set; }
        public string CheckpointSummary { get; set; }
        public int DirectFetchedLogs { get; set; }
        public int CachedAvailableLogs { get; set; }
        public int ProcessedEmployeesCount { get; set; }
        public string ValidationSummary { get; set; }
        public long DeviceSyncDurationMs { get; set; }
        public long UploadDurationMs { get; set; }
        public bool IsError { get; set; }
        public bool IsWarning { get; set; }
        public int SkippedNoBackendId { get; set; }
        public int SkippedNoEmployee { get; set; }
        public int SkippedDirection { get; set; }
        public int SkippedDuplicate { get; set; }
        public int SkippedAlreadyUploaded { get; set; }
        public int DuplicateBiometricIdsSkipped { get; set; }
        public int DuplicatePunchIdsSkipped { get; set; }
        public int DuplicateAttendanceLogIdsSkipped { get; set; }
        public int DuplicateTransactionIdsSkipped { get; set; }
        public int DuplicateTimeToleranceSkipped { get; set; }
        public int SkippedInvalidTimestamp { get; set; }
        public int SkippedInvalidPunchFormat { get; set; }
        public int SkippedFuturePunch { get; set; }
        public int SkippedOlderThanLatest { get; set; }
        public int SkippedBackdatePolicy { get; set; }
        public int SkippedUploadSourceDisabled { get; set; }
        public string[] SkipReasons { get; set; } = new string[0];
        public string[] FailureReasons { get; set; } = new string[0];
        public string[] SkippedRecordSamples { get; set; } = new string[0];

        /// <summary>Counts one record left out (a skip) or refused (a failure), with its reason and a sample.</summary>
        public void AddFailure(Device device, LogRecord record, string reason, bool isFailure)
        {
            if (isFailure)
            {
                FailedRecords++;
                if (Array.IndexOf(FailureReasons, reason) < 0) FailureReasons = FailureReasons.Append(reason).ToArray();
            }
            else
            {
                SkippedRecords++;
                if (Array.IndexOf(SkipReasons, reason) < 0) SkipReasons = SkipReasons.Append(reason).ToArray();
            }
            if (record != null && SkippedRecordSamples.Length < 5)
            {
                string sample = $"{device?.DisplayName} user={record.UserId} at={record.Timestamp}: {reason}";
                FirstSkippedRecordSample ??= sample;
                SkippedRecordSamples = SkippedRecordSamples.Append(sample).ToArray();
            }
        }
    }
}
