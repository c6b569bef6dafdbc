/*
 * Tracks how long the user has appeared to be without glasses across successive camera analyses
 * and decides when a reminder is due. Each Update call reads the settings and the current
 * estimate, then resets or advances three timestamps and returns a snapshot. The timestamps carry
 * over between calls, so one monitor must be fed readings in time order.
 */
using ErgoWatchPro.Models;

namespace ErgoWatchPro.Vision;

public sealed class GlassesReminderMonitor
{
    /// <summary>
    /// Uncertain readings lasting up to this long keep an existing missing-glasses timer running;
    /// anything longer clears it.
    /// </summary>
    private static readonly TimeSpan UncertainBridge = TimeSpan.FromSeconds(2);
    private DateTime? _missingSinceUtc;
    /// <summary>
    /// MinValue lets the first cooldown check pass at once.
    /// </summary>
    private DateTime _lastReminderUtc = DateTime.MinValue;
    private DateTime? _uncertainSinceUtc;

    public void Reset()
    {
        _missingSinceUtc = null;
        _uncertainSinceUtc = null;
        _lastReminderUtc = DateTime.MinValue;
    }

    public GlassesReminderSnapshot Update(PostureAnalysis analysis, AppSettings settings, DateTime utcNow)
    {
        if (!settings.EnableGlassesReminder)
        {
            _missingSinceUtc = null;
            _uncertainSinceUtc = null;
            return GlassesReminderSnapshot.Disabled;
        }

        if (!settings.EnableGlassesCameraEstimate)
        {
            _missingSinceUtc = null;
            _uncertainSinceUtc = null;
            return new GlassesReminderSnapshot(true, false, "MANUAL_ACTIVE", 50, TimeSpan.Zero);
        }

        if (!analysis.PersonDetected || analysis.State == "SIN PRESENCIA")
        {
            _missingSinceUtc = null;
            _uncertainSinceUtc = null;
            return new GlassesReminderSnapshot(true, true, "NO_PERSON", analysis.GlassesScore, TimeSpan.Zero);
        }
        // Losing the face does not clear the missing timer here; Uncertain decides that based on
        // how long the uncertainty lasts.
        if (!analysis.FaceDetected || analysis.GlassesEstimate is "UNCERTAIN" or "NO_FACE" or "DISABLED")
        {
            return Uncertain(analysis.GlassesScore, utcNow);
        }

        if (analysis.GlassesEstimate == "PROBABLE_GLASSES")
        {
            _missingSinceUtc = null;
            _uncertainSinceUtc = null;
            return new GlassesReminderSnapshot(true, true, "PROBABLE_GLASSES", analysis.GlassesScore, TimeSpan.Zero);
        }

        if (analysis.GlassesEstimate != "PROBABLE_NO_GLASSES")
        {
            return Uncertain(analysis.GlassesScore, utcNow);
        }

        _uncertainSinceUtc = null;
        // The timer starts at the first no-glasses reading and keeps that earliest time across
        // later ones.
        _missingSinceUtc ??= utcNow;

        var missingFor = utcNow - _missingSinceUtc.Value;
        var missingThreshold = TimeSpan.FromSeconds(Math.Clamp(settings.GlassesMissingSeconds, 3, 300));
        var cooldown = TimeSpan.FromMinutes(Math.Clamp(settings.GlassesReminderCooldownMinutes, 1, 240));
        // Example: with a 10-second threshold and a 30-minute cooldown, a reminder fires after 10
        // seconds missing, then not again until 30 minutes later.
        var shouldRemind = missingFor >= missingThreshold && utcNow - _lastReminderUtc >= cooldown;
        if (shouldRemind) _lastReminderUtc = utcNow;

        return new GlassesReminderSnapshot(true, true, "PROBABLE_NO_GLASSES", analysis.GlassesScore, missingFor, shouldRemind);
    }

    private GlassesReminderSnapshot Uncertain(int score, DateTime utcNow)
    {
        _uncertainSinceUtc ??= utcNow;
        var uncertainFor = utcNow - _uncertainSinceUtc.Value;
        // Example: uncertain for 1.5 seconds keeps the missing timer, while 3 seconds clears it.
        if (_missingSinceUtc.HasValue && uncertainFor > UncertainBridge) _missingSinceUtc = null;
        return new GlassesReminderSnapshot(true, true, "UNCERTAIN", score, uncertainFor);
    }
}
