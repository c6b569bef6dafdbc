namespace ErgoWatchPro.Vision;

/// <summary>
/// Outcome of PostureAnalyzer.Calibrate: ValidSamples of RequestedSamples frames had a face, and
/// QualityScore (0-100) rates the share of valid frames and how steady they were.
/// </summary>
public sealed record CalibrationResult(bool Success, int QualityScore, int ValidSamples, int RequestedSamples);
