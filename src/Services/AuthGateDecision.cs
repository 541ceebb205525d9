/*
 * Declares two enums: a three-way gate decision and a two-way restore kind.
 */
using JalsaVia.Models;

namespace JalsaVia.Services
{
    public enum AuthGateDecision
    {
        Allow,
        Probe,
        Blocked,
    }

    public enum AuthGateRestoreKind
    {
        Blocked,
        UnblockedWithProbe,
    }
}
