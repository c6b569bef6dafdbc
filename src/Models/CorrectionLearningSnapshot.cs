namespace ErgoWatchPro.Models;

/// <summary>Snimak korektivnog učenja.</summary>
public sealed record CorrectionLearningSnapshot(
    long Opportunities,
    long EffectiveCorrections,
    int EffectivenessPercent,
    string LastIssue);
