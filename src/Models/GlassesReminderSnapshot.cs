/*
 * Immutable record bundling the forgotten-glasses reminder inputs; ReminderDue defaults to false
 * when callers omit it.
 */
using System;

namespace ErgoWatchPro.Models;

/// <summary>Jedan potpun snimak svih uslova za podsetnik zaboravljenih naočara.</summary>
public sealed record GlassesReminderSnapshot(
    bool ModeEnabled,
    bool CameraEstimateEnabled,
    string State,
    int EstimateScore,
    TimeSpan MissingDuration,
    bool ReminderDue = false)
{
    /// <summary>
    /// Each read builds a fresh instance with both flags off, state "DISABLED" and score 50.
    /// </summary>
    public static GlassesReminderSnapshot Disabled => new(
        ModeEnabled: false,
        CameraEstimateEnabled: false,
        State: "DISABLED",
        EstimateScore: 50,
        MissingDuration: TimeSpan.Zero,
        ReminderDue: false);
}
