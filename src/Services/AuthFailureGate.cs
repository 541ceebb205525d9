namespace JalsaVia.Services;

/// <summary>
/// Process-wide gate that stops repeated token-refresh attempts after terminal HTTP 401s.
/// After the first auth rejection this gate opens and suspends automatic refreshes and
/// uploads; once the backoff window has elapsed a single probe is allowed, and a
/// successful sign-in closes the gate.
///
/// State machine:
///   closed -> open           on the first rejection
///   open   -> open           on a probe or elapsed-window attempt that re-401s
///                            (backoff doubles, capped at <see cref="DefaultMaxBackoff"/>)
///   open   -> sign-in needed once a rejection that requires sign-in has been observed;
///                            backoff pins to the cap. A later recoverable 401 never
///                            downgrades it back to recoverable.
///   open   -> closed         on a successful login
/// </summary>
public sealed class AuthFailureGate
{
    public static readonly TimeSpan DefaultInitialBackoff = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan DefaultMaxBackoff = TimeSpan.FromHours(6);

    private readonly Func<DateTime> _utcNow;
    private readonly TimeSpan _initialBackoff;
    private readonly TimeSpan _maxBackoff;
    private readonly object _lock = new();

    private bool _open;            // suspended after a 401
    private bool _probeInFlight;   // one in-flight probe at a time while open
    private int _consecutiveFailures;
    private TimeSpan _currentBackoff;
    private DateTime _openUntilUtc; // no probe before this instant
    private bool _requiresSignIn;  // permanent until a successful login
    private bool _notified;        // one user-facing notice until the next successful login

    public AuthFailureGate(
        Func<DateTime>? utcNow = null,
        TimeSpan? initialBackoff = null,
        TimeSpan? maxBackoff = null)
    {
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        _initialBackoff = initialBackoff ?? DefaultInitialBackoff;
        _maxBackoff = maxBackoff ?? DefaultMaxBackoff;
        if (_initialBackoff <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(initialBackoff));
        if (_maxBackoff < _initialBackoff) throw new ArgumentOutOfRangeException(nameof(maxBackoff));
    }

    /// <summary>True while the gate is open after an auth rejection.</summary>
    public bool IsOpen
    {
        get { lock (_lock) return _open; }
    }

    /// <summary>True while outbound work must not run: gate open and no allowed probe now.</summary>
    public bool IsSuspended
    {
        get
        {
            lock (_lock)
                return _open && (_probeInFlight || _utcNow() < _openUntilUtc);
        }
    }

    /// <summary>True when only a new sign-in can clear the gate.</summary>
    public bool RequiresSignIn
    {
        get { lock (_lock) return _requiresSignIn; }
    }

    public int ConsecutiveFailures
    {
        get { lock (_lock) return _consecutiveFailures; }
    }

    public TimeSpan CurrentBackoff
    {
        get { lock (_lock) return _open ? _currentBackoff : TimeSpan.Zero; }
    }

    /// <summary>Earliest UTC instant a probe is allowed; null while closed.</summary>
    public DateTime? NextAttemptUtc
    {
        get
        {
            lock (_lock)
                return _open ? _openUntilUtc : null;
        }
    }

    /// <summary>
    /// Decides whether an outbound upload/refresh may proceed. Closed gate ->
    /// <see cref="AuthGateDecision.Allow"/>. Open gate -> <see cref="AuthGateDecision.Probe"/>
    /// only for the first caller after the backoff window elapsed (the probe itself); all
    /// other callers are <see cref="AuthGateDecision.Blocked"/>.
    /// </summary>
    public AuthGateDecision TryAcquire()
    {
        lock (_lock)
        {
            if (!_open) return AuthGateDecision.Allow;
            if (_probeInFlight) return AuthGateDecision.Blocked;
            if (_utcNow() < _openUntilUtc) return AuthGateDecision.Blocked;
            _probeInFlight = true;
            return AuthGateDecision.Probe;
        }
    }

    /// <summary>Successful login: full reset so sync resumes immediately.</summary>
    public void RecordSuccess()
    {
        lock (_lock)
        {
            _open = false;
            _probeInFlight = false;
            _consecutiveFailures = 0;
            _currentBackoff = TimeSpan.Zero;
            _requiresSignIn = false;
            _notified = false;
        }
    }

    /// <summary>
    /// A 401 was observed. Opens the gate on the first occurrence, otherwise records a
    /// failure (growing the backoff). A recoverable 401 (requiresSignIn=false) never downgrades
    /// an existing requires-sign-in latch back to the recoverable backoff. Returns true
    /// when the caller should emit a user-facing notice (at most once until the next login).
    /// </summary>
    public bool RecordAuthFailure(bool requiresSignIn)
    {
        lock (_lock)
        {
            var now = _utcNow();
            bool countsAsFailure = _probeInFlight || now >= _openUntilUtc;
            _probeInFlight = false;

            if (requiresSignIn) _requiresSignIn = true;

            if (!_open)
            {
                _open = true;
                _consecutiveFailures = 1;
                _currentBackoff = _requiresSignIn ? _maxBackoff : _initialBackoff;
                _openUntilUtc = now + _currentBackoff;
            }
            else if (countsAsFailure)
            {
                _consecutiveFailures++;
                var doubled = TimeSpan.FromTicks(Math.Min(_currentBackoff.Ticks * 2, _maxBackoff.Ticks));
                _currentBackoff = _requiresSignIn ? _maxBackoff : doubled;
                _openUntilUtc = now + _currentBackoff;
            }
            else if (_requiresSignIn && _currentBackoff < _maxBackoff)
            {
                // A failure arrived while the gate was already open: keep the count flat,
                // but promote an already-open recoverable gate to sign-in-only.
                _currentBackoff = _maxBackoff;
                _openUntilUtc = now + _currentBackoff;
            }

            if (!_requiresSignIn) return false;
            if (_notified) return false;
            _notified = true;
            return true;
        }
    }

    /// <summary>Releases a probe that never reached a decisive auth answer (network/server
    /// error) so the next attempt is not deadlocked as "probe in flight".</summary>
    public void ReleaseProbe()
    {
        lock (_lock)
        {
            _probeInFlight = false;
        }
    }

    /// <summary>
    /// Restores a persisted sign-in-needed gate across a restart without a new network 401.
    /// The gate opens with the maximum backoff until <paramref name="openUntilUtc"/> (or now
    /// plus the maximum backoff when none was persisted), and no new notice is raised.
    /// </summary>
    public void RestoreSignInNeeded(DateTime? openUntilUtc)
    {
        lock (_lock)
        {
            var now = _utcNow();
            var until = openUntilUtc ?? (now + _maxBackoff);
            // Unspecified is assumed UTC; everything else converts.
            until = until.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(until, DateTimeKind.Utc)
                : until.ToUniversalTime();
            _open = true;
            _probeInFlight = false;
            _requiresSignIn = true;
            _notified = true; // restored from disk: do not re-notify until a new sign-in
            if (_consecutiveFailures < 1) _consecutiveFailures = 1;
            _currentBackoff = _maxBackoff;
            _openUntilUtc = until;
        }
    }

    /// <summary>Alias for <see cref="RecordSuccess"/>.</summary>
    public void Reset() => RecordSuccess();
}
