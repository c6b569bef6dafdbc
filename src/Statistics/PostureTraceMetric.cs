/*
 * Accumulates time, episode count, longest episode and weighted sums for one posture measure, and
 * derives the averages when they are read. Each average divides a weighted sum by its matching
 * seconds and returns 0 when those seconds are zero or negative.
 */
using System;

namespace ErgoWatchPro.Statistics;

/// <summary>One aggregated postural tension line.</summary>
public sealed class PostureTraceMetric
{
    public double TotalSeconds { get; set; }
    public int Episodes { get; set; }
    public double LongestEpisodeSeconds { get; set; }
    public double ConfidenceWeightedSeconds { get; set; }
    public double MagnitudeWeightedSeconds { get; set; }
    public double MagnitudeSampleSeconds { get; set; }
    public double MaximumMagnitude { get; set; }

    /// <summary>
    /// Rounded to an integer: 300 weighted seconds over 10 seconds gives 30. Divides by
    /// TotalSeconds, while AverageMagnitude divides by MagnitudeSampleSeconds.
    /// </summary>
    public int AverageConfidence =>
        TotalSeconds <= 0 ? 0 : (int)Math.Round(ConfidenceWeightedSeconds / TotalSeconds);
    public double AverageMagnitude =>
        MagnitudeSampleSeconds <= 0 ? 0 : MagnitudeWeightedSeconds / MagnitudeSampleSeconds;

    public PostureTraceMetric Clone() => new()
    {
        TotalSeconds = TotalSeconds,
        Episodes = Episodes,
        LongestEpisodeSeconds = LongestEpisodeSeconds,
        ConfidenceWeightedSeconds = ConfidenceWeightedSeconds,
        MagnitudeWeightedSeconds = MagnitudeWeightedSeconds,
        MagnitudeSampleSeconds = MagnitudeSampleSeconds,
        MaximumMagnitude = MaximumMagnitude
    };
}
