/*
 * Immutable record with value equality, bundling visual-health readings: blinks, eye state and
 * closure time, visual-work and break timing, lighting, a visual load score with state and factor,
 * due flags, and a suggested brightness percent.
 */
namespace ErgoWatchPro.Models;

public sealed record VisualHealthSnapshot(
    long BlinksSession,
    int BlinksPerMinute,
    string EyeState,
    int EyeClosureMilliseconds,
    bool EyeClosureAlertDue,
    TimeSpan ContinuousVisualWork,
    TimeSpan NextVisualBreak,
    bool VisualBreakDue,
    string LightingState,
    bool LightingAlertDue,
    double AmbientBrightness,
    int VisualLoadScore,
    string VisualLoadState,
    string VisualLoadFactor,
    bool VisualLoadAlertDue,
    int SuggestedBrightnessPercent);
