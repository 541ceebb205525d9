using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using JalsaVia.Models;
using JalsaVia.Security;

namespace JalsaVia.Services
{
    public class BiometricAttendanceMergeResult
    {
        public string Source { get; set; }
        public int FetchedLogs { get; set; }
        public int OutOfRangeLogsSkipped { get; set; }
        public int OlderRecordsPruned { get; set; }
        public int NewLogsInserted { get; set; }
        public int ExistingDuplicateLogs { get; set; }
        public int AlreadyProcessedLogsIgnored { get; set; }
        public int ExistingPendingLogsQueued { get; set; }
        public int HistoricalDuplicateLogsRemoved { get; set; }
        public int DuplicateToleranceSkipped { get; set; }
        public int UniqueRecordsRemaining { get; set; }
        public List<string> DuplicateSamples { get; } = new List<string>();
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

    internal class BiometricAttendanceState
    {
        public BiometricAttendanceEntry[] Entries { get; set; } = new BiometricAttendanceEntry[0];
        public BiometricAttendanceCheckpoint[] Checkpoints { get; set; } = new BiometricAttendanceCheckpoint[0];
    }

    internal class BiometricAttendanceEntry
    {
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
        public DateTime? UploadedAtUtc { get; set; }
        public string UploadSource { get; set; }
    }

    internal class BiometricAttendanceCheckpoint
    {
        public string DeviceKey { get; set; }
        public string DeviceBackendId { get; set; }
        public string DeviceIp { get; set; }
        public string DeviceSerialNumber { get; set; }
        public DateTime LastPunchUtc { get; set; }
        public string LastAttendanceHash { get; set; }
        public string LastAttendanceLogId { get; set; }
        public string LastTransactionId { get; set; }
        public string LastBiometricId { get; set; }
        public string LastUploadedBiometricId { get; set; }
        public DateTime? LastUploadedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
    }
}
