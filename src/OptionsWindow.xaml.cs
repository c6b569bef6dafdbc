/*
 * Options dialog that copies the shared App.Settings into its controls, lets the user edit and try
 * them, and writes them back only when Save is pressed. The constructor fills the voice list,
 * loads values through LoadSettings while _loading is true, then refreshes the percentage and
 * audio labels. Change handlers check _loading, so loading values into controls does not trigger
 * quality presets, checkbox pairing or previews. Language and theme are previewed live and put
 * back in OnClosed unless Save set DialogResult to true. A calibration reset is only recorded as a
 * pending flag and applied inside Save, while deleting local data runs at once through a delegate
 * supplied by the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ErgoWatchPro.Models;
using ErgoWatchPro.Services;
using OpenCvSharp;

namespace ErgoWatchPro;

public partial class OptionsWindow : System.Windows.Window
{
    /// <summary>
    /// Set by the reset-calibration button and read only by Save, which then clears the stored
    /// calibration. Restore-defaults and a successful delete both clear it again, so Cancel or
    /// closing the window drops the request.
    /// </summary>
    private bool _resetCalibrationRequested;
    /// <summary>
    /// Starts true so that selection, check and slider events raised while InitializeComponent and
    /// LoadSettings fill the controls are ignored. Restore-defaults sets it again around its own
    /// LoadSettings call.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Captured when the window is built, before any theme preview runs. OnClosed reapplies it when
    /// the window closes without Save.
    /// </summary>
    private readonly string _originalTheme = App.Settings.ThemeName;
    /// <summary>
    /// Supplied by the caller and run only after the two confirmations in
    /// DeleteLocalDataButton_Click. When it is null, that handler shows the failure message
    /// instead.
    /// </summary>
    private readonly Action? _clearLocalDataAction;

    /// <summary>
    /// The order matters: voices must be in SpeechVoiceCombo before LoadSettings, or SelectByTag
    /// could not find the saved voice id and would fall back to the automatic entry. Speech
    /// controls are disabled before loading, so a saved voice-guidance choice is still shown but
    /// cannot be changed on a machine without speech.
    /// </summary>
    public OptionsWindow(Action? clearLocalDataAction = null)
    {
        _clearLocalDataAction = clearLocalDataAction;
        InitializeComponent();
        PopulateVoices();
        if (!AudioService.IsSpeechAvailable())
        {
            VoiceGuidanceCheck.IsEnabled = false;
            SpeechVoiceCombo.IsEnabled = false;
            TestVoiceButton.IsEnabled = false;
        }
        LoadSettings();
        // Cleared only after all values are loaded. Every event raised up to this point was
        // ignored by the handlers, which is why the labels below are filled in explicitly.
        _loading = false;
        UpdateHudOpacityLabel();
        UpdateMiniHudOpacityLabel();
        UpdateGuideOpacityLabel();
        // These two labels show the stored setting rather than the slider position.
        // Restore-defaults reads them from the sliders instead.
        GuideTemplateScaleValue.Text = $"{App.Settings.GuideTemplateScalePercent}%";
        GuideShoulderWidthValue.Text = $"{App.Settings.GuideShoulderWidthPercent}%";
        UpdateAudioLabels();

        // Deferred to Loaded so that ApplyTooltips runs on a window whose controls are fully
        // built. It uses the saved tooltip preference, not the checkbox state.
        Loaded += (_, _) => UiPreferenceService.ApplyTooltips(this, App.Settings.EnableInterfaceTooltips);
    }

    /// <summary>
    /// Copies every field of an AppSettings object into its control. With no argument it reads
    /// App.Settings; restore-defaults passes a fresh AppSettings, so only the controls change and
    /// nothing is saved. Numbers go into text boxes as plain strings, and combo boxes are matched
    /// by tag. Callers must have _loading set, or handlers such as
    /// DetectionQualityCombo_SelectionChanged would overwrite values loaded a few lines earlier.
    /// </summary>
    private void LoadSettings(AppSettings? settings = null)
    {
        var source = settings ?? App.Settings;
        StartWithWindowsCheck.IsChecked = source.StartWithWindows;
        AutoStartMonitoringCheck.IsChecked = source.AutoStartMonitoring;
        StartMinimizedCheck.IsChecked = source.StartMinimizedToTray;
        MinimizeToTrayCheck.IsChecked = source.MinimizeToTray;
        CloseToTrayCheck.IsChecked = source.CloseToTray;
        PauseWhenLockedCheck.IsChecked = source.PauseWhenSessionLocked;
        ResumeAfterUnlockCheck.IsChecked = source.ResumeAfterSessionUnlock;
        KeepAwakeWhenPresentCheck.IsChecked = source.KeepSystemAwakeWhenPresent;
        DiagnosticLoggingCheck.IsChecked = source.EnableDiagnosticLogging;
        AutoRecoverCameraCheck.IsChecked = source.AutoRecoverCamera;
        RememberWindowPlacementCheck.IsChecked = source.RememberWindowPlacement;
        TrayBalloonMessagesCheck.IsChecked = source.EnableTrayBalloonMessages;
        InterfaceTooltipsCheck.IsChecked = source.EnableInterfaceTooltips;
        ShowPreviewCheck.IsChecked = source.ShowCameraPreview;
        MirrorPreviewCheck.IsChecked = source.MirrorCameraPreview;
        FastFaceTrackingCheck.IsChecked = source.EnableFastFaceTracking;
        EdgePresenceToleranceCheck.IsChecked = source.EnableEdgePresenceTolerance;
        PresenceGraceText.Text = source.PresenceGraceMilliseconds.ToString();
        AdvancedPostureCheck.IsChecked = source.EnableAdvancedPosture;
        HeadTiltCheck.IsChecked = source.EnableHeadTilt;
        HeadPitchCheck.IsChecked = source.EnableHeadPitch;
        HeadYawCheck.IsChecked = source.EnableHeadYaw;
        DistancePostureCheck.IsChecked = source.EnableDistancePosture;
        ShoulderAnalysisCheck.IsChecked = source.EnableShoulderAnalysis;
        NeckAnalysisCheck.IsChecked = source.EnableNeckOffsetAnalysis;
        PostureOverlayCheck.IsChecked = source.ShowPostureOverlay;
        CalibrationGuideOverlayCheck.IsChecked = source.ShowCalibrationGuideOverlay;
        GuideOverlayOpacitySlider.Value = source.GuideOverlayOpacityPercent;
        GuideTemplateScaleSlider.Value = source.GuideTemplateScalePercent;
        GuideShoulderWidthSlider.Value = source.GuideShoulderWidthPercent;
        EnhancedShoulderDetectionCheck.IsChecked = source.EnableEnhancedShoulderDetection;
        EnableHudCheck.IsChecked = source.EnableErgoHud;
        HudOnlyDeviationCheck.IsChecked = source.HudOnlyOnDeviation;
        HudClickThroughCheck.IsChecked = source.HudClickThrough;
        HudOpacitySlider.Value = source.HudOpacityPercent;
        HudShowVisualLoadCheck.IsChecked = source.HudShowVisualLoad;
        HudShowAbsenceCheck.IsChecked = source.HudShowAbsenceCount;
        HudShowFlexionCheck.IsChecked = source.HudShowMarkedFlexion;
        HudShowMovementCheck.IsChecked = source.HudShowPosturalMovements;
        EnableMiniHudCheck.IsChecked = source.EnableMiniHud;
        MiniHudOnlyDeviationCheck.IsChecked = source.MiniHudOnlyOnDeviation;
        MiniHudClickThroughCheck.IsChecked = source.MiniHudClickThrough;
        MiniHudOpacitySlider.Value = source.MiniHudOpacityPercent;
        VisualBreaksCheck.IsChecked = source.EnableVisualBreaks;
        BlinkEstimationCheck.IsChecked = source.EnableBlinkEstimation;
        EyeClosureMonitoringCheck.IsChecked = source.EnableEyeClosureMonitoring;
        LightingAlertsCheck.IsChecked = source.EnableLightingAlerts;
        VisualLoadScoreCheck.IsChecked = source.EnableVisualLoadScore;
        ErgoLightCheck.IsChecked = source.EnableErgoLight;
        PostureDriftCheck.IsChecked = source.EnablePostureDrift;
        CorrectionLearningCheck.IsChecked = source.EnableCorrectionLearning;
        NotificationsCheck.IsChecked = source.EnableNotifications;
        AudioCuesCheck.IsChecked = source.EnableSound;
        VoiceGuidanceCheck.IsChecked = source.EnableVoiceGuidance;
        SpeechVolumeSlider.Value = source.SpeechVolume;
        SpeechRateSlider.Value = source.SpeechRate;
        SpeakPostureCheck.IsChecked = source.SpeakPostureAlerts;
        SpeakBreaksCheck.IsChecked = source.SpeakBreakAlerts;
        SpeakVisualCheck.IsChecked = source.SpeakVisualAlerts;
        SpeakRespiratoryCheck.IsChecked = source.SpeakRespiratoryAlerts;
        SpeakSystemCheck.IsChecked = source.SpeakSystemStatus;
        SpeakCalibrationCheck.IsChecked = source.SpeakCalibrationStatus;
        SpeakPositiveCheck.IsChecked = source.SpeakPositiveFeedback;
        SpeakHygieneCheck.IsChecked = source.SpeakHygieneAlerts;
        AudioQuietHoursCheck.IsChecked = source.EnableAudioQuietHours;
        QuietHoursStartText.Text = source.AudioQuietHoursStart;
        QuietHoursEndText.Text = source.AudioQuietHoursEnd;
        RespiratoryModeCheck.IsChecked = source.EnableRespiratoryProtectionMode;
        // Mask estimation is shown as checked only when respiratory mode is on as well. This
        // matches Save, which stores the estimate as true only together with the mode.
        MaskCameraEstimateCheck.IsChecked = source.EnableRespiratoryProtectionMode && source.EnableMaskCameraEstimate;
        RespiratoryNoMaskSecondsText.Text = source.RespiratoryNoMaskSeconds.ToString();
        RespiratoryCooldownText.Text = source.RespiratoryReminderCooldownMinutes.ToString();
        RespiratoryDashboardCheck.IsChecked = source.RespiratoryShowDashboardStatus;
        GlassesReminderCheck.IsChecked = source.EnableGlassesReminder;
        // Same pairing as the mask estimate: the glasses camera estimate is shown as checked only
        // when the glasses reminder is also enabled.
        GlassesCameraEstimateCheck.IsChecked = source.EnableGlassesReminder && source.EnableGlassesCameraEstimate;
        GlassesMissingSecondsText.Text = source.GlassesMissingSeconds.ToString();
        GlassesCooldownText.Text = source.GlassesReminderCooldownMinutes.ToString();
        GlassesDashboardCheck.IsChecked = source.GlassesShowDashboardStatus;
        SaveHistoryCheck.IsChecked = source.SaveHistory;
        KeyboardMonitoringCheck.IsChecked = source.EnableKeyboardMonitoring;
        MouseMonitoringCheck.IsChecked = source.EnableMouseMonitoring;
        WristBreaksCheck.IsChecked = source.EnableWristBreaks;
        GuidedBreakSuggestionsCheck.IsChecked = source.EnableGuidedBreakSuggestions;
        PostureTipsCheck.IsChecked = source.EnablePostureTips;
        ExerciseSuggestionsCheck.IsChecked = source.EnableExerciseSuggestions;
        ErgonomicVoiceQueryCheck.IsChecked = source.EnableErgonomicVoiceQuery;
        SpeakErgonomicQueryResponseCheck.IsChecked =
            source.SpeakErgonomicQueryResponse;
        // Called directly because programmatic IsChecked changes do not raise Click, so the
        // handler for the query checkbox never runs here. It may also untick the speak-response
        // box when the query feature is off.
        UpdateErgonomicVoiceQueryControls();
        BadPostureSecondsText.Text = source.MinimumBadPostureSeconds.ToString();
        PostureReminderRepeatSecondsText.Text = source.PostureReminderRepeatSeconds.ToString();
        CalibrationSecondsText.Text = source.CalibrationSeconds.ToString();
        // Loaded before the quality combo below. With _loading false, selecting the quality tag
        // would run the preset handler and replace this confidence value with the preset's own.
        MinimumConfidenceText.Text = source.MinimumPostureConfidence.ToString();
        BreakIntervalText.Text = source.BreakIntervalMinutes.ToString();
        MinimumBreakText.Text = source.MinimumBreakMinutes.ToString();
        VisualBreakIntervalText.Text = source.VisualBreakIntervalMinutes.ToString();
        VisualBreakSecondsText.Text = source.VisualBreakSeconds.ToString();
        EyeClosureThresholdText.Text = source.ProlongedEyeClosureMilliseconds.ToString();
        MinimumBrightnessText.Text = source.MinimumAmbientBrightness.ToString();
        MaximumBrightnessText.Text = source.MaximumAmbientBrightness.ToString();
        VisualLoadThresholdText.Text = source.VisualLoadAlertThreshold.ToString();
        DriftWindowText.Text = source.PostureDriftWindowMinutes.ToString();
        DriftDropText.Text = source.PostureDriftMinimumDrop.ToString();
        PresentIdleSecondsText.Text = source.PresentIdleSeconds.ToString();
        AbsenceMinimumSecondsText.Text = source.AbsenceMinimumSeconds.ToString();
        MarkedFlexionCheck.IsChecked = source.EnableMarkedFlexionDetection;
        MarkedFlexionThresholdText.Text = source.MarkedFlexionThresholdPercent.ToString();
        MarkedFlexionSecondsText.Text = source.MarkedFlexionMinimumSeconds.ToString();
        PosturalMovementDetectionCheck.IsChecked = source.EnablePosturalMovementDetection;
        PosturalMovementThresholdText.Text = source.PosturalMovementThreshold.ToString();
        WristKeysText.Text = source.WristBreakAfterKeystrokes.ToString();
        WristMouseMetersText.Text = source.WristBreakAfterMouseMeters.ToString();
        WristMinutesText.Text = source.WristBreakAfterMinutes.ToString();
        WristRestSecondsText.Text = source.MinimumWristBreakSeconds.ToString();
        KeyboardGloveReminderCheck.IsChecked = source.EnableKeyboardGloveReminder;
        GloveIdleMinutesText.Text = source.GloveReminderIdleMinutes.ToString();
        GloveCooldownMinutesText.Text = source.GloveReminderCooldownMinutes.ToString();
        SelectByTag(StartupDelayCombo, source.StartupDelaySeconds.ToString());
        SelectByTag(CameraIndexCombo, source.CameraIndex.ToString());
        // UltraEco is stored as a separate flag rather than as a profile name. Here the flag wins
        // over DetectionQualityProfile and selects the "UltraEco" item; Save splits it back into
        // UltraEcoMode = true and profile "Eco".
        SelectByTag(DetectionQualityCombo, source.UltraEcoMode ? "UltraEco" : source.DetectionQualityProfile);
        SelectByTag(AnalysisFpsCombo, source.AnalysisFps.ToString());
        // The stored profile and the Sensitivity value are passed through
        // Vision.PostureAnalyzer.NormalizeProfile before matching, so the combo receives whatever
        // tag that method returns.
        SelectByTag(PostureProfileCombo, Vision.PostureAnalyzer.NormalizeProfile(source.PostureProfile, source.Sensitivity));
        SelectByTag(SmoothingCombo, source.PostureSmoothingWindow.ToString());
        SelectByTag(HudModeCombo, source.HudMode);
        SelectByTag(HudCornerCombo, source.HudCorner);
        SelectByTag(MiniHudCornerCombo, source.MiniHudCorner);
        SelectByTag(GuidedBreakSecondsCombo, source.GuidedBreakSeconds.ToString());
        SelectByTag(AudioCueStyleCombo, source.AudioCueStyle);
        // Voice ids come from the installed-voices list built in PopulateVoices. If the saved id
        // is no longer installed, nothing matches and SelectByTag falls back to index 0, the
        // automatic voice.
        SelectByTag(SpeechVoiceCombo, source.SpeechVoiceId);
        SelectByTag(SpeechCooldownCombo, source.SpeechCooldownSeconds.ToString());
        SelectByTag(LanguageCombo, source.Language);
        SelectByTag(ThemeCombo, source.ThemeName);
    }

    /// <summary>
    /// Selects the first item whose Tag, as a string, equals the given tag, ignoring case. When
    /// nothing matches, the first item is selected instead. For example, a stored AnalysisFps of 12
    /// with no "12" item shows the first FPS option, and that option is what Save will write.
    /// </summary>
    private static void SelectByTag(ComboBox combo, string tag)
    {
        foreach (var item in combo.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedItem = item;
                return;
            }
        }
        combo.SelectedIndex = 0;
    }

    /// <summary>
    /// Returns the selected item's Tag as a string. It returns the fallback when nothing is
    /// selected, when the selection is not a ComboBoxItem, or when its Tag is null. The tag's case
    /// is returned unchanged.
    /// </summary>
    private static string TagOf(ComboBox combo, string fallback)
    {
        return (combo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? fallback;
    }

    /// <summary>
    /// Parses the text box as an int and clamps a parsed value into min..max. Text that does not
    /// parse, including empty text, returns the fallback unclamped. For PresenceGraceText with
    /// (650, 250, 2500): "9999" gives 2500, "100" gives 250, and "abc" gives 650.
    /// </summary>
    private static int IntValue(TextBox box, int fallback, int min, int max)
    {
        return int.TryParse(box.Text, out var value) ? Math.Clamp(value, min, max) : fallback;
    }

    private void ErgonomicVoiceQueryCheck_Click(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        UpdateErgonomicVoiceQueryControls();
    }

    /// <summary>
    /// The null checks cover calls made before InitializeComponent has created these elements. The
    /// speak-response box is enabled only when the query feature is checked and speech is
    /// available.
    /// </summary>
    private void UpdateErgonomicVoiceQueryControls()
    {
        if (SpeakErgonomicQueryResponseCheck is null ||
            ErgonomicVoiceQueryCheck is null)
            return;

        var speechAvailable = AudioService.IsSpeechAvailable();
        SpeakErgonomicQueryResponseCheck.IsEnabled =
            ErgonomicVoiceQueryCheck.IsChecked == true &&
            speechAvailable;

        // Only turning the query feature off clears the speak-response box. When speech is
        // unavailable the box is just disabled, and its checked state is kept.
        if (ErgonomicVoiceQueryCheck.IsChecked != true)
            SpeakErgonomicQueryResponseCheck.IsChecked = false;

        if (ErgoCoachSpeechStatusText is not null)
        {
            // Set as a resource reference rather than as fixed text, so the message follows a
            // later language change made by ApplyLanguage.
            ErgoCoachSpeechStatusText.SetResourceReference(
                TextBlock.TextProperty,
                speechAvailable
                    ? "ErgoCoachSpeechAvailable"
                    : "ErgoQuerySpeechUnavailable");
        }
    }

    /// <summary>
    /// Rebuilds the voice list with an "auto" item first, labelled through a resource reference so
    /// that it relabels on language change, followed by one item per installed voice tagged with
    /// its id. Index 0 is selected as the default until LoadSettings picks the saved voice.
    /// </summary>
    private void PopulateVoices()
    {
        SpeechVoiceCombo.Items.Clear();
        var automatic = new ComboBoxItem();
        automatic.SetResourceReference(ContentProperty, "AutomaticWindowsVoice");
        automatic.Tag = "auto";
        SpeechVoiceCombo.Items.Add(automatic);
        foreach (var v in AudioService.GetInstalledVoices())
        {
            SpeechVoiceCombo.Items.Add(new ComboBoxItem { Content = v.Name, Tag = v.Id });
        }
        SpeechVoiceCombo.SelectedIndex = 0;
    }

    private void SpeechVolumeSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_loading) UpdateAudioLabels();
    }

    private void SpeechRateSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_loading) UpdateAudioLabels();
    }

    /// <summary>
    /// The null checks allow the call to happen while the value labels do not exist yet.
    /// </summary>
    private void UpdateAudioLabels()
    {
        if (SpeechVolumeValue is not null)
            SpeechVolumeValue.Text = $"{(int)Math.Round(SpeechVolumeSlider.Value)}%";
        if (SpeechRateValue is not null)
        {
            // Math.Round uses banker's rounding by default, so 2.5 becomes 2 and 3.5 becomes 4.
            // Positive rates get an explicit sign: 3 shows "+3", 0 shows "0" and -4 shows "-4".
            var rate = (int)Math.Round(SpeechRateSlider.Value);
            SpeechRateValue.Text = rate > 0 ? $"+{rate}" : rate.ToString();
        }
    }

    private void TestCueButton_Click(object sender, RoutedEventArgs e)
    {
        AudioService.PlayTestCue(TagOf(AudioCueStyleCombo, "Soft"));
    }

    /// <summary>
    /// Uses the current, unsaved slider and voice choices, clamped to the same ranges Save applies
    /// (volume 0–100, rate -10..10), so the test sounds like the value that would be stored.
    /// </summary>
    private async void TestVoiceButton_Click(object sender, RoutedEventArgs e)
    {
        var voiceId = TagOf(SpeechVoiceCombo, "auto");
        var volume = Math.Clamp((int)Math.Round(SpeechVolumeSlider.Value), 0, 100);
        var rate = Math.Clamp((int)Math.Round(SpeechRateSlider.Value), -10, 10);
        await AudioService.SpeakTestAsync(LocalizationService.T("AudioTestPhrase"), voiceId, volume, rate);
    }

    private async void TestPostureVoiceButton_Click(object sender, RoutedEventArgs e)
    {
        var voiceId = TagOf(SpeechVoiceCombo, "auto");
        var volume = Math.Clamp((int)Math.Round(SpeechVolumeSlider.Value), 0, 100);
        var rate = Math.Clamp((int)Math.Round(SpeechRateSlider.Value), -10, 10);
        await AudioService.SpeakTestAsync(LocalizationService.T("CorrectionHeadDown"), voiceId, volume, rate);
    }

    /// <summary>
    /// Turning respiratory mode on also turns on the mask camera estimate. The != true check avoids
    /// a redundant set. When the estimate's own Checked handler then sets the mode to true, nothing
    /// changes because the mode is already checked, so the pair does not loop.
    /// </summary>
    private void RespiratoryModeCheck_Checked(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        if (MaskCameraEstimateCheck.IsChecked != true) MaskCameraEstimateCheck.IsChecked = true;
    }

    /// <summary>
    /// Turning the mode off always clears the estimate as well, which keeps the rule that the
    /// estimate is never on without the mode.
    /// </summary>
    private void RespiratoryModeCheck_Unchecked(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        MaskCameraEstimateCheck.IsChecked = false;
    }

    /// <summary>
    /// Turning the estimate on forces the mode on. No handler here reacts to the estimate being
    /// turned off, so unticking it leaves the mode as it is.
    /// </summary>
    private void MaskCameraEstimateCheck_Checked(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        RespiratoryModeCheck.IsChecked = true;
    }

    /// <summary>
    /// Same pairing as respiratory mode: turning the glasses reminder on also turns on its camera
    /// estimate.
    /// </summary>
    private void GlassesReminderCheck_Checked(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        if (GlassesCameraEstimateCheck.IsChecked != true)
            GlassesCameraEstimateCheck.IsChecked = true;
    }

    private void GlassesReminderCheck_Unchecked(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        GlassesCameraEstimateCheck.IsChecked = false;
    }

    private void GlassesCameraEstimateCheck_Checked(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        GlassesReminderCheck.IsChecked = true;
    }

    /// <summary>
    /// Plays the selected cue style first, then speaks the mask reminder phrase. The two calls are
    /// not awaited against each other, so the cue and the speech may overlap.
    /// </summary>
    private async void TestRespiratoryVoiceButton_Click(object sender, RoutedEventArgs e)
    {
        AudioService.PlayTestCue(TagOf(AudioCueStyleCombo, "Soft"));
        var voiceId = TagOf(SpeechVoiceCombo, "auto");
        var volume = Math.Clamp((int)Math.Round(SpeechVolumeSlider.Value), 0, 100);
        var rate = Math.Clamp((int)Math.Round(SpeechRateSlider.Value), -10, 10);
        await AudioService.SpeakTestAsync(LocalizationService.T("RespiratoryMaskReminder"), voiceId, volume, rate);
    }

    private async void TestGlassesVoiceButton_Click(object sender, RoutedEventArgs e)
    {
        AudioService.PlayTestCue(TagOf(AudioCueStyleCombo, "Soft"));
        var voiceId = TagOf(SpeechVoiceCombo, "auto");
        var volume = Math.Clamp((int)Math.Round(SpeechVolumeSlider.Value), 0, 100);
        var rate = Math.Clamp((int)Math.Round(SpeechRateSlider.Value), -10, 10);
        await AudioService.SpeakTestAsync(LocalizationService.T("GlassesReminderMessage"), voiceId, volume, rate);
    }

    /// <summary>
    /// Live preview only. Nothing is stored until Save, and OnClosed reapplies the saved language
    /// when the window closes any other way.
    /// </summary>
    private void LanguageCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        LocalizationService.ApplyLanguage(TagOf(LanguageCombo, "auto"));
    }

    /// <summary>
    /// Live theme preview. "Purple" is used when the selected item has no tag; OnClosed restores
    /// _originalTheme when the window closes without Save.
    /// </summary>
    private void ThemeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        ThemeService.Apply(TagOf(ThemeCombo, "Purple"));
    }

    private void HudOpacitySlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_loading) UpdateHudOpacityLabel();
    }

    private void UpdateHudOpacityLabel()
    {
        if (HudOpacityValue is not null)
            HudOpacityValue.Text = $"{(int)Math.Round(HudOpacitySlider.Value)}%";
    }

    private void MiniHudOpacitySlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_loading) UpdateMiniHudOpacityLabel();
    }

    private void UpdateMiniHudOpacityLabel()
    {
        if (MiniHudOpacityValue is not null)
            MiniHudOpacityValue.Text = $"{(int)Math.Round(MiniHudOpacitySlider.Value)}%";
    }

    private void GuideOverlayOpacitySlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_loading) UpdateGuideOpacityLabel();
    }

    private void UpdateGuideOpacityLabel()
    {
        if (GuideOverlayOpacityValue is not null)
            GuideOverlayOpacityValue.Text = $"{(int)Math.Round(GuideOverlayOpacitySlider.Value)}%";
    }

    private void GuideTemplateScaleSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        // The label changes only on user input. While loading, the constructor or restore-defaults
        // sets this text itself.
        if (!_loading && GuideTemplateScaleValue is not null) GuideTemplateScaleValue.Text = $"{(int)Math.Round(GuideTemplateScaleSlider.Value)}%";
    }

    private void GuideShoulderWidthSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_loading && GuideShoulderWidthValue is not null) GuideShoulderWidthValue.Text = $"{(int)Math.Round(GuideShoulderWidthSlider.Value)}%";
    }

    /// <summary>
    /// Writes every control back into the object from App.Settings and then persists it. Text
    /// fields go through IntValue and slider values are rounded and clamped, so saved numbers
    /// always fall inside the ranges used here, whatever was typed. A successful run sets
    /// DialogResult to true, which tells OnClosed to keep the previewed language and theme.
    /// </summary>
    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        var settings = App.Settings;
        settings.StartWithWindows = StartWithWindowsCheck.IsChecked == true;
        settings.AutoStartMonitoring = AutoStartMonitoringCheck.IsChecked == true;
        settings.StartMinimizedToTray = StartMinimizedCheck.IsChecked == true;
        // A non-numeric tag falls back to 3 seconds. A numeric one is clamped to 0–30.
        settings.StartupDelaySeconds = int.TryParse(TagOf(StartupDelayCombo, "3"), out var startupDelay)
            ? Math.Clamp(startupDelay, 0, 30)
            : 3;
        settings.MinimizeToTray = MinimizeToTrayCheck.IsChecked == true;
        settings.CloseToTray = CloseToTrayCheck.IsChecked == true;
        settings.PauseWhenSessionLocked = PauseWhenLockedCheck.IsChecked == true;
        settings.ResumeAfterSessionUnlock = ResumeAfterUnlockCheck.IsChecked == true;
        settings.KeepSystemAwakeWhenPresent = KeepAwakeWhenPresentCheck.IsChecked == true;
        settings.EnableDiagnosticLogging = DiagnosticLoggingCheck.IsChecked == true;
        settings.AutoRecoverCamera = AutoRecoverCameraCheck.IsChecked == true;
        settings.RememberWindowPlacement = RememberWindowPlacementCheck.IsChecked == true;
        settings.EnableTrayBalloonMessages = TrayBalloonMessagesCheck.IsChecked == true;
        settings.EnableInterfaceTooltips = InterfaceTooltipsCheck.IsChecked == true;
        // Unlike the other combo values, the camera index is not clamped; only a tag that does not
        // parse falls back to 0.
        settings.CameraIndex = int.TryParse(TagOf(CameraIndexCombo, "0"), out var camera) ? camera : 0;
        settings.ShowCameraPreview = ShowPreviewCheck.IsChecked == true;
        settings.MirrorCameraPreview = MirrorPreviewCheck.IsChecked == true;
        settings.EnableFastFaceTracking = FastFaceTrackingCheck.IsChecked == true;
        settings.EnableEdgePresenceTolerance = EdgePresenceToleranceCheck.IsChecked == true;
        settings.PresenceGraceMilliseconds = IntValue(PresenceGraceText, 650, 250, 2500);
        var quality = TagOf(DetectionQualityCombo, "Precision");
        // The UltraEco item is stored as UltraEcoMode = true with profile "Eco", which is the
        // reverse of the mapping in LoadSettings.
        settings.UltraEcoMode = quality == "UltraEco";
        settings.DetectionQualityProfile = settings.UltraEcoMode ? "Eco" : quality;
        // The fallback FPS depends on the mode: 5 when UltraEco is selected, otherwise 20. It
        // applies only when no FPS item is selected or its tag is not a number.
        settings.AnalysisFps = int.TryParse(TagOf(AnalysisFpsCombo, settings.UltraEcoMode ? "5" : "20"), out var fps) ? fps : (settings.UltraEcoMode ? 5 : 20);
        settings.PostureProfile = TagOf(PostureProfileCombo, "Balanced");
        // Sensitivity is derived from the profile and never edited directly. "Relaxed" gives
        // "Low", "Strict" gives "High", and anything else, including "Balanced", gives "Normal".
        // This switch compares case-sensitively, unlike SelectByTag.
        settings.Sensitivity = settings.PostureProfile switch
        {
            "Relaxed" => "Low",
            "Strict" => "High",
            _ => "Normal"
        };
        settings.EnableAdvancedPosture = AdvancedPostureCheck.IsChecked == true;
        settings.EnableHeadTilt = HeadTiltCheck.IsChecked == true;
        settings.EnableHeadPitch = HeadPitchCheck.IsChecked == true;
        settings.EnableHeadYaw = HeadYawCheck.IsChecked == true;
        settings.EnableDistancePosture = DistancePostureCheck.IsChecked == true;
        settings.EnableShoulderAnalysis = ShoulderAnalysisCheck.IsChecked == true;
        settings.EnableNeckOffsetAnalysis = NeckAnalysisCheck.IsChecked == true;
        settings.ShowPostureOverlay = PostureOverlayCheck.IsChecked == true;
        settings.ShowCalibrationGuideOverlay = CalibrationGuideOverlayCheck.IsChecked == true;
        // The slider value is rounded and then clamped. For example, 23.6 rounds to 24 and is
        // raised to the minimum of 25.
        settings.GuideOverlayOpacityPercent = Math.Clamp((int)Math.Round(GuideOverlayOpacitySlider.Value), 25, 100);
        settings.GuideTemplateScalePercent = Math.Clamp((int)Math.Round(GuideTemplateScaleSlider.Value), 80, 130);
        settings.GuideShoulderWidthPercent = Math.Clamp((int)Math.Round(GuideShoulderWidthSlider.Value), 80, 140);
        settings.EnableEnhancedShoulderDetection = EnhancedShoulderDetectionCheck.IsChecked == true;
        settings.PostureSmoothingWindow = int.TryParse(TagOf(SmoothingCombo, "7"), out var smoothing)
            ? Math.Clamp(smoothing, 3, 15)
            : 7;
        settings.MinimumPostureConfidence = IntValue(MinimumConfidenceText, 65, 35, 95);
        settings.MinimumBadPostureSeconds = IntValue(BadPostureSecondsText, 15, 1, 600);
        settings.PostureReminderRepeatSeconds = IntValue(PostureReminderRepeatSecondsText, 30, 1, 600);
        settings.CalibrationSeconds = IntValue(CalibrationSecondsText, 8, 3, 15);
        settings.EnableErgoHud = EnableHudCheck.IsChecked == true;
        settings.HudMode = TagOf(HudModeCombo, "Compact");
        settings.HudCorner = TagOf(HudCornerCombo, "TopRight");
        settings.HudOpacityPercent = Math.Clamp((int)Math.Round(HudOpacitySlider.Value), 45, 100);
        settings.HudOnlyOnDeviation = HudOnlyDeviationCheck.IsChecked == true;
        settings.HudClickThrough = HudClickThroughCheck.IsChecked == true;
        settings.HudShowVisualLoad = HudShowVisualLoadCheck.IsChecked == true;
        settings.HudShowAbsenceCount = HudShowAbsenceCheck.IsChecked == true;
        settings.HudShowMarkedFlexion = HudShowFlexionCheck.IsChecked == true;
        settings.HudShowPosturalMovements = HudShowMovementCheck.IsChecked == true;
        settings.EnableMiniHud = EnableMiniHudCheck.IsChecked == true;
        settings.MiniHudCorner = TagOf(MiniHudCornerCombo, "BottomRight");
        settings.MiniHudOpacityPercent = Math.Clamp((int)Math.Round(MiniHudOpacitySlider.Value), 45, 100);
        settings.MiniHudOnlyOnDeviation = MiniHudOnlyDeviationCheck.IsChecked == true;
        settings.MiniHudClickThrough = MiniHudClickThroughCheck.IsChecked == true;
        settings.BreakIntervalMinutes = IntValue(BreakIntervalText, 50, 10, 180);
        settings.MinimumBreakMinutes = IntValue(MinimumBreakText, 3, 1, 30);
        settings.EnableGuidedBreakSuggestions = GuidedBreakSuggestionsCheck.IsChecked == true;
        settings.EnablePostureTips = PostureTipsCheck.IsChecked == true;
        settings.EnableExerciseSuggestions = ExerciseSuggestionsCheck.IsChecked == true;
        settings.EnableErgonomicVoiceQuery =
            ErgonomicVoiceQueryCheck.IsChecked == true;
        // The spoken response is stored as true only when the voice query itself is enabled,
        // whatever the speak box shows.
        settings.SpeakErgonomicQueryResponse =
            settings.EnableErgonomicVoiceQuery &&
            SpeakErgonomicQueryResponseCheck.IsChecked == true;
        settings.GuidedBreakSeconds = int.TryParse(TagOf(GuidedBreakSecondsCombo, "30"), out var guidedBreakSeconds)
            ? Math.Clamp(guidedBreakSeconds, 20, 40)
            : 30;
        settings.EnableVisualBreaks = VisualBreaksCheck.IsChecked == true;
        settings.VisualBreakIntervalMinutes = IntValue(VisualBreakIntervalText, 20, 5, 120);
        settings.VisualBreakSeconds = IntValue(VisualBreakSecondsText, 20, 10, 120);
        settings.EnableBlinkEstimation = BlinkEstimationCheck.IsChecked == true;
        settings.EnableEyeClosureMonitoring = EyeClosureMonitoringCheck.IsChecked == true;
        settings.ProlongedEyeClosureMilliseconds = IntValue(EyeClosureThresholdText, 1200, 700, 5000);
        settings.EnableLightingAlerts = LightingAlertsCheck.IsChecked == true;
        settings.EnableVisualLoadScore = VisualLoadScoreCheck.IsChecked == true;
        settings.EnableErgoLight = ErgoLightCheck.IsChecked == true;
        settings.VisualLoadAlertThreshold = IntValue(VisualLoadThresholdText, 70, 40, 95);
        settings.MinimumAmbientBrightness = IntValue(MinimumBrightnessText, 55, 0, 200);
        settings.MaximumAmbientBrightness = IntValue(MaximumBrightnessText, 220, 80, 255);
        // Keeps the maximum above the minimum. With a minimum of 200 and a maximum of 150, the
        // maximum becomes 230; since the minimum is clamped to 200 at most, the result stays
        // within 255.
        if (settings.MaximumAmbientBrightness <= settings.MinimumAmbientBrightness)
            settings.MaximumAmbientBrightness = Math.Min(255, settings.MinimumAmbientBrightness + 30);
        settings.EnablePostureDrift = PostureDriftCheck.IsChecked == true;
        settings.PostureDriftWindowMinutes = IntValue(DriftWindowText, 15, 5, 60);
        settings.PostureDriftMinimumDrop = IntValue(DriftDropText, 12, 5, 35);
        settings.EnableCorrectionLearning = CorrectionLearningCheck.IsChecked == true;
        settings.PresentIdleSeconds = IntValue(PresentIdleSecondsText, 60, 15, 600);
        settings.AbsenceMinimumSeconds = IntValue(AbsenceMinimumSecondsText, 8, 3, 300);
        settings.EnableMarkedFlexionDetection = MarkedFlexionCheck.IsChecked == true;
        settings.MarkedFlexionThresholdPercent = IntValue(MarkedFlexionThresholdText, 18, 8, 45);
        settings.MarkedFlexionMinimumSeconds = IntValue(MarkedFlexionSecondsText, 3, 1, 30);
        settings.EnablePosturalMovementDetection = PosturalMovementDetectionCheck.IsChecked == true;
        settings.PosturalMovementThreshold = IntValue(PosturalMovementThresholdText, 9, 5, 25);
        settings.EnableNotifications = NotificationsCheck.IsChecked == true;
        settings.EnableSound = AudioCuesCheck.IsChecked == true;
        settings.EnableVoiceGuidance = VoiceGuidanceCheck.IsChecked == true;
        settings.SpeechVoiceId = TagOf(SpeechVoiceCombo, "auto");
        settings.SpeechVolume = Math.Clamp((int)Math.Round(SpeechVolumeSlider.Value), 0, 100);
        settings.SpeechRate = Math.Clamp((int)Math.Round(SpeechRateSlider.Value), -10, 10);
        settings.SpeechCooldownSeconds = int.TryParse(TagOf(SpeechCooldownCombo, "45"), out var speechCooldown)
            ? Math.Clamp(speechCooldown, 5, 600) : 45;
        settings.AudioCueStyle = TagOf(AudioCueStyleCombo, "Soft");
        settings.SpeakPostureAlerts = SpeakPostureCheck.IsChecked == true;
        settings.SpeakBreakAlerts = SpeakBreaksCheck.IsChecked == true;
        settings.SpeakVisualAlerts = SpeakVisualCheck.IsChecked == true;
        settings.SpeakRespiratoryAlerts = SpeakRespiratoryCheck.IsChecked == true;
        settings.SpeakSystemStatus = SpeakSystemCheck.IsChecked == true;
        settings.SpeakCalibrationStatus = SpeakCalibrationCheck.IsChecked == true;
        settings.SpeakPositiveFeedback = SpeakPositiveCheck.IsChecked == true;
        settings.SpeakHygieneAlerts = SpeakHygieneCheck.IsChecked == true;
        settings.EnableAudioQuietHours = AudioQuietHoursCheck.IsChecked == true;
        // Blank entries fall back to "22:00" and "08:00". Any other text is only trimmed and is
        // not checked as a time here.
        settings.AudioQuietHoursStart = string.IsNullOrWhiteSpace(QuietHoursStartText.Text) ? "22:00" : QuietHoursStartText.Text.Trim();
        settings.AudioQuietHoursEnd = string.IsNullOrWhiteSpace(QuietHoursEndText.Text) ? "08:00" : QuietHoursEndText.Text.Trim();
        // Either box enables respiratory mode. The mask estimate is stored only together with the
        // mode, matching the pairing handlers and LoadSettings.
        settings.EnableRespiratoryProtectionMode = RespiratoryModeCheck.IsChecked == true || MaskCameraEstimateCheck.IsChecked == true;
        settings.EnableMaskCameraEstimate = settings.EnableRespiratoryProtectionMode && MaskCameraEstimateCheck.IsChecked == true;
        settings.RespiratoryNoMaskSeconds = IntValue(RespiratoryNoMaskSecondsText, 12, 5, 120);
        settings.RespiratoryReminderCooldownMinutes = IntValue(RespiratoryCooldownText, 30, 5, 240);
        settings.RespiratoryShowDashboardStatus = RespiratoryDashboardCheck.IsChecked == true;
        // Same rule for glasses: either box enables the reminder, and the camera estimate is kept
        // only when the reminder is on.
        settings.EnableGlassesReminder = GlassesReminderCheck.IsChecked == true || GlassesCameraEstimateCheck.IsChecked == true;
        settings.EnableGlassesCameraEstimate = settings.EnableGlassesReminder && GlassesCameraEstimateCheck.IsChecked == true;
        settings.GlassesMissingSeconds = IntValue(GlassesMissingSecondsText, 15, 3, 300);
        settings.GlassesReminderCooldownMinutes = IntValue(GlassesCooldownText, 30, 1, 240);
        settings.GlassesShowDashboardStatus = GlassesDashboardCheck.IsChecked == true;
        settings.SaveHistory = SaveHistoryCheck.IsChecked == true;
        settings.EnableKeyboardMonitoring = KeyboardMonitoringCheck.IsChecked == true;
        settings.EnableMouseMonitoring = MouseMonitoringCheck.IsChecked == true;
        settings.EnableWristBreaks = WristBreaksCheck.IsChecked == true;
        settings.WristBreakAfterKeystrokes = IntValue(WristKeysText, 3000, 100, 50000);
        settings.WristBreakAfterMouseMeters = IntValue(WristMouseMetersText, 1500, 50, 20000);
        settings.WristBreakAfterMinutes = IntValue(WristMinutesText, 30, 5, 180);
        settings.MinimumWristBreakSeconds = IntValue(WristRestSecondsText, 90, 30, 900);
        settings.EnableKeyboardGloveReminder = KeyboardGloveReminderCheck.IsChecked == true;
        settings.GloveReminderIdleMinutes = IntValue(GloveIdleMinutesText, 10, 1, 120);
        settings.GloveReminderCooldownMinutes = IntValue(GloveCooldownMinutesText, 60, 5, 480);
        settings.Language = TagOf(LanguageCombo, "auto");
        settings.ThemeName = TagOf(ThemeCombo, "Purple");
        // The calibration reset requested earlier in this window takes effect only here, before
        // the save, so the cleared calibration is persisted with everything else.
        if (_resetCalibrationRequested)
        {
            AppSettingsService.ClearPostureCalibration(settings);
        }

        // Persists first, then applies side effects: start-with-Windows registration, language and
        // theme. The last two repeat the preview with the now-saved values.
        App.SettingsService.Save(settings);
        StartupService.SetStartWithWindows(settings.StartWithWindows);
        LocalizationService.ApplyLanguage(settings.Language);
        ThemeService.Apply(settings.ThemeName);
        // On a window shown with ShowDialog, setting DialogResult closes it, and OnClosed sees
        // true and skips the revert.
        DialogResult = true;
    }

    /// <summary>
    /// After a Yes, fills the controls from a fresh AppSettings without saving. Save must still be
    /// pressed to keep the defaults, and Cancel reverts the language and theme preview in OnClosed.
    /// </summary>
    private void ResetDefaultsButton_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, LocalizationService.T("RestoreDefaultsConfirm"), "ErgoWatch PRO",
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Suppresses the preset, pairing and preview handlers during the load. The finally block
        // makes sure the flag is cleared even if LoadSettings throws, so the window does not stay
        // with every handler disabled.
        _loading = true;
        try
        {
            var defaults = new AppSettings();
            LoadSettings(defaults);
            _resetCalibrationRequested = false;
        }
        finally
        {
            _loading = false;
        }

        // Labels are refreshed by hand because their ValueChanged handlers were suppressed. Here
        // the guide values come from the sliders rather than from a settings object.
        UpdateHudOpacityLabel();
        UpdateMiniHudOpacityLabel();
        UpdateGuideOpacityLabel();
        GuideTemplateScaleValue.Text = $"{(int)Math.Round(GuideTemplateScaleSlider.Value)}%";
        GuideShoulderWidthValue.Text = $"{(int)Math.Round(GuideShoulderWidthSlider.Value)}%";
        UpdateAudioLabels();
        // Previews the default language, theme and tooltip state at once, as if the user had
        // changed those controls.
        LocalizationService.ApplyLanguage(TagOf(LanguageCombo, "auto"));
        ThemeService.Apply(TagOf(ThemeCombo, "Purple"));
        UiPreferenceService.ApplyTooltips(this, InterfaceTooltipsCheck.IsChecked == true);
        MessageBox.Show(this, LocalizationService.T("RestoreDefaultsApplied"), "ErgoWatch PRO",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Creates the log folder first, so the shell has an existing folder to open. UseShellExecute
    /// opens the folder in the default file browser. Any failure is only written to the log, and no
    /// message is shown.
    /// </summary>
    private void OpenLogsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(StabilityService.LogDirectory);
            Process.Start(new ProcessStartInfo
            {
                FileName = StabilityService.LogDirectory,
                UseShellExecute = true
            });
        }
        catch (Exception exception)
        {
            StabilityService.Log("OpenLogsFolder", exception);
        }
    }

    /// <summary>
    /// Same pattern as the logs button, applied to the folder where App.SettingsService keeps its
    /// data.
    /// </summary>
    private void OpenDataFolderButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(App.SettingsService.SettingsDirectory);
            Process.Start(new ProcessStartInfo
            {
                FileName = App.SettingsService.SettingsDirectory,
                UseShellExecute = true
            });
        }
        catch (Exception exception)
        {
            StabilityService.Log("OpenDataFolder", exception);
        }
    }

    /// <summary>
    /// Tests the camera index chosen in the combo, which may not be saved yet. The button is
    /// disabled for the duration so tests cannot overlap, and it is re-enabled in finally even if
    /// the message box throws.
    /// </summary>
    private async void TestCameraButton_Click(object sender, RoutedEventArgs e)
    {
        var cameraIndex = int.TryParse(TagOf(CameraIndexCombo, "0"), out var index) ? index : 0;
        var button = sender as Button;
        if (button is not null) button.IsEnabled = false;
        try
        {
            // Runs on a worker thread so that opening the device does not freeze the window. The
            // result is true only when the DirectShow capture opens and returns one non-empty
            // frame; any exception counts as failure. The using declarations release the device
            // and the frame when the lambda ends.
            var ok = await Task.Run(() =>
            {
                try
                {
                    using var capture = new VideoCapture(cameraIndex, VideoCaptureAPIs.DSHOW);
                    if (!capture.IsOpened()) return false;
                    using var frame = new Mat();
                    return capture.Read(frame) && !frame.Empty();
                }
                catch
                {
                    return false;
                }
            });
            MessageBox.Show(this, LocalizationService.T(ok ? "CameraTestOk" : "CameraTestFailed"),
                "ErgoWatch PRO", MessageBoxButton.OK,
                ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        finally
        {
            if (button is not null) button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Applies a preset of analysis FPS, smoothing window and minimum confidence when the user
    /// picks a quality level. UltraEco gives 5/5/55, Eco 10/5/55, Balanced 15/5/60, and Precision
    /// or any other tag 20/7/65. It is skipped while loading, so saved custom values are not
    /// overwritten.
    /// </summary>
    private void DetectionQualityCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        var quality = TagOf(DetectionQualityCombo, "Precision");
        switch (quality)
        {
            case "UltraEco":
                SelectByTag(AnalysisFpsCombo, "5");
                SelectByTag(SmoothingCombo, "5");
                MinimumConfidenceText.Text = "55";
                break;
            case "Eco":
                SelectByTag(AnalysisFpsCombo, "10");
                SelectByTag(SmoothingCombo, "5");
                MinimumConfidenceText.Text = "55";
                break;
            case "Balanced":
                SelectByTag(AnalysisFpsCombo, "15");
                SelectByTag(SmoothingCombo, "5");
                MinimumConfidenceText.Text = "60";
                break;
            default:
                SelectByTag(AnalysisFpsCombo, "20");
                SelectByTag(SmoothingCombo, "7");
                MinimumConfidenceText.Text = "65";
                break;
        }
    }

    /// <summary>
    /// Requires two separate Yes answers before anything is deleted. Deletion runs at once through
    /// the caller's delegate, not at Save.
    /// </summary>
    private void DeleteLocalDataButton_Click(object sender, RoutedEventArgs e)
    {
        var first = MessageBox.Show(
            this,
            LocalizationService.T("DeleteLocalDataConfirm"),
            "ErgoWatch PRO",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (first != MessageBoxResult.Yes) return;

        var second = MessageBox.Show(
            this,
            LocalizationService.T("DeleteLocalDataConfirmFinal"),
            "ErgoWatch PRO",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (second != MessageBoxResult.Yes) return;

        try
        {
            // A missing delegate is raised as an exception so that it follows the same
            // log-and-report path as a failure inside the delegate.
            if (_clearLocalDataAction is null)
                throw new InvalidOperationException("No se ha inicializado la acción de borrado local.");

            _clearLocalDataAction();
            // The pending calibration reset is dropped, so a later Save does not also clear
            // calibration after a successful delete.
            _resetCalibrationRequested = false;
            MessageBox.Show(
                this,
                LocalizationService.T("DeleteLocalDataDone"),
                "ErgoWatch PRO",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            StabilityService.Log("DeleteLocalData", exception);
            MessageBox.Show(
                this,
                LocalizationService.T("DeleteLocalDataFailed"),
                "ErgoWatch PRO",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Only records the request; the stored calibration stays unchanged until Save runs
    /// ClearPostureCalibration. The message tells the user that the reset is pending.
    /// </summary>
    private void ResetCalibrationButton_Click(object sender, RoutedEventArgs e)
    {
        _resetCalibrationRequested = true;
        MessageBox.Show(this, LocalizationService.T("CalibrationResetPending"),
            "ErgoWatch PRO", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Setting DialogResult on a window shown with ShowDialog closes it.
    /// </summary>
    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Closing undoes the live preview, in OnClosed.
        DialogResult = false;
    }

    /// <summary>
    /// DialogResult is set to true only by a completed Save, so every other way of closing the
    /// window takes the revert branch.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        // Cancel and the title bar's close button both end here without Save. App.Settings still
        // holds the last saved language and theme, because only Save writes them. Reapplying them
        // undoes any live preview. The theme comes from the value captured at open.
        if (DialogResult != true)
        {
            LocalizationService.ApplyLanguage(App.Settings.Language);
            ThemeService.Apply(_originalTheme);
        }
        base.OnClosed(e);
    }
}
