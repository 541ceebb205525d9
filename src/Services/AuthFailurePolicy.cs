namespace JalsaVia.Services;

/// <summary>
/// Pure helpers for the authentication-protection gate: map a 401 to a single
/// user-facing notice and decide whether only a new sign-in can recover.
/// </summary>
public static class AuthFailurePolicy
{
    public const string NoticeTitle = "JalsaVia - sign in needed";
    public const string SuspendedMessage =
        "Crew sign-in failed (401). Sync is paused. Please sign in again.";
    public const string QueuedWhileSuspendedReason =
        "Held locally: Crew sign-in failed (401); will upload after sign-in.";

    /// <summary>
    /// True when only a new sign-in can recover: a latched account-state code is present,
    /// there are no refresh credentials, or the last refresh failed with a client error
    /// other than 408 or 429.
    /// </summary>
    public static bool RequiresSignIn(string? latchedCode, bool hasRefreshCredentials, int? lastRefreshHttpStatus)
    {
        if (!string.IsNullOrWhiteSpace(latchedCode))
            return true;
        if (!hasRefreshCredentials)
            return true;
        if (lastRefreshHttpStatus is { } status && status is >= 400 and < 500 and not 408 and not 429)
            return true;
        return false;
    }

    public static bool IsBillingCode(string? code)
    {
        var normalized = (code ?? "").Trim().ToUpperInvariant();
        return normalized is "TRIAL_EXPIRED" or "ACCOUNT_NOT_RENEWED";
    }

    public static bool IsDeadLoginCode(string? code)
        => string.Equals((code ?? "").Trim(), "EMPLOYEE_INACTIVE", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// User-facing notice text. Billing/trial codes get no notice (null). Inactive or
    /// deleted accounts tell the operator to contact their Crew administrator. Otherwise
    /// the text depends on whether a new sign-in is required.
    /// </summary>
    public static string? BuildNotice(string? latchedCode, string? serverMessage, bool requiresSignIn)
    {
        var normalized = (latchedCode ?? "").Trim().ToUpperInvariant();
        if (IsBillingCode(normalized))
            return null;

        if (normalized is "TENANT_INACTIVE" or "TENANT_DELETED" or "COMPANY_INACTIVE" or "EMPLOYEE_INACTIVE")
        {
            var label = string.IsNullOrWhiteSpace(serverMessage) ? normalized : serverMessage.Trim();
            return $"Crew account problem: {label}. Sync is paused. Please contact your Crew administrator.";
        }

        if (requiresSignIn)
            return "Your Crew session has expired. Sync is paused. Please sign in again.";

        return "Crew sign-in is failing (401). Sync is paused and will retry automatically.";
    }

    /// <summary>True when an HTTP failure is an auth rejection (401/expired-session).</summary>
    public static bool IsAuthFailure(int? statusCode, string? message)
    {
        if (statusCode == 401) return true;
        if (string.IsNullOrWhiteSpace(message)) return false;
        return message.IndexOf(SuspendedMessage, StringComparison.Ordinal) >= 0
            || message.IndexOf("Unauthorized. Please log in again", StringComparison.OrdinalIgnoreCase) >= 0
            || message.IndexOf("Session expired. Please log in again", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
