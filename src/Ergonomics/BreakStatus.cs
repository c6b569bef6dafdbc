/*
 * Immutable snapshot of break timing, wrist-load counters, due flags and sustained-posture
 * reminder details; the posture members are init-only and default to empty, zero or false.
 */
namespace ErgoWatchPro.Ergonomics;

public sealed record BreakStatus(
    TimeSpan ContinuousWork,
    TimeSpan NextStandBreak,
    long KeystrokesSinceWristBreak,
    double MouseMetersSinceWristBreak,
    int WristLoadScore,
    bool StandBreakDue,
    bool WristBreakDue,
    bool PostureAlertDue,
    bool BreakRegistered)
{
    public string SustainedPostureIssue { get; init; } = string.Empty;
    public TimeSpan SustainedPostureDuration { get; init; } = TimeSpan.Zero;
    public TimeSpan NextPostureReminder { get; init; } = TimeSpan.Zero;
    public bool PostureMeasurable { get; init; }
}
