/*
 * Turns a stream of per-frame posture analyses into a steadier reading by keeping a rolling queue
 * of recent face-detected frames and merging them. Numbers are merged with medians, flags with
 * strict-majority votes, and labels with thresholded most-frequent votes. Apply is meant to run
 * once per frame and keeps state between calls: the queue and the presence timestamps. A short
 * loss of the person within a grace period yields a transition result instead of clearing the
 * history. Timing uses DateTime.UtcNow, so grace checks depend on the real interval between calls.
 */
using ErgoWatchPro.Models;

namespace ErgoWatchPro.Vision;

public sealed class PostureStabilityFilter
{
    private readonly Queue<PostureAnalysis> _samples = new();
    /// <summary>
    /// Holds the result Apply last returned, updated on every path except the presence-transition
    /// one.
    /// </summary>
    private PostureAnalysis? _lastStable;
    /// <summary>
    /// MinValue means no person has been seen yet, so the first frame without a person is never
    /// treated as a brief dropout.
    /// </summary>
    private DateTime _lastPresenceSeenUtc = DateTime.MinValue;
    /// <summary>
    /// Stays null while a person is detected and is set on the first missing frame, so the measured
    /// gap covers the whole absence rather than just the latest frame.
    /// </summary>
    private DateTime? _presenceMissingSinceUtc;

    public void Reset()
    {
        _samples.Clear();
        _lastStable = null;
        _lastPresenceSeenUtc = DateTime.MinValue;
        _presenceMissingSinceUtc = null;
    }

    /// <summary>
    /// The requested window becomes an odd size from 3 to 15, and the grace period is clamped to
    /// between 250 and 2500 ms.
    /// </summary>
    public PostureAnalysis Apply(PostureAnalysis current, int requestedWindow, int minimumConfidence, int presenceGraceMilliseconds = 650)
    {
        var window = NormalizeWindow(requestedWindow);
        var nowUtc = DateTime.UtcNow;
        var grace = TimeSpan.FromMilliseconds(Math.Clamp(presenceGraceMilliseconds, 250, 2500));

        if (!current.PersonDetected)
        {
            _presenceMissingSinceUtc ??= nowUtc;
            // The transition result needs both conditions. With a grace of 650 ms, a person last
            // seen 400 ms ago gives a transition frame, but once the gap passes 650 ms the raw
            // frame is returned and the history is dropped.
            var saw = _lastPresenceSeenUtc != DateTime.MinValue && nowUtc - _lastPresenceSeenUtc <= grace;
            var dur = nowUtc - _presenceMissingSinceUtc.Value;
            if (saw && dur <= grace)
            {
                return current with
                {
                    PersonDetected = false,
                    Confidence = 0,
                    PrimaryIssue = "PRESENCE_TRANSITION",
                    State = "COMPROBANDO PRESENCIA",
                    Detail = "Comprobando presencia",
                    FaceCoverEstimate = "NO_FACE"
                };
            }

            // Clearing here means smoothing restarts from fresh frames when the person returns,
            // rather than mixing in frames from before the absence.
            _samples.Clear();
            _lastStable = current;
            return current;
        }

        _presenceMissingSinceUtc = null;
        _lastPresenceSeenUtc = nowUtc;

        // Frames without a face are not queued, and they also empty the queue, so face medians
        // never mix data from before a face dropout.
        if (!current.FaceDetected)
        {
            _samples.Clear();
            _lastStable = current;
            return current with
            {
                PersonDetected = true,
                State = "LIMITADA",
                PrimaryIssue = "FACE_NOT_MEASURABLE"
            };
        }

        _samples.Enqueue(current);
        while (_samples.Count > window)
        {
            _samples.Dequeue();
        }

        // The window is at least 3, so the raw frame is passed through until three face frames
        // have built up.
        if (_samples.Count < Math.Min(3, window))
        {
            _lastStable = current;
            return current;
        }

        var items = _samples.ToArray();
        // The sample count can be even before the window fills, and Math.Round rounds halves to
        // even: confidences 70, 72, 73, 80 give a median of 72.5, which becomes 72.
        var medianConfidence = (int)Math.Round(Median(items.Select(x => (double)x.Confidence)));
        var state = StableState(items, current.State, minimumConfidence, medianConfidence);
        var issue = StableIssue(items, current.PrimaryIssue);

        // Detail always comes from the newest frame, while the initializer fills the remaining
        // fields from the same window.
        var stable = new PostureAnalysis(
            true,
            Majority(items, x => x.EyesDetected),
            Majority(items, x => x.UpperBodyDetected),
            Majority(items, x => x.ShoulderLineDetected),
            Median(items.Select(x => x.HeadRollDegrees)),
            Median(items.Select(x => x.HeadPitchPercent)),
            Median(items.Select(x => x.HeadYawPercent)),
            Median(items.Select(x => x.FaceScalePercent)),
            Median(items.Select(x => x.ShoulderAngleDegrees)),
            Median(items.Select(x => x.NeckOffsetPercent)),
            Median(items.Select(x => x.AmbientBrightness)),
            medianConfidence,
            issue,
            state,
            current.Detail,
            (int)Math.Round(Median(items.Select(x => (double)x.Score))),
            (int)Math.Round(Median(items.Select(x => (double)x.LowerFaceCoverageScore))),
            StableCoverEstimate(items, current.FaceCoverEstimate))
        {
            PersonDetected = true,
            EyeCount = (int)Math.Round(Median(items.Select(x => (double)x.EyeCount))),
            LeftEyeDetected = Majority(items, x => x.LeftEyeDetected),
            RightEyeDetected = Majority(items, x => x.RightEyeDetected),
            EyeReliability = StableEyeReliability(items, current.EyeReliability),
            FaceCenterXPercent = Median(items.Select(x => x.FaceCenterXPercent)),
            FaceCenterYPercent = Median(items.Select(x => x.FaceCenterYPercent)),
            ObservedFaceWidth = Median(items.Select(x => x.ObservedFaceWidth)),
            ObservedFaceHeight = Median(items.Select(x => x.ObservedFaceHeight)),
            PresenceEvidence = StablePresenceEvidence(items, current.PresenceEvidence),
            PresenceConfidence = (int)Math.Round(Median(items.Select(x => (double)x.PresenceConfidence))),
            GlassesEstimate = StableGlassesEstimate(items, current.GlassesEstimate),
            GlassesScore = (int)Math.Round(Median(items.Select(x => (double)x.GlassesScore)))
        };

        _lastStable = stable;
        return stable;
    }

    /// <summary>
    /// An odd window gives a full queue a real middle sample: 4 becomes 5, 20 becomes 15 and 1
    /// becomes 3.
    /// </summary>
    private static int NormalizeWindow(int requested)
    {
        var clamped = Math.Clamp(requested, 3, 15);
        return clamped % 2 == 0 ? clamped + 1 : clamped;
    }

    private static bool Majority(PostureAnalysis[] items, Func<PostureAnalysis, bool> selector)
    {
        // More than half is needed, so a tie fails: 5 items need 3 and 4 items also need 3.
        return items.Count(selector) >= (items.Length / 2 + 1);
    }

    /// <summary>
    /// A median confidence below the minimum forces LIMITADA. Otherwise, because majority means
    /// more than half, at most one label can reach it. If none does, the newest frame's state is
    /// kept.
    /// </summary>
    private static string StableState(PostureAnalysis[] items, string fallback, int minimumConfidence, int confidence)
    {
        if (confidence < minimumConfidence)
        {
            return "LIMITADA";
        }

        var majority = items.Length / 2 + 1;

        if (items.Count(x => x.State == "DEMASIADO CERCA") >= majority)
        {
            return "DEMASIADO CERCA";
        }

        if (items.Count(x => x.State == "REVISAR POSTURA") >= majority)
        {
            return "REVISAR POSTURA";
        }

        if (items.Count(x => x.State == "MEJORABLE") >= majority)
        {
            return "MEJORABLE";
        }

        if (items.Count(x => x.State == "CORRECTA") >= majority)
        {
            return "CORRECTA";
        }

        if (items.Count(x => x.State == "SIN CALIBRAR") >= majority)
        {
            return "SIN CALIBRAR";
        }

        if (items.Count(x => x.State == "LIMITADA") >= majority)
        {
            return "LIMITADA";
        }

        return fallback;
    }

    private static string StablePresenceEvidence(PostureAnalysis[] items, string fallback)
    {
        // There is no count threshold here. On a tie, GroupBy keeps first-seen order and
        // OrderByDescending is stable, so the label seen first in the queue (the oldest) wins.
        var result = items
            .Where(x => !string.IsNullOrWhiteSpace(x.PresenceEvidence) && x.PresenceEvidence != "NONE")
            .GroupBy(x => x.PresenceEvidence)
            .OrderByDescending(g => g.Count())
            .FirstOrDefault();

        return result?.Key ?? fallback;
    }

    private static string StableGlassesEstimate(PostureAnalysis[] items, string fallback)
    {
        var result = items
            .Where(x => x.GlassesEstimate is not ("NO_FACE" or "DISABLED"))
            .GroupBy(x => x.GlassesEstimate)
            .OrderByDescending(g => g.Count())
            .FirstOrDefault();

        // Needs at least max(2, n/2) matching frames: 2 of 5, or 3 of 7.
        if (result is null || result.Count() < Math.Max(2, items.Length / 2))
        {
            return fallback;
        }

        return result.Key;
    }

    private static string StableEyeReliability(PostureAnalysis[] items, string fallback)
    {
        // Unlike the other label votes, no values are excluded before counting.
        var result = items
            .GroupBy(x => x.EyeReliability)
            .OrderByDescending(g => g.Count())
            .FirstOrDefault();

        if (result is null || result.Count() < Math.Max(2, items.Length / 2))
        {
            return fallback;
        }

        return result.Key;
    }

    private static string StableCoverEstimate(PostureAnalysis[] items, string fallback)
    {
        var result = items
            .Where(x => x.FaceCoverEstimate != "NO_FACE")
            .GroupBy(x => x.FaceCoverEstimate)
            .OrderByDescending(g => g.Count())
            .FirstOrDefault();

        // Stricter than the glasses vote, because it needs a true majority: 3 of 5 and 4 of 7.
        if (result is null || result.Count() < Math.Max(2, items.Length / 2 + 1))
        {
            return fallback;
        }

        return result.Key;
    }

    private static string StableIssue(PostureAnalysis[] items, string fallback)
    {
        var result = items
            .Where(x => x.PrimaryIssue is not ("NONE" or "LOW_CONFIDENCE"))
            .GroupBy(x => x.PrimaryIssue)
            .OrderByDescending(g => g.Count())
            .FirstOrDefault();

        // Looser than the other votes, needing max(2, n/3) frames: 2 of 5 and 3 of 9.
        if (result is null || result.Count() < Math.Max(2, items.Length / 3))
        {
            return fallback;
        }

        return result.Key;
    }

    /// <summary>
    /// Sorts a copy of the values. An empty input gives 0, and an even count averages the two
    /// middle values, so 1, 3, 4, 9 gives 3.5.
    /// </summary>
    internal static double Median(IEnumerable<double> source)
    {
        var array = source.OrderBy(x => x).ToArray();
        if (array.Length == 0)
        {
            return 0;
        }

        var middle = array.Length / 2;
        return array.Length % 2 == 1
            ? array[middle]
            : (array[middle - 1] + array[middle]) / 2d;
    }
}
