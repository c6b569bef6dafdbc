/*
 * Accumulates one day's monitoring totals. These are seconds spent in each posture, detection,
 * eye, face-cover and glasses state, input and event counts, and running sum/count pairs for
 * scores. The computed properties turn these raw totals into averages, percentages and TimeSpans.
 * Each one returns 0 instead of dividing when its denominator is zero or negative. The state
 * dictionaries use case-insensitive keys, so the same state name in different casing accumulates
 * into one entry.
 */
namespace ErgoWatchPro.Statistics;

public sealed class DailyStatistics
{
    public DateTime Date { get; set; } = DateTime.Today;
    /// <summary>
    /// Lookups in StatePercent go through this same ordinal case-insensitive comparer, so "correct"
    /// finds a total stored under "CORRECT".
    /// </summary>
    public Dictionary<string, double> PostureStateSeconds { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public double MonitoringSeconds { get; set; }
    public double CorrectPostureSeconds { get; set; }
    public double ImprovePostureSeconds { get; set; }
    public double BadPostureSeconds { get; set; }
    public double NoPresenceSeconds { get; set; }
    public double LimitedDetectionSeconds { get; set; }
    public double LowLightSeconds { get; set; }
    public double HighLightSeconds { get; set; }

    public long Keystrokes { get; set; }
    public long MouseClicks { get; set; }
    public long ScrollSteps { get; set; }
    public double MouseMeters { get; set; }
    public int BreaksDetected { get; set; }
    public long BlinksDetected { get; set; }
    public double MaxContinuousWorkSeconds { get; set; }
    /// <summary>
    /// PostureScoreSum and PostureSamples form a sum/count pair read together by
    /// AveragePostureScore, so each sample must add to both.
    /// </summary>
    public double PostureScoreSum { get; set; }
    public long PostureSamples { get; set; }
    public Dictionary<string, PostureTraceMetric> PostureIssueTrace { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, double> DetectionTraceSeconds { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, double> EyeStateSeconds { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, double> FaceCoverStateSeconds { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, double> GlassesStateSeconds { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public double HeadIssueSeconds { get; set; }
    public double NeckIssueSeconds { get; set; }
    public double ShoulderIssueSeconds { get; set; }
    public double DistanceIssueSeconds { get; set; }
    public double HighVisualLoadSeconds { get; set; }
    /// <summary>
    /// Sum/count pair for AverageVisualLoadScore, kept the same way as the posture pair.
    /// </summary>
    public double VisualLoadScoreSum { get; set; }
    public long VisualLoadSamples { get; set; }
    public int PostureDriftEvents { get; set; }
    public long CorrectionOpportunities { get; set; }
    public long EffectiveCorrections { get; set; }
    public int AbsenceEvents { get; set; }
    public double VerifiedAbsenceSeconds { get; set; }
    public double LongestAbsenceSeconds { get; set; }
    public int MarkedFlexionEvents { get; set; }
    public double MarkedFlexionSeconds { get; set; }
    public int PosturalMovementEvents { get; set; }
    public int HeadTurnMovements { get; set; }
    public int LateralTiltMovements { get; set; }
    public int GlassesReminderEvents { get; set; }

    /// <summary>
    /// Math.Round rounds midpoints to even, so a sum of 1850 over 20 samples gives 92.5, which
    /// becomes 92.
    /// </summary>
    public int AveragePostureScore => PostureSamples > 0 ? (int)Math.Round(PostureScoreSum / PostureSamples) : 0;
    public int AverageVisualLoadScore => VisualLoadSamples > 0 ? (int)Math.Round(VisualLoadScoreSum / VisualLoadSamples) : 0;
    /// <summary>
    /// The 100d forces floating division before rounding, so 7 effective corrections out of 9
    /// opportunities give 700/9 = 77.8, reported as 78.
    /// </summary>
    public int CorrectionEffectivenessPercent =>
        CorrectionOpportunities > 0
            ? (int)Math.Round(EffectiveCorrections * 100d / CorrectionOpportunities)
            : 0;

    /// <summary>
    /// Time in which posture could actually be judged. Example: 3600 monitored minus 600 absent
    /// minus 300 limited gives 2700. It is floored at 0 if the subtracted totals exceed the
    /// monitored time.
    /// </summary>
    public double ValidPostureSeconds =>
        Math.Max(0, MonitoringSeconds - NoPresenceSeconds - LimitedDetectionSeconds);

    /// <summary>
    /// With the numbers above, 2700 / 3600 * 100 gives 75 percent coverage.
    /// </summary>
    public double AnalysisCoveragePercent =>
        MonitoringSeconds <= 0 ? 0 : ValidPostureSeconds / MonitoringSeconds * 100;

    public double LimitedDetectionPercent =>
        MonitoringSeconds <= 0 ? 0 : LimitedDetectionSeconds / MonitoringSeconds * 100;

    public double NoPresencePercent =>
        MonitoringSeconds <= 0 ? 0 : NoPresenceSeconds / MonitoringSeconds * 100;

    /// <summary>
    /// Divides by valid time rather than monitored time, so absence and poor detection do not lower
    /// the score. Example: 2160 correct seconds of 2700 valid gives 80.
    /// </summary>
    public double PostureGoodPercent =>
        ValidPostureSeconds <= 0 ? 0 : CorrectPostureSeconds / ValidPostureSeconds * 100;

    /// <summary>
    /// Negative second totals are clamped to zero before conversion.
    /// </summary>
    public TimeSpan MonitoringTime => TimeSpan.FromSeconds(Math.Max(0, MonitoringSeconds));
    public TimeSpan MaxContinuousWork => TimeSpan.FromSeconds(Math.Max(0, MaxContinuousWorkSeconds));
    public TimeSpan VerifiedAbsenceTime => TimeSpan.FromSeconds(Math.Max(0, VerifiedAbsenceSeconds));
    public TimeSpan LongestAbsence => TimeSpan.FromSeconds(Math.Max(0, LongestAbsenceSeconds));

    /// <summary>
    /// Unlike PostureGoodPercent, this divides by all monitored time. A state with no entry yields
    /// 0.
    /// </summary>
    public double StatePercent(string state)
    {
        if (MonitoringSeconds <= 0) return 0;
        return PostureStateSeconds.TryGetValue(state, out var value) ? value * 100 / MonitoringSeconds : 0;
    }
}
