/*
 * Estimates visual-health signals from per-frame face analysis: blinks, eye closures, break
 * timing, lighting, a visual load score and a suggested screen brightness. Update first calls
 * TrackEyes, which records when both eyes, or one side, stopped being detected and counts a blink
 * when both eyes return quickly. IsEyeGeometryReliable compares the face's current scale and
 * vertical position with the last two-eye frame, so drops caused by movement are not read as
 * closures. Update then derives closure times and an eye state, and runs separate timers for the
 * break cycle, out-of-range lighting and high visual load. Each alert has a sent flag so it fires
 * once per episode. Reset sets the break-cycle start, so it precedes the first Update.
 */
using ErgoWatchPro.Models;

namespace ErgoWatchPro.Vision;

public sealed class VisualHealthMonitor
{
    /// <summary>
    /// Timestamps of counted blinks. Update trims entries older than one minute, so Count is a
    /// per-minute rate.
    /// </summary>
    private readonly Queue<DateTime> _recentBlinks = new();
    /// <summary>
    /// Start of the current visual-break cycle. It is restarted by Reset or by an absence long
    /// enough to count as a break.
    /// </summary>
    private DateTime _visualCycleStart;
    private DateTime? _faceAbsentSince;
    private DateTime? _eyesMissingSince;
    private DateTime? _oneEyeSince;
    /// <summary>
    /// Set during a one-eye stretch in which only LeftEyeDetected is true; it feeds
    /// leftEyeClosedMs. The right-side field mirrors this.
    /// </summary>
    private DateTime? _subjectLeftEyeMissingSince;
    private DateTime? _subjectRightEyeMissingSince;
    /// <summary>
    /// Time, scale and vertical centre from the last two-eye frame. These are the reference for
    /// IsEyeGeometryReliable.
    /// </summary>
    private DateTime? _lastReliableEyeAt;
    private double _lastReliableFaceScale;
    private double _lastReliableFaceCenterY;
    private DateTime? _lightingOutOfRangeSince;
    private DateTime? _highVisualLoadSince;
    /// <summary>
    /// Stays false until two eyes have been seen after a reset, so a face first seen with missing
    /// eyes starts no closure timers.
    /// </summary>
    private bool _eyesSeen;
    /// <summary>
    /// One-shot flags that stop an alert repeating until its condition clears.
    /// </summary>
    private bool _visualAlertSent;
    private bool _lightingAlertSent;
    private bool _visualLoadAlertSent;
    private bool _eyeClosureAlertSent;
    /// <summary>
    /// Blinks counted since the last Reset; never decreases otherwise.
    /// </summary>
    private long _blinksSession;

    public void Reset(DateTime now)
    {
        _recentBlinks.Clear();
        _visualCycleStart = now;
        _faceAbsentSince = null;
        _eyesMissingSince = null;
        _oneEyeSince = null;
        _subjectLeftEyeMissingSince = null;
        _subjectRightEyeMissingSince = null;
        _lastReliableEyeAt = null;
        _lastReliableFaceScale = 0;
        _lastReliableFaceCenterY = 0;
        _lightingOutOfRangeSince = null;
        _highVisualLoadSince = null;
        _eyesSeen = false;
        _visualAlertSent = false;
        _lightingAlertSent = false;
        _visualLoadAlertSent = false;
        _eyeClosureAlertSent = false;
        _blinksSession = 0;
    }

    public VisualHealthSnapshot Update(PostureAnalysis analysis, AppSettings settings, DateTime now)
    {
        // When the face is lost or both eye features are off, the transient eye state is cleared
        // so stale timers cannot carry over to the next face.
        if ((settings.EnableBlinkEstimation || settings.EnableEyeClosureMonitoring) && analysis.FaceDetected)
            TrackEyes(analysis, now);
        else
            ResetEyeTransientState();

        // Counted only while a face is visible with zero eyes, and capped at 60 s.
        var bothEyesClosedMs = !analysis.FaceDetected || analysis.EyeCount != 0 || !_eyesMissingSince.HasValue
            ? 0
            : (int)Math.Clamp((now - _eyesMissingSince.Value).TotalMilliseconds, 0, 60_000);

        var geometryReliable = IsEyeGeometryReliable(analysis, now);
        // For example, a configured 300 ms becomes 700.
        var closureThresholdMs = Math.Clamp(settings.ProlongedEyeClosureMilliseconds, 700, 5000);
        var leftEyeClosedMs = !_subjectLeftEyeMissingSince.HasValue
            ? 0
            : (int)Math.Clamp((now - _subjectLeftEyeMissingSince.Value).TotalMilliseconds, 0, 60_000);
        var rightEyeClosedMs = !_subjectRightEyeMissingSince.HasValue
            ? 0
            : (int)Math.Clamp((now - _subjectRightEyeMissingSince.Value).TotalMilliseconds, 0, 60_000);
        var eyeClosureMs = Math.Max(bothEyesClosedMs, Math.Max(leftEyeClosedMs, rightEyeClosedMs));
        // Two eyes give OPEN. If geometry is unreliable, the state is UNRELIABLE. With one eye,
        // the side-specific timer is compared with the threshold and then with 120 ms. With no
        // eyes, the both-eye timer is compared with the threshold and then with 100 ms. Example:
        // threshold 1500 and only LeftEyeDetected true. At 1600 ms this gives
        // LEFT_EYE_CLOSED_LONG, and at 400 ms it gives LEFT_EYE_CLOSED.
        var eyeState = !analysis.PersonDetected
            ? "NO_FACE"
            : !analysis.FaceDetected
                ? "UNRELIABLE"
                : analysis.EyeCount >= 2
                    ? "OPEN"
                    : !geometryReliable ? "UNRELIABLE"
                    : analysis.EyeCount == 1
                        ? (leftEyeClosedMs >= closureThresholdMs
                            ? "LEFT_EYE_CLOSED_LONG"
                            : rightEyeClosedMs >= closureThresholdMs
                                ? "RIGHT_EYE_CLOSED_LONG"
                                : leftEyeClosedMs >= 120
                                    ? "LEFT_EYE_CLOSED"
                                    : rightEyeClosedMs >= 120
                                        ? "RIGHT_EYE_CLOSED"
                                        : "UNRELIABLE")
                        : bothEyesClosedMs >= closureThresholdMs
                            ? "CLOSED_LONG"
                            : bothEyesClosedMs >= 100
                                ? "CLOSED_ESTIMATE"
                                : "UNRELIABLE";

        // Only the first frame of a long-closure episode raises the alert. Short-closure states
        // leave the flag untouched, so flickering between short and long does not re-alert.
        var closureAlert = false;
        if (settings.EnableEyeClosureMonitoring && (eyeState == "CLOSED_LONG" || eyeState == "LEFT_EYE_CLOSED_LONG" || eyeState == "RIGHT_EYE_CLOSED_LONG"))
        {
            closureAlert = !_eyeClosureAlertSent;
            _eyeClosureAlertSent = true;
        }
        else if (eyeState == "OPEN" || eyeState == "NO_FACE" || eyeState == "UNRELIABLE")
        {
            _eyeClosureAlertSent = false;
        }

        // Absence lasting at least max(10, VisualBreakSeconds) seconds counts as a break. The
        // cycle restarts on every such frame, so elapsed is near zero when the person returns, and
        // the break and load alerts are re-armed.
        if (!analysis.PersonDetected)
        {
            _faceAbsentSince ??= now;
            if ((now - _faceAbsentSince.Value) >= TimeSpan.FromSeconds(Math.Max(10, settings.VisualBreakSeconds)))
            {
                _visualCycleStart = now;
                _visualAlertSent = false;
                _highVisualLoadSince = null;
                _visualLoadAlertSent = false;
            }
        }
        else _faceAbsentSince = null;

        // The interval is at least 1 minute and remaining is floored at zero. For example, a 20
        // min interval with 25 min elapsed leaves 0.
        var interval = TimeSpan.FromMinutes(Math.Max(1, settings.VisualBreakIntervalMinutes));
        var elapsed = now - _visualCycleStart;
        var remaining = interval - elapsed;
        if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;

        // Fires once per cycle; only a long absence or Reset re-arms it.
        var breakRecommended = settings.EnableVisualBreaks
            && analysis.PersonDetected
            && elapsed >= interval
            && !_visualAlertSent;

        if (breakRecommended)
            _visualAlertSent = true;

        string lightingState;
        if (!analysis.PersonDetected)
        {
            lightingState = "NONE";
            _lightingOutOfRangeSince = null;
            _lightingAlertSent = false;
        }
        else
        {
            // Values exactly at either bound count as OK.
            lightingState = analysis.AmbientBrightness < settings.MinimumAmbientBrightness
                ? "LOW"
                : analysis.AmbientBrightness > settings.MaximumAmbientBrightness
                    ? "HIGH"
                    : "OK";
            if (lightingState == "OK")
            {
                _lightingOutOfRangeSince = null;
                _lightingAlertSent = false;
            }
            else
            {
                _lightingOutOfRangeSince ??= now;
            }
        }

        // Requires 60 s of continuous out-of-range lighting and a visible face. Returning to OK or
        // losing the person re-arms it.
        var lightingAlert = settings.EnableLightingAlerts
            && analysis.FaceDetected
            && _lightingOutOfRangeSince.HasValue
            && (now - _lightingOutOfRangeSince.Value) >= TimeSpan.FromSeconds(60)
            && !_lightingAlertSent;

        if (lightingAlert)
            _lightingAlertSent = true;

        while (_recentBlinks.Count > 0 && (now - _recentBlinks.Peek()) > TimeSpan.FromMinutes(1))
            _recentBlinks.Dequeue();

        var blinkRate = settings.EnableBlinkEstimation ? _recentBlinks.Count : 0;
        var loadEstimate = CalculateVisualLoad(analysis, settings, elapsed, blinkRate, lightingState);
        var visualLoadPercent = loadEstimate.Score;
        var load = loadEstimate.Level;
        var mainLoadFactor = loadEstimate.Factor;
        var loadThreshold = Math.Clamp(settings.VisualLoadAlertThreshold, 40, 95);
        // The threshold is clamped to 40–95. Any frame below it restarts the 75 s timer and
        // re-arms the alert.
        if (settings.EnableVisualLoadScore && analysis.FaceDetected && visualLoadPercent >= loadThreshold)
            _highVisualLoadSince ??= now;
        else
        {
            _highVisualLoadSince = null;
            _visualLoadAlertSent = false;
        }

        var visualLoadAlert = settings.EnableVisualLoadScore
            && _highVisualLoadSince.HasValue
            && (now - _highVisualLoadSince.Value) >= TimeSpan.FromSeconds(75)
            && !_visualLoadAlertSent;

        if (visualLoadAlert)
            _visualLoadAlertSent = true;

        var suggestedBrightness = CalculateSuggestedBrightness(analysis.AmbientBrightness, now);

        return new VisualHealthSnapshot(
            _blinksSession,
            blinkRate,
            eyeState,
            eyeClosureMs,
            closureAlert,
            elapsed,
            remaining,
            breakRecommended,
            lightingState,
            lightingAlert,
            analysis.AmbientBrightness,
            visualLoadPercent,
            load,
            mainLoadFactor,
            visualLoadAlert,
            suggestedBrightness
        );
    }

    /// <summary>
    /// Adds weighted factors. TIME is elapsed over the interval (at least 5 min here) times 42,
    /// capped at 48. BLINK, after 60 s of the cycle, is 25, 17, 9 or 0 for rates of 5, 9, 13 or
    /// higher. LIGHT adds 14 and DISTANCE adds 10 or 18. Example: interval 20, elapsed 30 min gives
    /// 63, capped to 48. Adding 25 + 14 + 18 gives 105, clamped to 100, which is HIGH with TIME as
    /// the main factor.
    /// </summary>
    private static (int Score, string Level, string Factor) CalculateVisualLoad(
        PostureAnalysis analysis, AppSettings settings, TimeSpan elapsed,
        int blinkRate, string lightingState)
    {
        if (!settings.EnableVisualLoadScore || !analysis.FaceDetected)
            return (0, "NONE", "NONE");

        var score = 0;
        var factors = new List<(string Name, int Score)>();

        var interval = Math.Max(5, settings.VisualBreakIntervalMinutes);
        var timeFactor = (int)Math.Clamp(elapsed.TotalMinutes / interval * 42.0, 0, 48);
        score += timeFactor;
        factors.Add(("TIME", timeFactor));

        if (settings.EnableBlinkEstimation && elapsed >= TimeSpan.FromSeconds(60) && analysis.EyesDetected)
        {
            var blinkFactor = blinkRate <= 5 ? 25 : blinkRate <= 9 ? 17 : blinkRate <= 13 ? 9 : 0;
            score += blinkFactor;
            factors.Add(("BLINK", blinkFactor));
        }

        if (lightingState != "OK")
        {
            score += 14;
            factors.Add(("LIGHT", 14));
        }

        if (analysis.FaceScalePercent >= 118)
        {
            var distanceFactor = analysis.FaceScalePercent >= 135 ? 18 : 10;
            score += distanceFactor;
            factors.Add(("DISTANCE", distanceFactor));
        }

        score = Math.Clamp(score, 0, 100);
        var level = score >= 70 ? "HIGH" : score >= 40 ? "MODERATE" : "LOW";
        // TIME is always added, so the list is never empty. The descending sort is stable, so ties
        // keep insertion order and TIME wins over later factors.
        var mainFactor = factors.OrderByDescending(x => x.Score).FirstOrDefault().Name ?? "NONE";
        return (score, level, mainFactor);
    }

    /// <summary>
    /// Ambient brightness picks a band from 35 to 82. It is lowered by 8 when the hour of the
    /// supplied time is 21 or later, or before 7. Example: ambient 100 at hour 22 gives 58 - 8 =
    /// 50.
    /// </summary>
    private static int CalculateSuggestedBrightness(double ambientBrightness, DateTime now)
    {
        var baseBrightness = ambientBrightness < 45 ? 35
            : ambientBrightness < 85 ? 45
            : ambientBrightness < 135 ? 58
            : ambientBrightness < 190 ? 70
            : 82;

        if (now.Hour >= 21 || now.Hour < 7)
            baseBrightness -= 8;

        return Math.Clamp(baseBrightness, 25, 90);
    }

    private void TrackEyes(PostureAnalysis analysis, DateTime now)
    {
        if (!analysis.FaceDetected)
        {
            ResetEyeTransientState();
            return;
        }

        if (analysis.EyeCount >= 2)
        {
            // A blink is a zero-eye gap of 80–900 ms ending in a two-eye frame with reliable
            // geometry. Longer gaps are treated as closures, not counted.
            if (_eyesMissingSince.HasValue && _eyesSeen && IsEyeGeometryReliable(analysis, now))
            {
                var closedFor = now - _eyesMissingSince.Value;
                if (closedFor >= TimeSpan.FromMilliseconds(80) && closedFor <= TimeSpan.FromMilliseconds(900))
                {
                    _blinksSession++;
                    _recentBlinks.Enqueue(now);
                }
            }

            // A two-eye frame clears every closure timer and becomes the new geometry reference.
            _eyesMissingSince = null;
            _oneEyeSince = null;
            _subjectLeftEyeMissingSince = null;
            _subjectRightEyeMissingSince = null;
            _eyesSeen = true;
            _lastReliableEyeAt = now;
            _lastReliableFaceScale = analysis.FaceScalePercent;
            _lastReliableFaceCenterY = analysis.FaceCenterYPercent;
            _eyeClosureAlertSent = false;
            return;
        }

        // Without a prior two-eye reference, frames with missing eyes are not timed.
        if (!_eyesSeen || !_lastReliableEyeAt.HasValue)
            return;

        if (analysis.EyeCount == 1)
        {
            _oneEyeSince ??= now;
            _eyesMissingSince = null;
            if (analysis.LeftEyeDetected && !analysis.RightEyeDetected)
            {
                _subjectLeftEyeMissingSince ??= now;
                _subjectRightEyeMissingSince = null;
            }
            else if (!analysis.LeftEyeDetected && analysis.RightEyeDetected)
            {
                _subjectRightEyeMissingSince ??= now;
                _subjectLeftEyeMissingSince = null;
            }
            else
            {
                _subjectLeftEyeMissingSince = null;
                _subjectRightEyeMissingSince = null;
            }
            return;
        }

        // A face with no eyes starts the both-eye timer and clears the single-side ones.
        _eyesMissingSince ??= now;
        _oneEyeSince = null;
        _subjectLeftEyeMissingSince = null;
        _subjectRightEyeMissingSince = null;
    }

    /// <summary>
    /// Rejects a frame when there is no reference or it is older than 6 s, when face scale is
    /// outside 62–155, or when scale differs from the reference by more than 12 or the vertical
    /// centre by more than 4.5. Example: reference 100 and current 115 is rejected. Zero-eye frames
    /// pass regardless of EyeReliability.
    /// </summary>
    private bool IsEyeGeometryReliable(PostureAnalysis analysis, DateTime now)
    {
        if (!analysis.FaceDetected || !_lastReliableEyeAt.HasValue)
            return false;
        if (now - _lastReliableEyeAt.Value > TimeSpan.FromMilliseconds(6000))
            return false;
        if (analysis.FaceScalePercent is < 62 or > 155)
            return false;
        if (_lastReliableFaceScale > 0 && Math.Abs(analysis.FaceScalePercent - _lastReliableFaceScale) > 12)
            return false;
        if (_lastReliableFaceCenterY > 0 && Math.Abs(analysis.FaceCenterYPercent - _lastReliableFaceCenterY) > 4.5)
            return false;

        return analysis.EyeReliability is "HIGH" or "MEDIUM" or "CONDITIONAL" || analysis.EyeCount == 0;
    }

    /// <summary>
    /// Also clears _eyesSeen, so a fresh two-eye frame is required before closures are timed again.
    /// </summary>
    private void ResetEyeTransientState()
    {
        _eyesMissingSince = null;
        _oneEyeSince = null;
        _subjectLeftEyeMissingSince = null;
        _subjectRightEyeMissingSince = null;
        _lastReliableEyeAt = null;
        _lastReliableFaceScale = 0;
        _lastReliableFaceCenterY = 0;
        _eyesSeen = false;
        _eyeClosureAlertSent = false;
    }
}
