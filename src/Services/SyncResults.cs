using System;
using System.Collections.Generic;
using JalsaVia.Models;

namespace JalsaVia.Services
{
    public class CompanySyncSummary
    {
        public TenantCompanyEntry Company { get; set; }
        public DeviceSyncResult[] Results { get; set; } = Array.Empty<DeviceSyncResult>();
        public string ErrorMessage { get; set; }
        public int PunchesSent { get; set; }
    }

    public class DeviceSyncResult
    {
        public Device Device { get; set; }
        /// <summary>The device belongs to another location's connector; nothing was read.</summary>
        public bool OtherLocation { get; set; }
        public bool HasError { get; set; }
        public SyncFailureStage ErrorStage { get; set; }
        public string ErrorMessage { get; set; }
        public string TechnicalError { get; set; }
        public List<BulkPunch> Punches { get; set; } = new List<BulkPunch>();
        /// <summary>The counts and reasons of this device's read and upload.</summary>
        public AttendanceUploadDiagnostics PunchStats { get; set; } = new AttendanceUploadDiagnostics();
        /// <summary>The legacy store's records were added to this read (one-time backfill).</summary>
        public bool LocalCacheBackfill { get; set; }
        /// <summary>Punches read before that Crew has not confirmed.</summary>
        public int PendingUnconfirmed { get; set; }
        /// <summary>This result's punches went to the upload queue after a failed upload.</summary>
        public bool UploadQueued { get; set; }
    }

    public enum SyncFailureStage
    {
        Connect,
        ReadLogs,
        Process,
        ApiPush
    }

    public class SyncFailure
    {
        public SyncFailureStage Stage { get; set; }
        public string FriendlyMessage { get; set; }
        public string TechnicalError { get; set; }
    }

    /// <summary>A batch of punches whose upload failed, waiting to be retried.</summary>
    public class QueuedAttendanceUpload
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public int CompanyId { get; set; }
        public int TenantId { get; set; }
        public int UserId { get; set; }
        public string DeviceName { get; set; }
        public string DeviceIp { get; set; }
        public BulkPunch[] Punches { get; set; } = Array.Empty<BulkPunch>();
        public int AttemptCount { get; set; }
        public string LastError { get; set; }
        public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
        public DateTime? LastAttemptAtUtc { get; set; }
    }

    public class QueueCleanupResult
    {
        public QueuedAttendanceUpload[] RetriableItems { get; set; } = Array.Empty<QueuedAttendanceUpload>();
        public int RemovedPunches { get; set; }
        public List<string> Reasons { get; } = new List<string>();
    }
}
