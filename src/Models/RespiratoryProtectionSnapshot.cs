/*
 * Immutable record of respiratory-protection flags, state text, coverage score, missing time and
 * reminder flag.
 */
namespace ErgoWatchPro.Models;

public sealed record RespiratoryProtectionSnapshot(
    bool ModeEnabled,
    bool CameraEstimateEnabled,
    string State,
    int CoverageScore,
    TimeSpan MissingDuration,
    bool ReminderDue)
{
    /// <summary>
    /// Expression-bodied, so each access builds a new all-off, zero-valued instance.
    /// </summary>
    public static RespiratoryProtectionSnapshot Disabled => new(false, false, "DISABLED", 0, TimeSpan.Zero, false);
}
