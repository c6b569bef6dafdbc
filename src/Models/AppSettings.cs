/*
 * Holds every setting as a public get/set property, so a new instance is already a full default
 * configuration. Properties without an initializer start at false or 0, and every string property
 * has an initializer, so none of them is null in a new instance. Values are kept exactly as
 * assigned: nothing here checks ranges, whether paired limits are in order, or which names the
 * string properties hold.
 */
namespace ErgoWatchPro.Models;

/// <summary>
/// Every user setting, stored as settings.json by AppSettingsService. The defaults are the values
/// that the Options window falls back to and that the schema migrations move old files to.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Has no initializer, so a new instance reports schema 0.
    /// </summary>
    public int SettingsSchemaVersion { get; set; }
    /// <summary>
    /// Holds the text as stored. LocalizationService.NormalizeRequestedLanguage maps anything other
    /// than "es" or "en" to "auto" only when this value is passed to it.
    /// </summary>
    public string Language { get; set; } = "auto";
    public string ThemeName { get; set; } = "Purple";

    // Start and window
    public bool StartWithWindows { get; set; }
    public bool AutoStartMonitoring { get; set; } = true;
    public bool StartMinimizedToTray { get; set; }
    public int StartupDelaySeconds { get; set; } = 3;
    public bool MinimizeToTray { get; set; } = true;
    public bool CloseToTray { get; set; } = true;
    public bool PauseWhenSessionLocked { get; set; } = true;
    public bool ResumeAfterSessionUnlock { get; set; } = true;
    public bool KeepSystemAwakeWhenPresent { get; set; }
    public bool EnableDiagnosticLogging { get; set; } = true;
    public bool AutoRecoverCamera { get; set; } = true;
    public bool RememberWindowPlacement { get; set; } = true;
    /// <summary>
    /// Starts false, while MainWindowLeft and MainWindowTop start at 0, so a position of zero by
    /// itself does not tell a stored placement from none.
    /// </summary>
    public bool HasWindowPlacement { get; set; }
    public double MainWindowLeft { get; set; }
    public double MainWindowTop { get; set; }
    public double MainWindowWidth { get; set; } = 1360;
    public double MainWindowHeight { get; set; } = 860;
    public bool EnableTrayBalloonMessages { get; set; } = true;
    public bool EnableInterfaceTooltips { get; set; } = true;

    // Camera and detection
    public int CameraIndex { get; set; }
    public bool ShowCameraPreview { get; set; } = true;
    public bool MirrorCameraPreview { get; set; } = true;
    public bool EnableFastFaceTracking { get; set; } = true;
    public bool EnableEdgePresenceTolerance { get; set; } = true;
    public int PresenceGraceMilliseconds { get; set; } = 650;
    public bool UltraEcoMode { get; set; }
    /// <summary>
    /// The default "Precision" matches the suffix of one of LocalizationService's four Quality keys
    /// (UltraEco, Eco, Balanced, Precision). UltraEcoMode sits beside it as a separate bool.
    /// </summary>
    public string DetectionQualityProfile { get; set; } = "Precision";
    /// <summary>
    /// At 20 frames per second, frames are 50 ms apart.
    /// </summary>
    public int AnalysisFps { get; set; } = 20;

    // Posture
    public string PostureProfile { get; set; } = "";
    public string Sensitivity { get; set; } = "Normal";
    public bool EnableAdvancedPosture { get; set; } = true;
    public bool EnableHeadTilt { get; set; } = true;
    public bool EnableHeadPitch { get; set; } = true;
    public bool EnableHeadYaw { get; set; } = true;
    public bool EnableDistancePosture { get; set; } = true;
    public bool EnableShoulderAnalysis { get; set; } = true;
    public bool EnableNeckOffsetAnalysis { get; set; } = true;
    public bool EnableEnhancedShoulderDetection { get; set; } = true;
    public bool ShowPostureOverlay { get; set; } = true;
    public bool ShowCalibrationGuideOverlay { get; set; } = true;
    public int GuideOverlayOpacityPercent { get; set; } = 70;
    public int GuideTemplateScalePercent { get; set; } = 100;
    public int GuideShoulderWidthPercent { get; set; } = 110;
    public int PostureSmoothingWindow { get; set; } = 7;
    public int MinimumPostureConfidence { get; set; } = 65;
    public int MinimumBadPostureSeconds { get; set; } = 15;
    public int PostureReminderRepeatSeconds { get; set; } = 30;
    public int CalibrationSeconds { get; set; } = 8;

    // Calibration baseline, written by PostureAnalyzer.SaveCalibration
    public bool HasPostureCalibration { get; set; }
    /// <summary>
    /// Starts at 0, as CameraIndex does, so with the defaults both name the same device index.
    /// </summary>
    public int CalibrationCameraIndex { get; set; }
    public double CalibrationFaceWidth { get; set; }
    public double CalibrationFaceHeight { get; set; }
    public double CalibrationFaceCenterXPercent { get; set; }
    public double CalibrationFaceCenterYPercent { get; set; }
    public double CalibrationRoll { get; set; }
    public double CalibrationPitch { get; set; }
    public double CalibrationYaw { get; set; }
    public double CalibrationShoulderAngle { get; set; }
    public double CalibrationNeckOffset { get; set; }
    /// <summary>
    /// An int score. LocalizationService's CalibrationQuality text shows it as a number followed by
    /// %.
    /// </summary>
    public int CalibrationQualityScore { get; set; }

    // HUD and mini HUD
    public bool EnableErgoHud { get; set; } = true;
    public string HudMode { get; set; } = "Compact";
    public string HudCorner { get; set; } = "TopRight";
    public int HudOpacityPercent { get; set; } = 92;
    public bool HudOnlyOnDeviation { get; set; }
    public bool HudClickThrough { get; set; }
    public bool HudShowVisualLoad { get; set; } = true;
    public bool HudShowAbsenceCount { get; set; } = true;
    public bool HudShowMarkedFlexion { get; set; } = true;
    public bool HudShowPosturalMovements { get; set; } = true;
    public bool EnableMiniHud { get; set; }
    public string MiniHudCorner { get; set; } = "BottomRight";
    public int MiniHudOpacityPercent { get; set; } = 92;
    public bool MiniHudOnlyOnDeviation { get; set; }
    public bool MiniHudClickThrough { get; set; }
    public bool MiniHudFirstMinimizeHandled { get; set; }

    // Breaks
    public int BreakIntervalMinutes { get; set; } = 50;
    /// <summary>
    /// A 3-minute minimum against the 50-minute BreakIntervalMinutes default.
    /// </summary>
    public int MinimumBreakMinutes { get; set; } = 3;
    public bool EnableGuidedBreakSuggestions { get; set; } = true;
    public bool EnablePostureTips { get; set; }
    public bool EnableExerciseSuggestions { get; set; }
    public bool EnableErgonomicVoiceQuery { get; set; }
    public bool SpeakErgonomicQueryResponse { get; set; }
    public int GuidedBreakSeconds { get; set; } = 30;

    // Visual health
    public bool EnableVisualBreaks { get; set; } = true;
    /// <summary>
    /// The interval and the break length are both 20 by default, but in different units: 20 minutes
    /// between breaks, 20 seconds for each.
    /// </summary>
    public int VisualBreakIntervalMinutes { get; set; } = 20;
    public int VisualBreakSeconds { get; set; } = 20;
    public bool EnableBlinkEstimation { get; set; } = true;
    public bool EnableEyeClosureMonitoring { get; set; }
    /// <summary>
    /// 1200 ms is 1.2 s. The EyeState texts in LocalizationService also give closure times in ms.
    /// </summary>
    public int ProlongedEyeClosureMilliseconds { get; set; } = 1200;
    public bool EnableLightingAlerts { get; set; } = true;
    public bool EnableVisualLoadScore { get; set; } = true;
    public bool EnableErgoLight { get; set; } = true;
    public int VisualLoadAlertThreshold { get; set; } = 70;
    /// <summary>
    /// A lower limit of 55 and an upper limit of 220. They are independent properties, so nothing
    /// here keeps the lower one below the upper one.
    /// </summary>
    public int MinimumAmbientBrightness { get; set; } = 55;
    public int MaximumAmbientBrightness { get; set; } = 220;

    // Posture over time and presence
    public bool EnablePostureDrift { get; set; } = true;
    public int PostureDriftWindowMinutes { get; set; } = 15;
    /// <summary>
    /// A drop in points. LocalizationService's DriftDetectedValue text shows a drift as "−{0}
    /// points".
    /// </summary>
    public int PostureDriftMinimumDrop { get; set; } = 12;
    public bool EnableCorrectionLearning { get; set; } = true;
    public int PresentIdleSeconds { get; set; } = 60;
    public int AbsenceMinimumSeconds { get; set; } = 8;
    public bool EnableMarkedFlexionDetection { get; set; } = true;
    public int MarkedFlexionThresholdPercent { get; set; } = 18;
    public int MarkedFlexionMinimumSeconds { get; set; } = 3;
    public bool EnablePosturalMovementDetection { get; set; } = true;
    public int PosturalMovementThreshold { get; set; } = 9;

    // Notifications, sound and voice
    public bool EnableNotifications { get; set; } = true;
    public bool EnableSound { get; set; } = true;
    public bool EnableVoiceGuidance { get; set; } = true;
    /// <summary>
    /// Uses the same word "auto" as Language, but LocalizationService's normalization applies only
    /// to the language, not to this voice id.
    /// </summary>
    public string SpeechVoiceId { get; set; } = "auto";
    public int SpeechVolume { get; set; } = 80;
    /// <summary>
    /// Has no initializer, so the rate starts at 0, while SpeechVolume starts at 80.
    /// </summary>
    public int SpeechRate { get; set; }
    public int SpeechCooldownSeconds { get; set; } = 45;
    public string AudioCueStyle { get; set; } = "Soft";
    public bool SpeakPostureAlerts { get; set; } = true;
    public bool SpeakBreakAlerts { get; set; } = true;
    public bool SpeakVisualAlerts { get; set; } = true;
    public bool SpeakRespiratoryAlerts { get; set; } = true;
    public bool SpeakSystemStatus { get; set; } = true;
    public bool SpeakCalibrationStatus { get; set; } = true;
    public bool SpeakPositiveFeedback { get; set; } = true;
    public bool SpeakHygieneAlerts { get; set; } = true;
    public bool EnableAudioQuietHours { get; set; }
    /// <summary>
    /// Both quiet-hour bounds are "HH:mm" text, not TimeSpan. The default start, 22:00, is later
    /// than the default end, 08:00, so the default span crosses midnight and lasts 10 hours.
    /// </summary>
    public string AudioQuietHoursStart { get; set; } = "22:00";
    public string AudioQuietHoursEnd { get; set; } = "08:00";

    // Mask and glasses
    public bool EnableRespiratoryProtectionMode { get; set; }
    public bool EnableMaskCameraEstimate { get; set; }
    public int RespiratoryNoMaskSeconds { get; set; } = 12;
    public int RespiratoryReminderCooldownMinutes { get; set; } = 30;
    public bool RespiratoryShowDashboardStatus { get; set; } = true;
    public bool EnableGlassesReminder { get; set; }
    public bool EnableGlassesCameraEstimate { get; set; }
    public int GlassesMissingSeconds { get; set; } = 15;
    public int GlassesReminderCooldownMinutes { get; set; } = 30;
    public bool GlassesShowDashboardStatus { get; set; } = true;

    // Activity and history
    public bool SaveHistory { get; set; } = true;
    /// <summary>
    /// This flag and EnableMouseMonitoring match the two bool parameters of
    /// ActivityMonitor.Start(keyboard, mouse).
    /// </summary>
    public bool EnableKeyboardMonitoring { get; set; } = true;
    public bool EnableMouseMonitoring { get; set; } = true;
    public bool EnableWristBreaks { get; set; } = true;
    /// <summary>
    /// Uses the unit of ActivitySnapshot.Keystrokes, where a key held down counts once however long
    /// it auto-repeats.
    /// </summary>
    public int WristBreakAfterKeystrokes { get; set; } = 3000;
    /// <summary>
    /// An int count of metres, while ActivityMonitor sums mouse travel as a double, converting
    /// pixels through the system DPI.
    /// </summary>
    public int WristBreakAfterMouseMeters { get; set; } = 1500;
    public int WristBreakAfterMinutes { get; set; } = 30;
    public int MinimumWristBreakSeconds { get; set; } = 90;
    public bool EnableKeyboardGloveReminder { get; set; }
    /// <summary>
    /// 10 idle minutes before the reminder, and at most one reminder per 60 minutes by
    /// GloveReminderCooldownMinutes.
    /// </summary>
    public int GloveReminderIdleMinutes { get; set; } = 10;
    public int GloveReminderCooldownMinutes { get; set; } = 60;
}
