/*
 * Carries the log records loaded for a device, the UTC window covered, a source summary, an
 * optional warning and the last sync time.
 */
namespace JalsaVia.Models;

public class DeviceLogsLoadResult
{
    public LogRecord[] Records { get; set; } = Array.Empty<LogRecord>();

    public DateTime FromUtc { get; set; }

    public DateTime ToUtc { get; set; }

    public string? SourceSummary { get; set; }

    public string? WarningMessage { get; set; }

    public DateTime? LastSyncedAtUtc { get; set; }
}
