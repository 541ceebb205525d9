namespace JalsaVia.Services;

/// <summary>
/// Pure policy for sanitizing hardware-reported attendance log counts before they steer
/// storage-budget planning or per-device transfer rounds.
/// </summary>
public static class AttendanceRecordCountPolicy
{
    /// <summary>Inclusive upper bound of a plausible record count.</summary>
    public const int MaxPlausibleRecords = 5_000_000;

    /// <summary>Conservative lower-bound byte width so the byte-budget ratio test has a denominator.</summary>
    public const int MinRecordBytes = 8;

    /// <summary>
    /// Returns the sanitized count to use, or <c>null</c> when the hardware count is missing,
    /// out of the inclusive [0, 5,000,000] window, or grossly inconsistent with what was
    /// actually read (implied minimum record bytes exceed 100x the bytes read).
    /// Callers must fall back to generic planning when null is returned.
    /// </summary>
    public static int? Sanitize(int? reported, int rawByteCount)
    {
        if (!reported.HasValue || reported.Value < 0)
            return null;

        if (reported.Value > MaxPlausibleRecords)
            return null;

        if (rawByteCount > 0 && (long)reported.Value * MinRecordBytes > (long)rawByteCount * 100)
            return null;

        return reported;
    }
}
