/*
 * Turns each frame's face analysis into a respiratory-protection snapshot that says whether the
 * lower face looks covered and whether a no-cover reminder is due. Update is called per frame.
 * Turning off the mode or the camera estimate, or having no person present, clears the timing
 * state and the score window. Frames with an unreliable face go through Uncertain without adding a
 * score. Reliable frames add their clamped coverage score to a 12-entry window, and the median of
 * that window is classified. A no-cover run timer and the last reminder time together decide when
 * a reminder fires.
 */
using ErgoWatchPro.Models;

namespace ErgoWatchPro.Vision;

public sealed class RespiratoryProtectionMonitor
{
    /// <summary>
    /// MinValue makes the first cooldown check pass at once. Only Reset clears it, so the cooldown
    /// survives the mode being switched off and on.
    /// </summary>
    private DateTime _lastReminderUtc = DateTime.MinValue;
    /// <summary>
    /// Start of the current continuous no-cover run; null while no run is being timed.
    /// </summary>
    private DateTime? _missingSinceUtc;
    private DateTime? _uncertainSinceUtc;
    /// <summary>
    /// Up to the 12 most recent reliable coverage scores, each clamped to 0–100, smoothed through
    /// their median.
    /// </summary>
    private readonly Queue<int> _recentCoverageScores = new();
    /// <summary>
    /// An uncertain stretch longer than this discards the no-cover run, while shorter flickers
    /// leave it running.
    /// </summary>
    private static readonly TimeSpan UncertainBridge = TimeSpan.FromSeconds(2.0);

    public void Reset()
    {
        _missingSinceUtc = null;
        _uncertainSinceUtc = null;
        _lastReminderUtc = DateTime.MinValue;
        _recentCoverageScores.Clear();
    }

    public RespiratoryProtectionSnapshot Update(
        PostureAnalysis analysis,
        AppSettings settings,
        DateTime utcNow)
    {
        if (!settings.EnableRespiratoryProtectionMode)
        {
            _missingSinceUtc = null;
            _uncertainSinceUtc = null;
            _recentCoverageScores.Clear();
            return RespiratoryProtectionSnapshot.Disabled;
        }

        if (!settings.EnableMaskCameraEstimate)
        {
            _missingSinceUtc = null;
            _uncertainSinceUtc = null;
            _recentCoverageScores.Clear();
            return new RespiratoryProtectionSnapshot(
                true, false, "MANUAL_ACTIVE", 0, TimeSpan.Zero, false);
        }

        if (!analysis.PersonDetected || analysis.State == "SIN PRESENCIA")
        {
            _missingSinceUtc = null;
            _uncertainSinceUtc = null;
            _recentCoverageScores.Clear();
            return new RespiratoryProtectionSnapshot(
                true, true, "NO_PERSON", 0, TimeSpan.Zero, false);
        }

        // Low-confidence frames report the median of earlier scores but do not add to the window.
        if (!analysis.FaceDetected || analysis.Confidence < 55 || analysis.FaceCoverEstimate == "NO_FACE")
            return Uncertain(analysis.LowerFaceCoverageScore, utcNow);

        _recentCoverageScores.Enqueue(Math.Clamp(analysis.LowerFaceCoverageScore, 0, 100));
        while (_recentCoverageScores.Count > 12)
            _recentCoverageScores.Dequeue();

        var score = MedianCoverageOr(analysis.LowerFaceCoverageScore);
        // Bands: 80 or more is covered, 64 or less is uncovered, and 65–79 is uncertain. For
        // example, a median of 72 goes to Uncertain.
        var state = score >= 80 ? "PROBABLE_COVER" : score <= 64 ? "NO_COVER" : "UNCERTAIN";
        if (state == "PROBABLE_COVER")
        {
            _missingSinceUtc = null;
            _uncertainSinceUtc = null;
            return new RespiratoryProtectionSnapshot(
                true, true, state, score, TimeSpan.Zero, false);
        }

        if (state != "NO_COVER")
            return Uncertain(score, utcNow);

        _uncertainSinceUtc = null;
        // ??= keeps the first timestamp of the run, so elapsed grows across consecutive no-cover
        // frames.
        _missingSinceUtc ??= utcNow;
        var elapsed = utcNow - _missingSinceUtc.Value;
        // Settings are clamped, so a configured 2 seconds becomes 5 and a 1-minute cooldown
        // becomes 5.
        var threshold = TimeSpan.FromSeconds(Math.Clamp(settings.RespiratoryNoMaskSeconds, 5, 120));
        var cooldown = TimeSpan.FromMinutes(Math.Clamp(settings.RespiratoryReminderCooldownMinutes, 5, 240));
        // Example: with a 30 s threshold and a 10 min cooldown, the reminder fires once 30 s into
        // a run. Later frames of the same run stay silent until 10 min after that reminder.
        bool remind = elapsed >= threshold && utcNow - _lastReminderUtc >= cooldown;
        if (remind)
            _lastReminderUtc = utcNow;

        return new RespiratoryProtectionSnapshot(
            true, true, "NO_COVER", score, elapsed, remind);
    }

    private RespiratoryProtectionSnapshot Uncertain(int fallbackScore, DateTime utcNow)
    {
        _uncertainSinceUtc ??= utcNow;
        var elapsed = utcNow - _uncertainSinceUtc.Value;
        // After a longer uncertain period the reminder timer should start again.
        if (_missingSinceUtc.HasValue && elapsed > UncertainBridge)
            _missingSinceUtc = null;

        return new RespiratoryProtectionSnapshot(
            true, true, "UNCERTAIN", MedianCoverageOr(fallbackScore), elapsed, false);
    }

    /// <summary>
    /// Median of a sorted copy of the window. For an even count it takes the upper middle, so
    /// [50,60,70,90] gives index 2, which is 70. An empty window falls back to the clamped current
    /// score.
    /// </summary>
    private int MedianCoverageOr(int fallback)
    {
        if (_recentCoverageScores.Count == 0)
            return Math.Clamp(fallback, 0, 100);
        var values = _recentCoverageScores.OrderBy(x => x).ToArray();
        return values[values.Length / 2];
    }
}
