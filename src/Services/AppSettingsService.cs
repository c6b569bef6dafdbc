/*
 * Stores the application's settings as indented JSON in a per-user local application data folder,
 * and keeps a backup of the last saved file. Load reads the main file first. If that fails it
 * reads the backup and copies it over the main file, and if that also fails it uses a new default
 * object. Every path ends in Normalize, which upgrades older settings step by step by
 * SettingsSchemaVersion, stamps version 14, then clamps numbers and replaces unknown option
 * strings. Save normalizes, writes a temporary file, copies the current file to the backup and
 * then moves the temporary file into place.
 */
using System;
using System.IO;
using System.Text.Json;
using ErgoWatchPro.Models;

namespace ErgoWatchPro.Services;

public sealed class AppSettingsService
{
    /// <summary>
    /// Shared by deserialization and serialization; WriteIndented only shapes the written output.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    public string SettingsDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ErgoWatchPro");
    public string SettingsPath => Path.Combine(SettingsDirectory, "settings.json");
    /// <summary>
    /// Holds the previous main file after each successful Save, and is the second source Load
    /// tries.
    /// </summary>
    private string BackupPath => Path.Combine(SettingsDirectory, "settings.backup.json");

    public AppSettings Load()
    {
        // Created even though Load only reads, so that the backup restore below has a folder to
        // copy into.
        Directory.CreateDirectory(SettingsDirectory);
        AppSettings? loaded = TryLoad(SettingsPath);
        if (loaded is not null)
        {
            return Normalize(loaded);
        }
        loaded = TryLoad(BackupPath);
        if (loaded is not null)
        {
            // Restoring the backup over the unreadable main file lets the next load succeed
            // directly. A failed copy is ignored and the loaded backup is still returned.
            try { File.Copy(BackupPath, SettingsPath, overwrite: true); } catch { }
            return Normalize(loaded);
        }
        // Neither file could be read, so defaults are used; nothing is written to disk here.
        return Normalize(new AppSettings());
    }

    /// <summary>
    /// Returns null for a missing file, for any read or parse exception (after logging it), and for
    /// JSON that is the literal null. Callers treat all three the same way.
    /// </summary>
    private static AppSettings? TryLoad(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), JsonOptions);
        }
        catch (Exception ex)
        {
            StabilityService.Log("SettingsLoad", ex);
            return null;
        }
    }

    /// <summary>
    /// Mutates and returns the same instance. Version blocks run in ascending order and add up:
    /// settings at version 3 with AnalysisFps 10 become 15 in the below-4 block, 20 in the below-7
    /// block, and stay 20 after the 2 to 30 clamp. Most value rewrites fire only when the field
    /// equals one exact number, so other values pass through unchanged.
    /// </summary>
    private static AppSettings Normalize(AppSettings s)
    {
        if (s.SettingsSchemaVersion < 2) s.Language = "auto";
        if (s.SettingsSchemaVersion < 4)
        {
            s.EnableEyeClosureMonitoring = false;
            if (s.AnalysisFps == 10) s.AnalysisFps = 15;
        }
        if (s.SettingsSchemaVersion < 5)
        {
            if (s.PresenceGraceMilliseconds == 1800) s.PresenceGraceMilliseconds = 650;
            if (s.PostureSmoothingWindow == 7) s.PostureSmoothingWindow = 5;
            if (s.AbsenceMinimumSeconds == 20) s.AbsenceMinimumSeconds = 8;
            s.EnableFastFaceTracking = true;
            s.EnableEdgePresenceTolerance = true;
        }
        if (s.SettingsSchemaVersion < 6)
        {
            s.EnableEnhancedShoulderDetection = true;
            if (s.GuideTemplateScalePercent <= 0) s.GuideTemplateScalePercent = 100;
            if (s.GuideShoulderWidthPercent <= 0) s.GuideShoulderWidthPercent = 110;
        }
        if (s.SettingsSchemaVersion < 7)
        {
            if (string.IsNullOrWhiteSpace(s.DetectionQualityProfile)) s.DetectionQualityProfile = "Precision";
            if (s.AnalysisFps == 15) s.AnalysisFps = 20;
            if (s.PostureSmoothingWindow == 5) s.PostureSmoothingWindow = 7;
            if (s.MinimumPostureConfidence == 58) s.MinimumPostureConfidence = 65;
            if (s.CalibrationSeconds == 6) s.CalibrationSeconds = 8;
        }
        if (s.SettingsSchemaVersion < 8)
        {
            if (s.MinimumBadPostureSeconds == 45) s.MinimumBadPostureSeconds = 15;
            if (s.PostureReminderRepeatSeconds <= 0) s.PostureReminderRepeatSeconds = 30;
        }
        if (s.SettingsSchemaVersion < 9)
        {
            s.EnableGlassesReminder = false;
            if (s.GlassesMissingSeconds <= 0) s.GlassesMissingSeconds = 15;
            if (s.GlassesReminderCooldownMinutes <= 0) s.GlassesReminderCooldownMinutes = 30;
        }
        if (s.SettingsSchemaVersion < 10)
        {
            s.EnableMiniHud = false;
            if (s.MiniHudOpacityPercent <= 0) s.MiniHudOpacityPercent = 92;
            if (string.IsNullOrWhiteSpace(s.MiniHudCorner)) s.MiniHudCorner = "BottomRight";
        }
        if (s.SettingsSchemaVersion < 11)
        {
            s.MiniHudFirstMinimizeHandled = false;
        }
        if (s.SettingsSchemaVersion < 13)
        {
            s.UltraEcoMode = false;
            s.KeepSystemAwakeWhenPresent = false;
            s.EnablePostureTips = false;
            s.EnableExerciseSuggestions = false;
        }
        if (s.SettingsSchemaVersion < 14)
        {
            s.EnableErgonomicVoiceQuery = false;
            s.SpeakErgonomicQueryResponse = false;
        }
        // Stamped after all upgrade blocks and before validation. A saved file therefore skips the
        // upgrades on its next load, while the clamping below still runs every time.
        s.SettingsSchemaVersion = 14;
        s.ThemeName = ThemeService.Normalize(s.ThemeName);
        s.Language = LocalizationService.NormalizeRequestedLanguage(s.Language);
        if (s.DetectionQualityProfile is not ("Precision" or "Balanced" or "Eco"))
            s.DetectionQualityProfile = "Precision";
        // Ultra eco overrides the chosen profile. Further down it also caps AnalysisFps at 5 after
        // the general clamp, so 20 becomes 5.
        if (s.UltraEcoMode) s.DetectionQualityProfile = "Eco";
        s.AnalysisFps = Math.Clamp(s.AnalysisFps, 2, 30);
        if (s.UltraEcoMode) s.AnalysisFps = Math.Min(s.AnalysisFps, 5);
        s.PresenceGraceMilliseconds = Math.Clamp(s.PresenceGraceMilliseconds, 250, 2500);
        s.PostureSmoothingWindow = Math.Clamp(s.PostureSmoothingWindow, 3, 15);
        s.MinimumPostureConfidence = Math.Clamp(s.MinimumPostureConfidence, 35, 95);
        s.CalibrationSeconds = Math.Clamp(s.CalibrationSeconds, 3, 15);
        s.MinimumBadPostureSeconds = Math.Clamp(s.MinimumBadPostureSeconds, 1, 600);
        s.PostureReminderRepeatSeconds = Math.Clamp(s.PostureReminderRepeatSeconds, 1, 600);
        s.ProlongedEyeClosureMilliseconds = Math.Clamp(s.ProlongedEyeClosureMilliseconds, 700, 5000);
        s.VisualBreakIntervalMinutes = Math.Clamp(s.VisualBreakIntervalMinutes, 5, 120);
        s.VisualBreakSeconds = Math.Clamp(s.VisualBreakSeconds, 10, 120);
        s.VisualLoadAlertThreshold = Math.Clamp(s.VisualLoadAlertThreshold, 40, 95);
        s.MinimumAmbientBrightness = Math.Clamp(s.MinimumAmbientBrightness, 0, 200);
        s.MaximumAmbientBrightness = Math.Clamp(s.MaximumAmbientBrightness, 80, 255);
        // Keeps the range non-empty: a minimum of 200 with a maximum of 150 gives 230. Because the
        // minimum is clamped to at most 200, the result never exceeds 230.
        if (s.MaximumAmbientBrightness <= s.MinimumAmbientBrightness)
        {
            s.MaximumAmbientBrightness = Math.Min(255, s.MinimumAmbientBrightness + 30);
        }
        s.HudOpacityPercent = Math.Clamp(s.HudOpacityPercent, 45, 100);
        s.MiniHudOpacityPercent = Math.Clamp(s.MiniHudOpacityPercent, 45, 100);
        if (s.MiniHudCorner is not ("TopLeft" or "TopRight" or "BottomLeft" or "BottomRight"))
            s.MiniHudCorner = "BottomRight";
        s.GuideOverlayOpacityPercent = Math.Clamp(s.GuideOverlayOpacityPercent, 25, 100);
        s.GuideTemplateScalePercent = Math.Clamp(s.GuideTemplateScalePercent, 80, 130);
        s.GuideShoulderWidthPercent = Math.Clamp(s.GuideShoulderWidthPercent, 80, 140);
        s.StartupDelaySeconds = Math.Clamp(s.StartupDelaySeconds, 0, 30);
        s.AbsenceMinimumSeconds = Math.Clamp(s.AbsenceMinimumSeconds, 3, 300);
        s.MarkedFlexionThresholdPercent = Math.Clamp(s.MarkedFlexionThresholdPercent, 8, 45);
        s.MarkedFlexionMinimumSeconds = Math.Clamp(s.MarkedFlexionMinimumSeconds, 1, 30);
        s.PosturalMovementThreshold = Math.Clamp(s.PosturalMovementThreshold, 5, 25);
        s.SpeechVolume = Math.Clamp(s.SpeechVolume, 0, 100);
        s.SpeechRate = Math.Clamp(s.SpeechRate, -10, 10);
        s.SpeechCooldownSeconds = Math.Clamp(s.SpeechCooldownSeconds, 5, 600);
        if (s.AudioCueStyle is not ("Soft" or "Standard" or "Attention" or "Minimal"))
            s.AudioCueStyle = "Soft";
        if (string.IsNullOrWhiteSpace(s.SpeechVoiceId)) s.SpeechVoiceId = "auto";
        // Any string that TimeSpan.TryParse rejects, including null or empty, resets to the
        // default time. The parsed value is discarded and a valid string is kept as written.
        if (!TimeSpan.TryParse(s.AudioQuietHoursStart, out _)) s.AudioQuietHoursStart = "22:00";
        if (!TimeSpan.TryParse(s.AudioQuietHoursEnd, out _)) s.AudioQuietHoursEnd = "08:00";
        s.RespiratoryNoMaskSeconds = Math.Clamp(s.RespiratoryNoMaskSeconds, 5, 120);
        s.RespiratoryReminderCooldownMinutes = Math.Clamp(s.RespiratoryReminderCooldownMinutes, 5, 240);
        s.GlassesMissingSeconds = Math.Clamp(s.GlassesMissingSeconds, 3, 300);
        s.GlassesReminderCooldownMinutes = Math.Clamp(s.GlassesReminderCooldownMinutes, 1, 240);
        s.GloveReminderIdleMinutes = Math.Clamp(s.GloveReminderIdleMinutes, 1, 120);
        s.GloveReminderCooldownMinutes = Math.Clamp(s.GloveReminderCooldownMinutes, 5, 480);
        // Must run before the validity check below, which would otherwise turn "Detailed" into
        // "Compact".
        if (s.HudMode == "Detailed") s.HudMode = "Pro";
        if (s.HudMode is not ("Mini" or "Compact" or "Pro")) s.HudMode = "Compact";
        return s;
    }

    /// <summary>
    /// Clears the flag and zeroes the stored baseline, and ties the empty calibration to the
    /// currently selected camera. It only edits the object and does not call Save.
    /// </summary>
    public static void ClearPostureCalibration(AppSettings settings)
    {
        settings.HasPostureCalibration = false;
        settings.CalibrationCameraIndex = settings.CameraIndex;
        settings.CalibrationFaceWidth = 0;
        settings.CalibrationRoll = 0;
        settings.CalibrationPitch = 0;
        settings.CalibrationYaw = 0;
        settings.CalibrationShoulderAngle = 0;
        settings.CalibrationNeckOffset = 0;
        settings.CalibrationQualityScore = 0;
        settings.CalibrationFaceCenterXPercent = 0;
        settings.CalibrationFaceCenterYPercent = 0;
        settings.CalibrationFaceHeight = 0;
    }

    /// <summary>
    /// The caller's object is normalized in place, so its fields may change even if writing fails.
    /// </summary>
    public void Save(AppSettings settings)
    {
        settings = Normalize(settings);
        Directory.CreateDirectory(SettingsDirectory);
        string tempPath = SettingsPath + ".tmp";
        string json = JsonSerializer.Serialize(settings, JsonOptions);
        try
        {
            File.WriteAllText(tempPath, json);
            // Copying before the move makes the backup hold the previously saved version. The
            // first save, with no existing file, creates no backup.
            if (File.Exists(SettingsPath))
            {
                File.Copy(SettingsPath, BackupPath, overwrite: true);
            }
            // Atomic replacement: either the new JSON or the last known-good
            // JSON remains on disk after a power loss/antivirus interruption.
            File.Move(tempPath, SettingsPath, overwrite: true);
        }
        catch (Exception ex)
        {
            StabilityService.Log("SettingsSave", ex);
            // Removes a leftover temporary file, ignoring cleanup errors, then rethrows the
            // original exception so the caller sees the failure.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            throw;
        }
    }
}
