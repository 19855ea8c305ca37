/*
 * Lists every state a licence check can report: trial, valid, expiring, grace and expired, plus a
 * wrong machine and clock problems.
 */
namespace IxneMex.Application.Licensing;

public enum LicenseState
{
    Trial,
    TrialEnded,
    Valid,

    /// <summary>Valid, but close to its end.</summary>
    Expiring,

    /// <summary>The license has run out, but still works for a grace period.</summary>
    Grace,
    Expired,
    WrongMachine,

    /// <summary>The license starts in the future — the machine clock is off.</summary>
    NotStarted,
    ClockBack,
}
