/*
 * Holds the state of a sync run: whether it is running, the last time, error and message, upload
 * diagnostics, and the current device's stage and progress.
 */
namespace JalsaVia.Models;

public class SyncStatus
{
    public bool Running { get; set; }

    public DateTime? LastSyncAt { get; set; }

    public string? LastError { get; set; }

    public string? LastMessage { get; set; }

    public AttendanceUploadDiagnostics? UploadDiagnostics { get; set; }

    public string? CurrentDeviceKey { get; set; }

    public string? CurrentStage { get; set; }

    public string? CurrentMessage { get; set; }

    public int CurrentProgress { get; set; }

    /// <summary>
    /// Formats the stored time as it is, with no time-zone conversion.
    /// </summary>
    public string LastSyncDisplay =>
        LastSyncAt.HasValue
            ? LastSyncAt.Value.ToString("dd-MM-yyyy HH:mm:ss")
            : "Never synced";
}
