/*
 * Holds the outcome of one posture check as a record of detection flags, head and shoulder
 * measurements, confidence, state text and score, with init-only presence, eye and glasses
 * details. Three computed properties classify it by comparing State with fixed labels, so
 * producers must use those exact strings. A second record reports score drift over an observed
 * window.
 */
namespace ErgoWatchPro.Models;

public sealed record PostureAnalysis(
    bool FaceDetected,
    bool EyesDetected,
    bool UpperBodyDetected,
    bool ShoulderLineDetected,
    double HeadRollDegrees,
    double HeadPitchPercent,
    double HeadYawPercent,
    double FaceScalePercent,
    double ShoulderAngleDegrees,
    double NeckOffsetPercent,
    double AmbientBrightness,
    int Confidence,
    string PrimaryIssue,
    string State,
    string Detail,
    int Score,
    int LowerFaceCoverageScore,
    string FaceCoverEstimate)
{
    public bool PersonDetected { get; init; }
    public int EyeCount { get; init; }
    public bool LeftEyeDetected { get; init; }
    public bool RightEyeDetected { get; init; }
    public string EyeReliability { get; init; } = "UNRELIABLE";
    public double FaceCenterXPercent { get; init; }
    public double FaceCenterYPercent { get; init; }
    public double ObservedFaceWidth { get; init; }
    public double ObservedFaceHeight { get; init; }
    public string PresenceEvidence { get; init; } = "NONE";
    public int PresenceConfidence { get; init; }
    public string GlassesEstimate { get; init; } = "DISABLED";
    public int GlassesScore { get; init; } = 50;
    /// <summary>
    /// Both conditions are required: a detected person or any other State leaves this false.
    /// </summary>
    public bool IsAbsent => !PersonDetected && State == "SIN PRESENCIA";
    /// <summary>
    /// True for either label, or for a detected person whose Confidence is below 45 (44 qualifies,
    /// whatever State holds).
    /// </summary>
    public bool IsLimited => State is "LIMITADA" or "COMPROBANDO PRESENCIA" ||
        (PersonDetected && Confidence < 45);
    public bool IsGood => PersonDetected && FaceDetected && State == "CORRECTA";
}

public sealed record PostureDriftSnapshot(
    bool IsDrifting,
    int ScoreDrop,
    TimeSpan ObservedWindow,
    bool AlertDue);
