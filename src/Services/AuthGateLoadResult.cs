namespace JalsaVia.Services;

/// <summary>
/// Result of reading persisted auth-gate state before uploads start.
/// </summary>
public sealed class AuthGateLoadResult
{
    public AuthGateRestoreKind Kind;
    public string? LatchedCode;
    public string? LatchedMessage;
    public DateTime? OpenUntilUtc;

    public static AuthGateLoadResult UnblockedWithProbe() => new()
    {
        Kind = AuthGateRestoreKind.UnblockedWithProbe,
    };
}
