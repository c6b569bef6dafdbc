/*
 * Turns a posture analysis, break status and marked-flexion snapshot into HUD text, badges and
 * colors without changing any state. Most text methods apply the same priority: an active marked
 * flexion wins, then a non-blank sustained posture issue, then presence, face and calibration
 * conditions, and finally the primary issue code. Strings come from LocalizationService keys, and
 * QualityText also reads the confidence floor from App.Settings.
 */
using System.Windows.Media;
using ErgoWatchPro.Ergonomics;
using ErgoWatchPro.Models;
using ErgoWatchPro.Services;

namespace ErgoWatchPro.Hud;

/// <summary>
/// Presentation-only interpreter for the mini and maxi HUDs.
/// </summary>
internal static class HudPresentation
{
    /// <summary>
    /// Limited and uncalibrated states count as deviations here even though ScoreIsValid rejects
    /// them; CORRECTA and the presence states do not.
    /// </summary>
    public static bool IsDeviation(PostureAnalysis posture, BreakStatus status, MarkedFlexionSnapshot flexion)
        => flexion.Active || !string.IsNullOrWhiteSpace(status.SustainedPostureIssue)
            || posture.State is "MEJORABLE" or "REVISAR POSTURA" or "DEMASIADO CERCA"
                or "LIMITADA" or "SIN CALIBRAR";

    /// <summary>
    /// A false result makes MiniBadge show a placeholder instead of a score.
    /// </summary>
    public static bool ScoreIsValid(PostureAnalysis posture)
        => posture.PersonDetected && posture.FaceDetected
           && posture.State is not ("SIN CALIBRAR" or "LIMITADA" or "COMPROBANDO PRESENCIA" or "SIN PRESENCIA");

    /// <summary>
    /// Unrecognized states are shown as their raw text rather than a localized one.
    /// </summary>
    public static string StateText(PostureAnalysis posture) => posture.State switch
    {
        "CORRECTA" => LocalizationService.T("StateCorrect"),
        "MEJORABLE" => LocalizationService.T("StateImprove"),
        "REVISAR POSTURA" => LocalizationService.T("StateReview"),
        "DEMASIADO CERCA" => LocalizationService.T("StateTooClose"),
        "SIN PRESENCIA" => LocalizationService.T("StateNoPresence"),
        "COMPROBANDO PRESENCIA" => LocalizationService.T("PresenceChecking"),
        "LIMITADA" => LocalizationService.T("StateLimited"),
        "SIN CALIBRAR" => LocalizationService.T("StateNotCalibrated"),
        _ => posture.State
    };

    public static string QualityText(PostureAnalysis posture)
    {
        if (!posture.PersonDetected)
            return posture.State == "COMPROBANDO PRESENCIA" ? LocalizationService.T("AnalysisQualityChecking") : LocalizationService.T("AnalysisQualityAbsent");
        if (!posture.FaceDetected || posture.State == "LIMITADA")
            return LocalizationService.T("AnalysisQualityLimited");
        // The configured floor is clamped to 35–95. High also needs detected eyes and confidence
        // of at least max(82, floor + 12): a floor of 60 needs 82 and a floor of 75 needs 87.
        // Confidence between the floor and that mark reads as Reliable.
        int minimum = Math.Clamp(App.Settings.MinimumPostureConfidence, 35, 95);
        if (posture.Confidence >= Math.Max(82, minimum + 12) && posture.EyesDetected)
            return LocalizationService.T("AnalysisQualityHigh");
        return posture.Confidence >= minimum
            ? LocalizationService.T("AnalysisQualityReliable")
            : LocalizationService.T("AnalysisQualityLimited");
    }

    public static string ConfidenceText(PostureAnalysis posture)
    {
        // Only a detected person with a measurable face and a state other than LIMITADA gets a
        // numeric percentage.
        if (!posture.PersonDetected)
            return posture.State == "COMPROBANDO PRESENCIA"
                ? LocalizationService.T("PresenceChecking")
                : LocalizationService.T("StateNoPresence");
        if (!posture.FaceDetected || posture.State == "LIMITADA")
            return LocalizationService.T("AnalysisQualityLimited");
        return $"{LocalizationService.T("DetectionConfidence")}: {posture.Confidence}%";
    }

    public static string Correction(PostureAnalysis posture, BreakStatus status, MarkedFlexionSnapshot flexion)
    {
        // Order matters here: a sustained issue outranks presence problems, so its correction
        // stays visible while the person is away.
        if (flexion.Active) return LocalizationService.T("MarkedFlexionCorrection");
        if (!string.IsNullOrWhiteSpace(status.SustainedPostureIssue))
            return CorrectionForIssue(status.SustainedPostureIssue);
        if (!posture.PersonDetected)
            return posture.State == "COMPROBANDO PRESENCIA" ? LocalizationService.T("CorrectionCheckingPresence") : LocalizationService.T("CorrectionNoFace");
        if (!posture.FaceDetected || posture.State == "LIMITADA")
            return LocalizationService.T("CorrectionImproveDetection");
        // SIN CALIBRAR is checked after the face test, so a frame that is both uncalibrated and
        // without a face gets the detection hint.
        if (posture.State == "SIN CALIBRAR")
            return LocalizationService.T("CorrectionCalibrate");

        return CorrectionForIssue(posture.PrimaryIssue);
    }

    /// <summary>
    /// Any code not listed, including NONE, falls to the good-posture correction.
    /// </summary>
    public static string CorrectionForIssue(string issue) => issue switch
    {
        "HEAD_TILT" => LocalizationService.T("CorrectionHeadTilt"),
        "HEAD_TILT_LEFT" => LocalizationService.T("CorrectionHeadTiltLeft"),
        "HEAD_TILT_RIGHT" => LocalizationService.T("CorrectionHeadTiltRight"),
        "HEAD_DOWN" => LocalizationService.T("CorrectionHeadDown"),
        "HEAD_UP" => LocalizationService.T("CorrectionHeadUp"),
        "HEAD_LEFT" => LocalizationService.T("CorrectionHeadLeft"),
        "HEAD_RIGHT" => LocalizationService.T("CorrectionHeadRight"),
        "TOO_CLOSE" => LocalizationService.T("CorrectionTooClose"),
        "TOO_FAR" => LocalizationService.T("CorrectionTooFar"),
        "SHOULDERS" => LocalizationService.T("CorrectionShoulders"),
        "SHOULDERS_LEFT_HIGH" => LocalizationService.T("CorrectionShouldersLeftHigh"),
        "SHOULDERS_RIGHT_HIGH" => LocalizationService.T("CorrectionShouldersRightHigh"),
        "NECK_LEFT" => LocalizationService.T("CorrectionNeckLeft"),
        "NECK_RIGHT" => LocalizationService.T("CorrectionNeckRight"),
        _ => LocalizationService.T("CorrectionGood")
    };

    /// <summary>
    /// With no sustained issue this shows a dash, and a non-measurable posture pauses the
    /// countdown. Zero or negative remaining time means the reminder is due now.
    /// </summary>
    public static string NextAlertText(BreakStatus status)
    {
        if (string.IsNullOrWhiteSpace(status.SustainedPostureIssue))
            return "--";
        if (!status.PostureMeasurable)
            return LocalizationService.T("PostureAlertPaused");
        return status.NextPostureReminder <= TimeSpan.Zero
            ? LocalizationService.T("PostureAlertNow")
            : FormatDuration(status.NextPostureReminder);
    }

    /// <summary>
    /// FormatDuration switches to hours and minutes at one hour: 90 seconds gives 01:30 and 65
    /// minutes gives 01:05.
    /// </summary>
    public static string SustainedDurationText(BreakStatus status)
        => string.IsNullOrWhiteSpace(status.SustainedPostureIssue)
            ? string.Empty
            : FormatDuration(status.SustainedPostureDuration);

    /// <summary>
    /// Unlike Correction, this shows the state label for the presence and calibration states, and
    /// CORRECTA shows the correct-state text. The last branch falls back to Correction for the
    /// remaining states, such as MEJORABLE.
    /// </summary>
    public static string MiniText(PostureAnalysis posture, BreakStatus status, MarkedFlexionSnapshot flexion)
        => flexion.Active ? LocalizationService.T("MarkedFlexionCorrection")
        : !string.IsNullOrWhiteSpace(status.SustainedPostureIssue) ? CorrectionForIssue(status.SustainedPostureIssue)
        : posture.State is "LIMITADA" or "SIN PRESENCIA" or "COMPROBANDO PRESENCIA" or "SIN CALIBRAR" ? StateText(posture)
        : posture.State == "CORRECTA" ? LocalizationService.T("StateCorrect")
        : Correction(posture, status, flexion);

    /// <summary>
    /// A sustained issue shows its duration instead of the score. While presence is being checked
    /// an ellipsis appears; otherwise a dash is shown.
    /// </summary>
    public static string MiniBadge(PostureAnalysis posture, BreakStatus status)
        => !string.IsNullOrWhiteSpace(status.SustainedPostureIssue) ? FormatDuration(status.SustainedPostureDuration)
        : ScoreIsValid(posture) ? posture.Score.ToString()
        : posture.State == "COMPROBANDO PRESENCIA" ? "…" : "--";

    /// <summary>Human-readable duration (switches to hh:mm after 1h).</summary>
    public static string FormatDuration(TimeSpan value)
        => value.TotalHours >= 1 ? value.ToString("hh\\:mm") : value.ToString("mm\\:ss");

    /// <summary>
    /// Shared color tokens by state family, returned as (Text, Pill, CardText).
    /// </summary>
    public static (Color Text, Color Pill, Color CardText) Palette(string state) => state switch
    {
        "CORRECTA" => (Color.FromRgb(45, 157, 92), Color.FromRgb(232, 247, 238), Color.FromRgb(42, 105, 67)),
        "MEJORABLE" => (Color.FromRgb(207, 134, 33), Color.FromRgb(252, 244, 226), Color.FromRgb(126, 83, 24)),
        "REVISAR POSTURA" or "DEMASIADO CERCA" => (Color.FromRgb(196, 67, 74), Color.FromRgb(252, 235, 236), Color.FromRgb(126, 45, 50)),
        "LIMITADA" or "COMPROBANDO PRESENCIA" or "SIN PRESENCIA" or "SIN CALIBRAR" => (Color.FromRgb(110, 106, 122), Color.FromRgb(239, 238, 243), Color.FromRgb(82, 79, 91)),
        _ => (Color.FromRgb(110, 86, 207), Color.FromRgb(240, 238, 248), Color.FromRgb(75, 66, 100))
    };
}
