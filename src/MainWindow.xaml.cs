/*
 * Runs the monitoring dashboard. Starting a session resets every tracker and starts the camera
 * with ProcessFrameAsync as the per-frame callback. That callback throttles frames, analyzes them
 * under a shared gate, passes the result through presence and smoothing filters and the health
 * monitors, records statistics, then updates the dashboard, tray, HUDs and alerts on the
 * dispatcher. One semaphore serializes starting and stopping; a second one serializes every call
 * into the analyzer, live or calibration. Camera errors stop the session and can start a timed
 * retry loop. Calibration runs a precheck, a countdown, a capture loop and a background calibrate
 * step, all reading the shared latest frame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ErgoWatchPro.Activity;
using ErgoWatchPro.Ergonomics;
using ErgoWatchPro.Hud;
using ErgoWatchPro.Models;
using ErgoWatchPro.Services;
using ErgoWatchPro.Statistics;
using ErgoWatchPro.Vision;
using Microsoft.Win32;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Window = System.Windows.Window;

namespace ErgoWatchPro;

public partial class MainWindow : Window
{
    /// <summary>
    /// The monitors from here to the statistics service are reset when a session starts and fed
    /// once per analyzed frame in ProcessFrameAsync. Most take the smoothed analysis; the visual
    /// health monitor takes the presence-adjusted result from before smoothing.
    /// </summary>
    private readonly CameraService _cameraService = new();
    private readonly ActivityMonitor _activityMonitor = new();
    private readonly ErgonomicBreakEngine _breakEngine = new();
    private readonly VisualHealthMonitor _visualHealth = new();
    private readonly PresenceContextService _presenceContext = new();
    private readonly PostureStabilityFilter _postureFilter = new();
    private readonly PostureDriftMonitor _postureDrift = new();
    private readonly CorrectionLearningService _correctionLearning = new();
    private readonly MarkedFlexionMonitor _markedFlexion = new();
    private readonly PosturalMovementMonitor _posturalMovement = new();
    private readonly RespiratoryProtectionMonitor _respiratoryProtection = new();
    private readonly GlassesReminderMonitor _glassesReminder = new();
    private readonly KeyboardGloveReminder _keyboardGloveReminder = new();
    private readonly DailyStatisticsService _statistics = new();
    private readonly PresenceKeepAwakeService _keepAwake = new();
    /// <summary>
    /// The tray service and both HUD windows are built in the constructor because they take
    /// callbacks into this window.
    /// </summary>
    private readonly TrayService _trayService;
    private readonly ErgoHudWindow _hudWindow;
    private readonly ErgoMiniHudWindow _miniHudWindow;
    /// <summary>
    /// Session clock. Its elapsed milliseconds drive the frame throttle and the session time label.
    /// StartMonitoringAsync restarts it, StopMonitoringAsync stops it, and ClearLocalUserData
    /// restarts it while running.
    /// </summary>
    private readonly Stopwatch _sessionWatch = new();
    /// <summary>
    /// Guards _latestFrame. The frame callback replaces that Mat and the calibration code reads it.
    /// Every reader clones it inside the lock, so the copy it keeps is not disposed when the next
    /// frame replaces the original.
    /// </summary>
    private readonly object _frameLock = new();
    /// <summary>
    /// Lets only one StartMonitoringAsync or StopMonitoringAsync run at a time. The button, tray,
    /// session unlock and camera recovery paths all go through it, so the camera is never started
    /// and stopped at once.
    /// </summary>
    private readonly SemaphoreSlim _monitoringGate = new(1, 1);
    /// <summary>
    /// Lets only one call into the analyzer run at a time: live Analyze, ResetTracking, calibration
    /// Analyze and Calibrate all wait on it. While Calibrate runs, live frames therefore wait for
    /// it to finish.
    /// </summary>
    private readonly SemaphoreSlim _analysisGate = new(1, 1);
    /// <summary>
    /// Created on the first successful start path and kept for later sessions, which only reload
    /// its calibration; disposed when the window closes.
    /// </summary>
    private PostureAnalyzer? _analyzer;
    /// <summary>
    /// A clone owned by this window, replaced on every analyzed frame, with the previous one
    /// disposed under _frameLock.
    /// </summary>
    private Mat? _latestFrame;
    /// <summary>
    /// The presence-adjusted result before smoothing. The calibration guide uses it for its first
    /// preview and for the countdown preview.
    /// </summary>
    private PostureAnalysis? _latestAnalysis;
    /// <summary>
    /// The smoothed and absence-normalized result. The ergonomic query answers read it.
    /// </summary>
    private PostureAnalysis? _latestStableAnalysis;
    private VisualHealthSnapshot? _latestVisualSnapshot;
    private BreakStatus? _latestBreakStatus;
    private ActivitySnapshot? _latestActivitySnapshot;
    /// <summary>
    /// Session-clock time in milliseconds of the last analyzed frame. It is read and written
    /// through Interlocked because the frame callback may not run on the UI thread.
    /// </summary>
    private long _lastUiAnalysisMs;
    /// <summary>
    /// Breaks registered by the break engine in this session. It is reset on start and when data is
    /// cleared, and updated with Interlocked.
    /// </summary>
    private int _breaksDetected;
    /// <summary>
    /// Set only by ExitApplication, so that the Closing handler lets the window close even when
    /// close-to-tray is on.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Remembers whether a session lock paused a running session, so that unlock resumes only what
    /// the lock stopped.
    /// </summary>
    private bool _wasMonitoringBeforeSessionLock;
    /// <summary>
    /// Cancels the camera recovery loop. StartCameraRecovery replaces it for each new loop, and
    /// closing or a user start or stop cancels it.
    /// </summary>
    private CancellationTokenSource? _cameraRecoveryCts;
    /// <summary>
    /// Set once closing is allowed to proceed. The recovery loop and the camera error handler check
    /// it so that no new session starts during shutdown.
    /// </summary>
    private bool _isClosing;
    /// <summary>
    /// Latch that lets analyzer tracking be reset only once per stretch of confirmed absence.
    /// Seeing a person again clears it, and so does any calibration reload.
    /// </summary>
    private bool _confirmedAbsenceTrackingReleased;
    /// <summary>
    /// Frames analyzed since the last resource sample. UpdateResourceUsageUi swaps it to zero to
    /// compute the measured detection rate.
    /// </summary>
    private int _analysisFramesSinceResourceSample;
    /// <summary>
    /// The state and issue key last shown in the live trace, each with the UTC time it began, so
    /// the overlay can show how long the current state or posture issue has lasted.
    /// </summary>
    private string _liveTraceStateKey = string.Empty;
    private DateTime _liveTraceStateSinceUtc = DateTime.UtcNow;
    private string _liveTraceIssueKey = string.Empty;
    private DateTime _liveTraceIssueSinceUtc = DateTime.UtcNow;
    /// <summary>
    /// Baseline for the CPU percentage: wall time and process CPU time at the previous resource
    /// sample.
    /// </summary>
    private DateTime _lastResourceSampleUtc = DateTime.UtcNow;
    private TimeSpan _lastProcessCpuTime = TimeSpan.Zero;
    /// <summary>
    /// Stays false while code sets the slider itself, so that the ValueChanged handler does not
    /// write those values back into settings.
    /// </summary>
    private bool _cpuProfileSliderReady;
    /// <summary>
    /// Last time each coach notification was shown. Starting at MinValue lets the first eligible
    /// one show at once.
    /// </summary>
    private DateTime _lastPostureTipUtc = DateTime.MinValue;
    private DateTime _lastExerciseSuggestionUtc = DateTime.MinValue;

    public MainWindow()
    {
        InitializeComponent();
        RestoreWindowPlacement();
        // Subscribed before anything can start the camera, so an error in the first session is
        // already handled.
        _cameraService.Faulted += CameraService_Faulted;
        // The tray menu actions are routed to the same methods the dashboard buttons use.
        _trayService = new TrayService(
            this,
            ToggleMonitoringFromTray,
            ShowGuidedBreakWindow,
            ToggleHud,
            ToggleMiniHud,
            ShowStatisticsWindow,
            ShowPostureGuideWindow,
            ToggleRespiratoryProtection,
            ShowOptionsWindow,
            ExitApplication);
        // Both HUDs call RestoreDashboard when they ask to bring the main window back, and they
        // take their initial layout from the current settings.
        _hudWindow = new ErgoHudWindow(RestoreDashboard);
        _miniHudWindow = new ErgoMiniHudWindow(RestoreDashboard);
        _hudWindow.ApplySettings(App.Settings);
        _miniHudWindow.ApplySettings(App.Settings);
        Closed += MainWindow_Closed;
        Closing += MainWindow_Closing;
        Loaded += MainWindow_Loaded;
        StateChanged += MainWindow_StateChanged;
        // SystemEvents.SessionSwitch is a static event. It is detached in MainWindow_Closed so
        // that the window is not kept referenced after it closes.
        SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
        // The tray starts in the stopped state with no detail text until a session starts.
        _trayService.SetState(TrayState.Stopped, string.Empty);
        _trayService.SetMonitoringState(false);
    }


    private void MainWindow_StateChanged(object? sender, EventArgs e)
    {
        // Only minimizing matters here; restore and maximize are ignored.
        if (WindowState != WindowState.Minimized)
        {
            return;
        }

        // The first minimize ever turns the mini HUD on once and marks that as handled. Later
        // minimizes leave the setting alone, so a user who turns the mini HUD off keeps it off.
        if (!App.Settings.MiniHudFirstMinimizeHandled)
        {
            App.Settings.MiniHudFirstMinimizeHandled = true;
            App.Settings.EnableMiniHud = true;

            // A failed save is only logged. The in-memory settings still apply for the rest of the
            // run.
            try
            {
                App.SettingsService.Save(App.Settings);
            }
            catch (Exception ex)
            {
                StabilityService.Log("MiniHudFirstMinimizeSave", ex);
            }

            _miniHudWindow.ApplySettings(App.Settings);
            _trayService.RefreshTexts();

            // With no session running, the freshly enabled mini HUD shows its stopped view instead
            // of waiting for frames that will not arrive.
            if (!_cameraService.IsRunning)
            {
                _miniHudWindow.SetStopped();
            }
        }

        // Runs on every minimize, including the first, after the mini HUD handling above.
        if (App.Settings.MinimizeToTray)
        {
            _trayService.MinimizeToTray();
        }
    }

    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // The placement is saved on every close attempt, including ones turned into
        // minimize-to-tray below.
        SaveWindowPlacement();

        // With close-to-tray on, a close from the title bar or the keyboard only hides the window
        // to the tray. ExitApplication sets _allowClose so it can really close.
        if (!_allowClose && App.Settings.CloseToTray)
        {
            e.Cancel = true;
            _trayService.MinimizeToTray();
            return;
        }

        // Once closing is certain, any pending recovery loop is cancelled and later camera errors
        // no longer start one.
        _isClosing = true;
        _cameraRecoveryCts?.Cancel();
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Builds the dashboard's initial state from settings before any session exists, then
        // optionally minimizes to the tray and auto-starts monitoring.
        UpdateHeaderMode();
        ApplyPreviewSetting();
        // Maps the stored profile to a slider position: ultra eco 0, Eco 1, Balanced 2, any other
        // profile name 3. It is set before the ready flag, so the handler ignores this change.
        CpuProfileSlider.Value = App.Settings.UltraEcoMode ? 0 : App.Settings.DetectionQualityProfile switch
        {
            "Eco" => 1,
            "Balanced" => 2,
            _ => 3
        };
        _cpuProfileSliderReady = true;
        UpdateQuickCpuProfileText();
        RefreshFeatureBadges();
        Services.UiPreferenceService.ApplyTooltips(this, App.Settings.EnableInterfaceTooltips);
        CalibrationBadgeText.Text = CalibrationStatusText();
        // Each trace row starts in its stopped text with the idle accent, matching what
        // StopMonitoringAsync shows later.
        var idleColor = Color.FromRgb(126, 122, 137);
        SetTraceRow(TraceStateDot, TraceStateText, $"{TraceText("Estado", "State")} · {LocalizationService.T("Stopped")}", idleColor);
        SetTraceRow(TraceDetectionDot, TraceDetectionText, TraceText("Detección · detenida", "Detection · stopped"), idleColor);
        SetTraceRow(TraceEyesDot, TraceEyesText, TraceText("Ojos · no evaluados", "Eyes · not evaluated"), idleColor);
        SetTraceRow(TraceDistanceDot, TraceDistanceText, TraceText("Distancia · --", "Distance · --"), idleColor);
        SetTraceRow(TracePostureDot, TracePostureText, TraceText("Postura · no evaluada", "Posture · not evaluated"), idleColor);
        SetTraceRow(TraceMaskDot, TraceMaskText, TraceText("Mascarilla · --", "Mask · --"), idleColor);
        SetTraceRow(TraceGlassesDot, TraceGlassesText, TraceText("Gafas · --", "Glasses · --"), idleColor);
        _hudWindow.ApplySettings(App.Settings);
        _miniHudWindow.ApplySettings(App.Settings);

        if (App.Settings.EnableErgoHud)
        {
            _hudWindow.SetStopped();
        }

        if (App.Settings.EnableMiniHud)
        {
            _miniHudWindow.SetStopped();
        }

        // Only a launch at Windows startup can start minimized to the tray; a manual launch always
        // shows the window.
        if (App.IsWindowsStartupLaunch && App.Settings.StartMinimizedToTray)
        {
            await Dispatcher.InvokeAsync(_trayService.MinimizeToTray);
        }

        if (App.Settings.AutoStartMonitoring)
        {
            // The startup delay applies only to launches at Windows startup. For example, a
            // 10-second setting waits 10 s after such a launch and 0 s after a manual one.
            var delay = App.IsWindowsStartupLaunch ? App.Settings.StartupDelaySeconds : 0;
            if (delay > 0)
            {
                await Task.Delay(TimeSpan.FromSeconds(delay));
            }

            // silent: false, so a camera that fails to open here shows the error message box.
            await StartMonitoringAsync(silent: false);
        }
    }

    private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        // Keep-awake is always released on lock, whatever the pause setting says. The badge
        // refresh is posted to the dispatcher because it touches controls.
        if (e.Reason == SessionSwitchReason.SessionLock)
        {
            _keepAwake.SetPresenceActive(false);
            Dispatcher.BeginInvoke(() => RefreshFeatureBadges());
        }

        if (!App.Settings.PauseWhenSessionLocked)
        {
            return;
        }

        // A lock pauses the session only if one is running, and the flag records that so unlock
        // resumes only that case.
        if (e.Reason == SessionSwitchReason.SessionLock)
        {
            _wasMonitoringBeforeSessionLock = _cameraService.IsRunning;
            if (_wasMonitoringBeforeSessionLock)
            {
                _ = Dispatcher.BeginInvoke(async () =>
                {
                    try
                    {
                        await StopMonitoringAsync();
                        StabilityService.LogMessage("SESSION", "Monitorización pausada al bloquear Windows.");
                    }
                    catch (Exception ex)
                    {
                        StabilityService.Log("SessionLock", ex);
                    }
                });
            }
        }
        else if (e.Reason == SessionSwitchReason.SessionUnlock && _wasMonitoringBeforeSessionLock && App.Settings.ResumeAfterSessionUnlock)
        {
            _wasMonitoringBeforeSessionLock = false;
            _ = Dispatcher.BeginInvoke(async () =>
            {
                try
                {
                    // Waits 1.2 s after unlock before reopening the camera, then starts with
                    // silent: false so a failure is shown to the user.
                    await Task.Delay(1200);
                    await StartMonitoringAsync(silent: false);
                    StabilityService.LogMessage("SESSION", "Monitorización reanudada tras desbloquear Windows.");
                }
                catch (Exception ex)
                {
                    StabilityService.Log("SessionUnlock", ex);
                }
            });
        }
    }

    /// <summary>
    /// Handles the camera service's Faulted event on the dispatcher, which stops the session and
    /// either starts recovery or tells the user the camera was interrupted.
    /// </summary>
    private void CameraService_Faulted(Exception exception)
    {
        _ = Dispatcher.BeginInvoke(async () =>
        {
            try
            {
                StabilityService.Log("CameraServiceFaulted", exception);
                // cancelRecovery: false leaves the current recovery token alone here.
                // StartCameraRecovery cancels and replaces it right after when recovery is
                // enabled.
                await StopMonitoringAsync(cancelRecovery: false);
                _trayService.SetState(TrayState.Limited, LocalizationService.T("TrayCameraUnavailable"));
                // Recovery starts only when the setting allows it and the window is not closing.
                // Otherwise a notification and a spoken message report the interruption.
                if (App.Settings.AutoRecoverCamera && !_isClosing)
                {
                    StartCameraRecovery();
                    return;
                }

                var message = LocalizationService.T("CameraInterrupted");
                if (App.Settings.EnableNotifications)
                {
                    _trayService.ShowNotification("ErgoWatch PRO", message);
                }
                AudioService.SpeakAsync(message, App.Settings, AudioAlertCategory.System);
            }
            catch (Exception ex)
            {
                StabilityService.Log("CameraFaultRecovery", ex);
            }
        });
    }

    private void StartCameraRecovery()
    {
        // Any earlier recovery loop is cancelled and its source disposed first, so only the newest
        // loop keeps running. The new loop is fire-and-forget.
        _cameraRecoveryCts?.Cancel();
        _cameraRecoveryCts?.Dispose();
        _cameraRecoveryCts = new CancellationTokenSource();
        _ = RecoverCameraAsync(_cameraRecoveryCts.Token);
    }

    /// <summary>
    /// Makes three attempts, after waits of 2, 5 and 10 seconds, so the last attempt comes about 17
    /// s after the error. The first successful start ends the loop with a notification and a spoken
    /// message; after three failures the tray stays limited and the stopped hint is shown again. It
    /// sets controls directly, and StartCameraRecovery, its only caller here, runs on the
    /// dispatcher.
    /// </summary>
    private async Task RecoverCameraAsync(CancellationToken token)
    {
        foreach (var delay in new[] { 2, 5, 10 })
        {
            try
            {
                // The localized text takes the delay in seconds as its only format argument.
                var message = string.Format(LocalizationService.T("CameraRecoveryAttempt"), delay);
                _trayService.SetState(TrayState.Limited, message);
                CameraCorrectionText.Text = message;
                // Cancelling during the wait throws OperationCanceledException, and the catch
                // below ends the loop quietly.
                await Task.Delay(TimeSpan.FromSeconds(delay), token);
                // Re-checked after the wait in case cancellation or closing happened right as the
                // delay ended.
                if (token.IsCancellationRequested || _isClosing)
                {
                    return;
                }

                // silent: true means a failed attempt shows no message box and does not cancel
                // this loop's own token.
                if (await StartMonitoringAsync(silent: true))
                {
                    StabilityService.LogMessage("CAMERA", "Cámara recuperada automáticamente.");
                    var recovered = LocalizationService.T("CameraRecovered");
                    if (App.Settings.EnableNotifications) _trayService.ShowNotification("ErgoWatch PRO", recovered);
                    AudioService.SpeakAsync(recovered, App.Settings, AudioAlertCategory.System);
                    return;
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                // Any other error is logged and the loop moves on to the next, longer wait.
                StabilityService.Log("CameraRecoveryAttempt", ex);
            }
        }

        _trayService.SetState(TrayState.Limited, LocalizationService.T("TrayCameraUnavailable"));
        CameraCorrectionText.SetResourceReference(TextBlock.TextProperty, "StartMonitoringHint");
        var failed = LocalizationService.T("CameraInterrupted");
        if (App.Settings.EnableNotifications) _trayService.ShowNotification("ErgoWatch PRO", failed);
        AudioService.SpeakAsync(failed, App.Settings, AudioAlertCategory.System);
    }

    private async void ToggleMonitoringFromTray()
    {
        // The tray toggle chooses by the camera's running state at the moment of the click.
        if (_cameraService.IsRunning)
        {
            await StopMonitoringAsync();
            return;
        }

        await StartMonitoringAsync(silent: false);
    }

    private async void StartButton_Click(object sender, RoutedEventArgs e)
    {
        await StartMonitoringAsync();
    }

    /// <summary>
    /// Returns true when a session is running on return, whether it was already running or just
    /// started, and false when starting failed. Resets all per-session state before the camera
    /// opens, so the first frame meets clean trackers.
    /// </summary>
    private async Task<bool> StartMonitoringAsync(bool silent = false)
    {
        await _monitoringGate.WaitAsync();
        try
        {
            // Calling it again while running does nothing and reports success, so callers can use
            // it to make sure a session is running.
            if (_cameraService.IsRunning)
            {
                return true;
            }

            // A start by the user cancels any pending recovery loop. Silent starts come from that
            // loop and must not cancel themselves.
            if (!silent)
            {
                _cameraRecoveryCts?.Cancel();
            }

            try
            {
                // All detector models are loaded from Resources/Models under the application base
                // directory.
                string modelsDirectory = Path.Combine(AppContext.BaseDirectory, "Resources", "Models");
                string faceModel = Path.Combine(modelsDirectory, "haarcascade_frontalface_default.xml");
                string eyeModel = Path.Combine(modelsDirectory, "haarcascade_eye_tree_eyeglasses.xml");
                string openEyeModel = Path.Combine(modelsDirectory, "haarcascade_eye.xml");
                string upperBodyModel = Path.Combine(modelsDirectory, "haarcascade_upperbody.xml");
                string profileFaceModel = Path.Combine(modelsDirectory, "haarcascade_profileface.xml");
                string frontalFaceAlt2Model = Path.Combine(modelsDirectory, "haarcascade_frontalface_alt2.xml");
                string yunetModel = Path.Combine(modelsDirectory, "face_detection_yunet_2023mar.onnx");
                // The analyzer is built only once; later starts reuse it. Calibration is reloaded
                // on every start so that the current settings and camera index apply.
                _analyzer ??= new PostureAnalyzer(faceModel, eyeModel, upperBodyModel, profileFaceModel, frontalFaceAlt2Model, yunetModel, openEyeModel);
                _analyzer.LoadCalibration(App.Settings);
                _confirmedAbsenceTrackingReleased = false;
                CalibrationBadgeText.Text = CalibrationStatusText();

                // With the throttle stamp back at 0, a frame is analyzed only once the session
                // clock reaches one interval. At 20 fps, for example, frames before 50 ms are
                // skipped.
                _sessionWatch.Restart();
                Interlocked.Exchange(ref _lastUiAnalysisMs, 0);
                Interlocked.Exchange(ref _breaksDetected, 0);
                _lastResourceSampleUtc = DateTime.UtcNow;
                // CPU time is sampled now so that the first resource reading covers only this
                // session.
                using (var process = Process.GetCurrentProcess())
                {
                    _lastProcessCpuTime = process.TotalProcessorTime;
                }
                _analysisFramesSinceResourceSample = 0;
                // The activity monitor starts before its first snapshot, so the break engine,
                // glove reminder and statistics all share that snapshot as their baseline.
                _activityMonitor.Start(App.Settings.EnableKeyboardMonitoring, App.Settings.EnableMouseMonitoring);
                var initialActivity = _activityMonitor.GetSnapshot();
                _breakEngine.Reset(DateTime.Now, initialActivity);
                _visualHealth.Reset(DateTime.Now);
                _postureFilter.Reset();
                _presenceContext.Reset();
                _postureDrift.Reset();
                _correctionLearning.Reset();
                _markedFlexion.Reset();
                _posturalMovement.Reset();
                _respiratoryProtection.Reset();
                _glassesReminder.Reset();
                _keyboardGloveReminder.Reset(initialActivity);
                // The blink baseline is 0 because the visual monitor was reset just above.
                _statistics.ResetSessionBaseline(initialActivity, 0, DateTime.Now, App.Settings.SaveHistory);

                // ProcessFrameAsync becomes the per-frame callback. The UI switches to running
                // only after this returns without throwing.
                await _cameraService.StartAsync(App.Settings.CameraIndex, ProcessFrameAsync);

                StartButton.IsEnabled = false;
                StopButton.IsEnabled = true;
                CalibrateButton.IsEnabled = true;
                MonitoringText.SetResourceReference(TextBlock.TextProperty, "Monitoring");
                StatusDot.Fill = new SolidColorBrush(Color.FromRgb(67, 190, 112));
                _trayService.SetState(TrayState.Good, string.Empty);
                _trayService.SetMonitoringState(true);
                ApplyPreviewSetting();
                _hudWindow.ApplySettings(App.Settings);
                _miniHudWindow.ApplySettings(App.Settings);
                AudioService.SpeakAsync(LocalizationService.T("MonitoringStartedVoice"), App.Settings, AudioAlertCategory.System);
                return true;
            }
            catch (Exception ex)
            {
                StabilityService.Log("StartMonitoring", ex);
                _activityMonitor.Stop();
                _sessionWatch.Reset();
                _trayService.SetState(TrayState.Limited, LocalizationService.T("TrayCameraUnavailable"));
                _trayService.SetMonitoringState(false);
                _hudWindow.SetStopped();
                _miniHudWindow.SetStopped();
                if (!silent)
                {
                    MessageBox.Show(this, LocalizationService.T("CameraTestFailed"), "ErgoWatch PRO", MessageBoxButton.OK, MessageBoxImage.Error);
                }

                return false;
            }
        }
        finally
        {
            // Released in finally, so a failing or early-returning start never blocks later starts
            // or stops.
            _monitoringGate.Release();
        }
    }

    /// <summary>
    /// Per-frame pipeline. It drops frames that arrive too early, analyzes a private clone under
    /// the analysis gate, normalizes absence, runs every monitor and statistics, stores the latest
    /// results, then applies all UI, tray, HUD and alert updates in one dispatcher call.
    /// </summary>
    private async Task ProcessFrameAsync(Mat inputFrame)
    {
        // Frames that arrive before an analyzer exists are ignored.
        if (_analyzer is null)
        {
            return;
        }

        // The effective detection rate caps AnalysisFps by profile: 5 in ultra eco, 10 in Eco, 15
        // in Balanced, and no cap for any other profile.
        var detectionFps = App.Settings.UltraEcoMode
            ? Math.Min(App.Settings.AnalysisFps, 5)
            : App.Settings.DetectionQualityProfile switch
            {
                "Eco" => Math.Min(App.Settings.AnalysisFps, 10),
                "Balanced" => Math.Min(App.Settings.AnalysisFps, 15),
                _ => App.Settings.AnalysisFps
            };
        // Interval in milliseconds, at least 40, so no more than 25 analyses a second. For
        // example, 20 fps gives 50 ms, Balanced with AnalysisFps 30 gives 15 fps and 66 ms, and a
        // rate of 0 is treated as 1 and gives 1000 ms.
        var interval = Math.Max(40, 1000 / Math.Max(1, detectionFps));
        // Early frames return before any clone is made, so skipped frames cost almost nothing.
        var now = _sessionWatch.ElapsedMilliseconds;
        if (now - Interlocked.Read(ref _lastUiAnalysisMs) < interval)
        {
            return;
        }

        // The stamp is written before the slow analysis, so frames arriving while it runs are
        // dropped by the check above.
        Interlocked.Exchange(ref _lastUiAnalysisMs, now);
        // The analysis works on its own copy, disposed when this method returns, independent of
        // the camera's input buffer.
        using var frame = inputFrame.Clone();
        await _analysisGate.WaitAsync();
        PostureAnalysis rawAnalysis;
        try
        {
            // The preview setting is passed through. The same two trailing flags are true in
            // calibration analyses and false here.
            rawAnalysis = _analyzer.Analyze(frame, App.Settings, App.Settings.ShowCameraPreview, false, false);
        }
        finally
        {
            _analysisGate.Release();
        }
        Interlocked.Increment(ref _analysisFramesSinceResourceSample);
        var activity = _activityMonitor.GetSnapshot();
        // The presence context first adjusts the raw result using keyboard and mouse activity. The
        // filter then smooths it with the configured window, confidence floor and presence grace
        // time.
        var contextualRaw = _presenceContext.Apply(rawAnalysis, activity, App.Settings);
        var analysis = _postureFilter.Apply(
            contextualRaw,
            App.Settings.PostureSmoothingWindow,
            App.Settings.MinimumPostureConfidence,
            App.Settings.PresenceGraceMilliseconds);

        // When the smoothed result has no person and is not in the presence-checking state, it is
        // overwritten with zeroed, absent values. Monitors, statistics and UI then all see the
        // same neutral reading.
        if (!analysis.PersonDetected && analysis.State != "COMPROBANDO PRESENCIA")
        {
            analysis = analysis with
            {
                Confidence = 0,
                PrimaryIssue = "NO_FACE",
                State = "SIN PRESENCIA",
                Detail = "No se detecta presencia",
                Score = 0,
                FaceCoverEstimate = "NO_FACE",
                EyeCount = 0,
                LeftEyeDetected = false,
                RightEyeDetected = false,
                EyeReliability = "UNRELIABLE",
                PresenceEvidence = "NONE",
                PresenceConfidence = 0
            };

            // Tracking is reset only on the first frame of an absence. Later absent frames skip it
            // because of the latch.
            if (!_confirmedAbsenceTrackingReleased)
            {
                // Taken under the same gate as Analyze, so a calibration running on the pool thread
                // never sees its tracking state reset halfway.
                await _analysisGate.WaitAsync();
                try
                {
                    _analyzer.ResetTracking();
                }
                finally
                {
                    _analysisGate.Release();
                }

                _confirmedAbsenceTrackingReleased = true;
            }
        }
        else if (analysis.PersonDetected)
        {
            _confirmedAbsenceTrackingReleased = false;
        }

        // The unsmoothed, presence-adjusted result is kept for the calibration guide previews.
        _latestAnalysis = contextualRaw;
        lock (_frameLock)
        {
            _latestFrame?.Dispose();
            // The stored frame is cloned from the input frame, not from the local copy, because
            // that copy is disposed when the method returns.
            _latestFrame = inputFrame.Clone();
        }
        // Each monitor updates once per analyzed frame. The respiratory and glasses monitors take
        // the activity timestamp in UTC; the others take it as given.
        var breakStatus = _breakEngine.Update(analysis, activity, App.Settings);
        var visual = _visualHealth.Update(contextualRaw, App.Settings, activity.Timestamp);
        var drift = _postureDrift.Update(analysis, App.Settings, activity.Timestamp);
        var learning = _correctionLearning.Update(analysis, App.Settings, activity.Timestamp);
        var flexion = _markedFlexion.Update(analysis, App.Settings, activity.Timestamp);
        var movement = _posturalMovement.Update(analysis, App.Settings, activity.Timestamp);
        var respiratory = _respiratoryProtection.Update(analysis, App.Settings, activity.Timestamp.ToUniversalTime());
        var glasses = _glassesReminder.Update(analysis, App.Settings, activity.Timestamp.ToUniversalTime());
        var gloveReminderDue = _keyboardGloveReminder.Update(activity, App.Settings);
        // These fields are written off the dispatcher and read later by the query answers and the
        // calibration code.
        _latestStableAnalysis = analysis;
        _latestVisualSnapshot = visual;
        _latestBreakStatus = breakStatus;
        _latestActivitySnapshot = activity;
        _statistics.Update(analysis, activity, visual, respiratory, glasses, breakStatus, drift, learning, flexion, movement, App.Settings);
        // Only frames where the break engine reports a newly registered break add to the counter.
        if (breakStatus.BreakRegistered)
        {
            Interlocked.Increment(ref _breaksDetected);
        }

        // With the preview off, the bitmap stays null, and assigning it below clears any old
        // image.
        BitmapSource? bitmap = null;
        if (App.Settings.ShowCameraPreview)
        {
            bitmap = frame.ToBitmapSource();
            // Frozen so that a bitmap built on this thread can be shown by the UI thread.
            bitmap.Freeze();
        }

        // Every UI update for this frame runs in one dispatcher call. HandleAlerts runs last,
        // after the visible state is current, and the method finishes only when the UI work is
        // done.
        await Dispatcher.InvokeAsync(() =>
        {
            CameraImage.Source = bitmap;
            UpdateAnalysisUi(analysis);
            UpdateVisualUi(visual);
            UpdateContextUi(analysis, activity, drift, learning, flexion, movement, respiratory, glasses);
            UpdateLiveTraceOverlay(analysis, visual, respiratory, glasses);
            UpdatePresencePowerState(analysis);
            MaybeShowErgoCoachSuggestions(analysis, breakStatus);
            SessionTimeText.Text = _sessionWatch.Elapsed.ToString(@"hh\:mm\:ss");
            UpdateResourceUsageUi();
            UpdateActivityUi(activity, breakStatus);
            UpdateTrayUi(analysis, breakStatus);
            _hudWindow.Update(analysis, breakStatus, visual, _statistics.GetToday(), flexion, movement);
            _miniHudWindow.Update(analysis, breakStatus, flexion);
            HandleAlerts(analysis, breakStatus, visual, drift, flexion, respiratory, glasses, gloveReminderDue);
        });
    }


    private void UpdateAnalysisUi(PostureAnalysis analysis)
    {
        // A score is shown only with a detected face and a state other than not calibrated or
        // limited; otherwise the score reads "--".
        var hasRealAnalysis = analysis.FaceDetected && analysis.State != "SIN CALIBRAR" && analysis.State != "LIMITADA";
        ScoreText.Text = hasRealAnalysis
            ? analysis.Score.ToString()
            : "--";
        QuickPostureText.Text = hasRealAnalysis
            ? $"{analysis.Score}/100"
            : "--";

        StateText.Text = TranslateState(analysis.State);
        CameraStateText.Text = TranslateState(analysis.State);
        DetailText.Text = LocalizedDetail(analysis);
        CorrectionText.Text = CorrectionFor(analysis);
        CameraCorrectionText.Text = CorrectionFor(analysis);
        ConfidenceText.Text = analysis.FaceDetected ? $"{analysis.Confidence}%" : "--";
        ConfidenceBar.Value = analysis.FaceDetected ? analysis.Confidence : 0;
        var (qualityText, qualityColor) = AnalysisQualityFor(analysis);
        AnalysisQualityText.Text = qualityText;
        AnalysisQualityText.Foreground = new SolidColorBrush(qualityColor);
        // The format "+0.0;-0.0;0.0" always shows a sign: 2.34 shows as "+2.3", -1 as "-1.0" and 0
        // as "0.0". Each angle is shown only when the part it depends on was detected.
        RollText.Text = analysis.EyesDetected ? $"{analysis.HeadRollDegrees:+0.0;-0.0;0.0}°" : "--";
        PitchText.Text = analysis.EyesDetected ? $"{analysis.HeadPitchPercent:+0.0;-0.0;0.0}%" : "--";
        YawText.Text = analysis.EyesDetected ? $"{analysis.HeadYawPercent:+0.0;-0.0;0.0}%" : "--";
        ShoulderText.Text = analysis.ShoulderLineDetected ? $"{analysis.ShoulderAngleDegrees:+0.0;-0.0;0.0}°" : "--";
        NeckText.Text = analysis.UpperBodyDetected ? $"{analysis.NeckOffsetPercent:+0.0;-0.0;0.0}%" : "--";
        DistanceText.Text = analysis.FaceDetected ? $"{analysis.FaceScalePercent:0}%" : "--";

        // The state sets one accent for the text, bar and camera dot, and a softer shade for the
        // pill background.
        var (accent, soft) = PaletteFor(analysis.State);
        StateText.Foreground = new SolidColorBrush(accent);
        StatePill.Background = new SolidColorBrush(soft);
        ConfidenceBar.Foreground = new SolidColorBrush(accent);
        CameraStateDot.Fill = new SolidColorBrush(accent);
    }

    private void UpdateVisualUi(VisualHealthSnapshot visual)
    {
        // The blink and eye rows show Disabled only when their features are off. The eye text is
        // disabled only when both eye closure monitoring and blink estimation are off.
        BlinkRateText.Text = App.Settings.EnableBlinkEstimation ? $"≈ {visual.BlinksPerMinute} / min" : LocalizationService.T("Disabled");
        EyeStateText.Text = !App.Settings.EnableEyeClosureMonitoring && !App.Settings.EnableBlinkEstimation
            ? LocalizationService.T("Disabled")
            : visual.EyeState switch
            {
                "OPEN" => LocalizationService.T("EyeStateOpen"),
                "LEFT_EYE_CLOSED" => string.Format(LocalizationService.T("EyeStateLeftClosed"), visual.EyeClosureMilliseconds),
                "RIGHT_EYE_CLOSED" => string.Format(LocalizationService.T("EyeStateRightClosed"), visual.EyeClosureMilliseconds),
                "LEFT_EYE_CLOSED_LONG" => string.Format(LocalizationService.T("EyeStateLeftClosedLong"), visual.EyeClosureMilliseconds),
                "RIGHT_EYE_CLOSED_LONG" => string.Format(LocalizationService.T("EyeStateRightClosedLong"), visual.EyeClosureMilliseconds),
                "CLOSED_ESTIMATE" => string.Format(LocalizationService.T("EyeStateClosing"), visual.EyeClosureMilliseconds),
                "CLOSED_LONG" => string.Format(LocalizationService.T("EyeStateClosedLong"), visual.EyeClosureMilliseconds),
                "NO_FACE" => LocalizationService.T("EyeStateNoFace"),
                _ => LocalizationService.T("EyeStateUnreliable")
            };
        // The eye colour follows severity: open eyes get one accent, any long closure another,
        // short closures and unreliable readings a warning accent, and anything else a neutral
        // one.
        EyeStateText.Foreground = new SolidColorBrush(visual.EyeState switch
        {
            "OPEN" => Color.FromRgb(46, 150, 86),
            "CLOSED_LONG" or "LEFT_EYE_CLOSED_LONG" or "RIGHT_EYE_CLOSED_LONG" => Color.FromRgb(200, 70, 70),
            "CLOSED_ESTIMATE" or "LEFT_EYE_CLOSED" or "RIGHT_EYE_CLOSED" or "UNRELIABLE" => Color.FromRgb(214, 140, 36),
            _ => Color.FromRgb(110, 106, 122)
        });
        NextVisualBreakText.Text = App.Settings.EnableVisualBreaks ? FormatDuration(visual.NextVisualBreak) : "--";
        // Brightness is shown on a 0–255 scale, or "--" when the lighting state is NONE.
        BrightnessText.Text = visual.LightingState == "NONE" ? "--" : $"{visual.AmbientBrightness:0} / 255";
        LightingText.Text = visual.LightingState switch
        {
            "LOW" => LocalizationService.T("LightingLow"),
            "HIGH" => LocalizationService.T("LightingHigh"),
            "NONE" => "--",
            _ => LocalizationService.T("LightingOk")
        };
        LightingText.Foreground = new SolidColorBrush(visual.LightingState switch
        {
            "OK" => Color.FromRgb(46, 150, 86),
            "NONE" => Color.FromRgb(110, 106, 122),
            _ => Color.FromRgb(214, 140, 36)
        });
        VisualLoadText.Text = App.Settings.EnableVisualLoadScore ? $"{visual.VisualLoadScore} / 100" : "--";
        QuickVisualText.Text = App.Settings.EnableVisualLoadScore ? $"{visual.VisualLoadScore}/100" : "--";
        VisualLoadBar.Value = App.Settings.EnableVisualLoadScore ? visual.VisualLoadScore : 0;
        // The bar accent changes at 70 and at 40. For example, a score of 75 takes the highest
        // band, 55 the middle band and 20 the lowest.
        VisualLoadBar.Foreground = new SolidColorBrush(visual.VisualLoadScore >= 70
            ? Color.FromRgb(200, 70, 70)
            : visual.VisualLoadScore >= 40
                ? Color.FromRgb(214, 140, 36)
                : Color.FromRgb(46, 150, 86));
        ErgoLightText.Text = App.Settings.EnableErgoLight && visual.LightingState != "NONE"
            ? $"≈ {visual.SuggestedBrightnessPercent}%"
            : "--";
    }

    private void UpdateContextUi(PostureAnalysis analysis, ActivitySnapshot activity, PostureDriftSnapshot drift, CorrectionLearningSnapshot learning, MarkedFlexionSnapshot flexion, PosturalMovementSnapshot movement, RespiratoryProtectionSnapshot respiratory, GlassesReminderSnapshot glasses)
    {
        // Presence text is checked in this order: an absent state, then no person (checking), then
        // no face or a limited state, then idle input. Idle means no input for at least max(15,
        // PresentIdleSeconds) seconds, so a setting of 10 still needs 15 s.
        PresenceText.Text = analysis.State == "SIN PRESENCIA"
            ? LocalizationService.T("PresenceAbsent")
            : !analysis.PersonDetected
                ? LocalizationService.T("PresenceChecking")
                : (!analysis.FaceDetected || analysis.State == "LIMITADA")
                    ? LocalizationService.T("PresencePersonFaceLimited")
                    : activity.IdleTime >= TimeSpan.FromSeconds(Math.Max(15, App.Settings.PresentIdleSeconds))
                        ? LocalizationService.T("PresencePresentIdle")
                        : LocalizationService.T("PresenceActive");

        DriftText.Text = !App.Settings.EnablePostureDrift
            ? LocalizationService.T("Disabled")
            : drift.IsDrifting
                ? string.Format(LocalizationService.T("DriftDetectedValue"), drift.ScoreDrop)
                : LocalizationService.T("DriftStable");
        DriftText.Foreground = new SolidColorBrush(drift.IsDrifting
            ? Color.FromRgb(214, 140, 36)
            : Color.FromRgb(46, 150, 86));

        // Shows effective corrections out of opportunities with a percentage, or a no-data text
        // until the first opportunity.
        CorrectionLearningText.Text = !App.Settings.EnableCorrectionLearning
            ? LocalizationService.T("Disabled")
            : learning.Opportunities <= 0
                ? LocalizationService.T("NoCorrectionData")
                : $"{learning.EffectiveCorrections}/{learning.Opportunities} · {learning.EffectivenessPercent}%";

        // The absence and flexion counters come from today's statistics, not from this session.
        var today = _statistics.GetToday();
        AbsenceCountText.Text = today.AbsenceEvents.ToString("N0");
        FlexionCountText.Text = today.MarkedFlexionEvents.ToString("N0");
        FlexionStateText.Text = !App.Settings.EnableMarkedFlexionDetection
            ? LocalizationService.T("Disabled")
            : flexion.Active
                ? LocalizationService.T("MarkedFlexionActive")
                : LocalizationService.T("MarkedFlexionOk");
        FlexionStateText.Foreground = new SolidColorBrush(flexion.Active
            ? Color.FromRgb(200, 70, 70)
            : Color.FromRgb(46, 150, 86));
        PosturalMovementText.Text = App.Settings.EnablePosturalMovementDetection
            ? movement.TotalMovements.ToString("N0")
            : LocalizationService.T("Disabled");
        // This runs after UpdateAnalysisUi has set the camera correction text, so on the frame a
        // movement completes, the movement message replaces the posture correction.
        if (movement.EventCompleted)
        {
            CameraCorrectionText.Text = movement.LastMovementType == "TURN"
                ? LocalizationService.T("PosturalTurnDetected")
                : LocalizationService.T("PosturalTiltDetected");
        }

        // The status row is shown only when both the mode and its dashboard option are on, and its
        // text is built only then.
        RespiratoryStatusRow.Visibility = App.Settings.EnableRespiratoryProtectionMode && App.Settings.RespiratoryShowDashboardStatus
            ? Visibility.Visible
            : Visibility.Collapsed;
        if (RespiratoryStatusRow.Visibility == Visibility.Visible)
        {
            RespiratoryStatusText.Text = respiratory.State switch
            {
                "MANUAL_ACTIVE" => LocalizationService.T("RespiratoryManualActive"),
                "PROBABLE_COVER" => $"{LocalizationService.T("MaskProbable")} · {respiratory.CoverageScore}/100",
                "NO_COVER" => $"{LocalizationService.T("MaskNotDetected")} · {FormatTraceDuration(respiratory.MissingDuration)} · {respiratory.CoverageScore}/100",
                "UNCERTAIN" => $"{LocalizationService.T("MaskEstimateUncertain")} · {FormatTraceDuration(respiratory.MissingDuration)} · {respiratory.CoverageScore}/100",
                "NO_PERSON" => LocalizationService.T("NoPersonInCamera"),
                _ => LocalizationService.T("Disabled")
            };
            // The alert threshold is clamped to 5–120 seconds. With a setting of 200, NO_COVER
            // takes the alert accent only once the mask has been missing 120 s, and the warning
            // accent before that.
            var noMaskMinimum = TimeSpan.FromSeconds(Math.Clamp(App.Settings.RespiratoryNoMaskSeconds, 5, 120));
            RespiratoryStatusText.Foreground = new SolidColorBrush(respiratory.State switch
            {
                "PROBABLE_COVER" => Color.FromRgb(46, 150, 86),
                "NO_COVER" when respiratory.MissingDuration >= noMaskMinimum => Color.FromRgb(200, 70, 70),
                "NO_COVER" => Color.FromRgb(214, 140, 36),
                _ => Color.FromRgb(113, 110, 121)
            });
        }

        GlassesStatusRow.Visibility = App.Settings.EnableGlassesReminder && App.Settings.GlassesShowDashboardStatus
            ? Visibility.Visible
            : Visibility.Collapsed;
        if (GlassesStatusRow.Visibility == Visibility.Visible)
        {
            GlassesStatusText.Text = glasses.State switch
            {
                "MANUAL_ACTIVE" => LocalizationService.T("GlassesManualActive"),
                "PROBABLE_GLASSES" => $"{LocalizationService.T("GlassesProbable")} · {glasses.EstimateScore}/100",
                "PROBABLE_NO_GLASSES" => $"{LocalizationService.T("GlassesNotDetected")} · {FormatTraceDuration(glasses.MissingDuration)} · {glasses.EstimateScore}/100",
                "UNCERTAIN" => $"{LocalizationService.T("GlassesUncertain")} · {FormatTraceDuration(glasses.MissingDuration)} · {glasses.EstimateScore}/100",
                "NO_PERSON" => LocalizationService.T("NoPersonInCamera"),
                _ => LocalizationService.T("Disabled")
            };
            // Same scheme for glasses, clamped to 3–300 seconds.
            var noGlassesMinimum = TimeSpan.FromSeconds(Math.Clamp(App.Settings.GlassesMissingSeconds, 3, 300));
            GlassesStatusText.Foreground = new SolidColorBrush(glasses.State switch
            {
                "PROBABLE_GLASSES" => Color.FromRgb(46, 150, 86),
                "PROBABLE_NO_GLASSES" when glasses.MissingDuration >= noGlassesMinimum => Color.FromRgb(200, 70, 70),
                "PROBABLE_NO_GLASSES" => Color.FromRgb(214, 140, 36),
                _ => Color.FromRgb(113, 110, 121)
            });
        }


        // Audio accent: neutral when both sound and voice are off, healthy when voice is off or
        // speech is available and healthy, and the alert accent otherwise.
        AudioStatusText.Text = BuildAudioStatusText();
        var audioEnabled = App.Settings.EnableSound || App.Settings.EnableVoiceGuidance;
        var voiceHealthy = !App.Settings.EnableVoiceGuidance || (AudioService.IsSpeechAvailable() && AudioService.SpeechHealthy);
        AudioStatusText.Foreground = new SolidColorBrush(
            !audioEnabled
                ? Color.FromRgb(110, 106, 122)
                : voiceHealthy
                    ? Color.FromRgb(46, 150, 86)
                    : Color.FromRgb(200, 70, 70));
    }

    /// <summary>
    /// Rebuilds the seven trace rows on every analyzed frame. Each row gets a dot accent and a text
    /// in the current language, and the state and posture rows show how long the current value has
    /// lasted.
    /// </summary>
    private void UpdateLiveTraceOverlay(
        PostureAnalysis analysis,
        VisualHealthSnapshot visual,
        RespiratoryProtectionSnapshot respiratory,
        GlassesReminderSnapshot glasses)
    {
        var utcNow = DateTime.UtcNow;
        // The state timer restarts only when the state string changes (ordinal comparison), so the
        // duration covers the whole unbroken stretch.
        if (!string.Equals(_liveTraceStateKey, analysis.State, StringComparison.Ordinal))
        {
            _liveTraceStateKey = analysis.State;
            _liveTraceStateSinceUtc = utcNow;
        }

        // Codes that are not posture problems map to an empty key. A stretch of them resets the
        // posture timer just like a change between two real issues does.
        var issueKey = (analysis.PrimaryIssue is "NONE" or "LOW_CONFIDENCE" or "NO_FACE" or "PRESENCE_TRANSITION" or "NOT_CALIBRATED")
            ? string.Empty
            : analysis.PrimaryIssue;
        if (!string.Equals(_liveTraceIssueKey, issueKey, StringComparison.Ordinal))
        {
            _liveTraceIssueKey = issueKey;
            _liveTraceIssueSinceUtc = utcNow;
        }

        var okColor = Color.FromRgb(60, 184, 108);
        var warnColor = Color.FromRgb(226, 154, 57);
        var badColor = Color.FromRgb(205, 78, 78);
        var infoColor = Color.FromRgb(92, 153, 220);
        var idleColor = Color.FromRgb(126, 122, 137);

        var (stateAccent, _) = PaletteFor(analysis.State);
        SetTraceRow(
            TraceStateDot,
            TraceStateText,
            $"{TraceText("Estado", "State")} · {TranslateState(analysis.State)} · {FormatTraceDuration(utcNow - _liveTraceStateSinceUtc)}",
            stateAccent);

        string detectionText;
        Color detectionColor;
        // Without a face, the row names the evidence that still shows a person, or whether
        // presence is being checked or is absent.
        if (!analysis.FaceDetected)
        {
            detectionText = analysis.PersonDetected
                ? analysis.PresenceEvidence switch
                {
                    "BODY" => LocalizationService.T("TracePresentBody"),
                    "EYES" => LocalizationService.T("TracePresentEyes"),
                    "CONTINUITY" => LocalizationService.T("TracePresentContinuity"),
                    _ => LocalizationService.T("PresencePersonFaceLimited")
                }
                : analysis.State == "COMPROBANDO PRESENCIA"
                    ? LocalizationService.T("PresenceChecking")
                    : LocalizationService.T("StateNoPresence");
            detectionColor = analysis.PersonDetected ? warnColor : idleColor;
        }
        else
        {
            var missing = new List<string>();
            if (!analysis.EyesDetected) missing.Add(TraceText("ojos", "eyes"));
            // Body and shoulder parts count as missing only when the features that use them are
            // enabled, so a disabled feature cannot make detection look partial.
            if (App.Settings.EnableAdvancedPosture && !analysis.UpperBodyDetected) missing.Add(TraceText("torso", "body"));
            if (App.Settings.EnableAdvancedPosture && App.Settings.EnableShoulderAnalysis && !analysis.ShoulderLineDetected) missing.Add(TraceText("hombros", "shoulders"));
            detectionText = missing.Count == 0
                ? TraceText("Detección · completa", "Detection · full")
                : TraceText("Detección · parcial", "Detection · partial") + ": " + string.Join(", ", missing);
            detectionColor = missing.Count == 0 ? okColor : warnColor;
        }

        SetTraceRow(TraceDetectionDot, TraceDetectionText, detectionText, detectionColor);

        string eyesText;
        Color eyesColor;
        switch (visual.EyeState)
        {
            case "OPEN":
                eyesText = TraceText("Ojos · abiertos", "Eyes · open");
                break;
            case "LEFT_EYE_CLOSED":
                eyesText = $"{TraceText("Ojo izquierdo · cerrado", "Left eye · closed")} · {visual.EyeClosureMilliseconds} ms";
                break;
            case "RIGHT_EYE_CLOSED":
                eyesText = $"{TraceText("Ojo derecho · cerrado", "Right eye · closed")} · {visual.EyeClosureMilliseconds} ms";
                break;
            case "LEFT_EYE_CLOSED_LONG":
                eyesText = $"{TraceText("Ojo izquierdo · cerrado prolongado", "Left eye · closed for long")} · {visual.EyeClosureMilliseconds} ms";
                break;
            case "RIGHT_EYE_CLOSED_LONG":
                eyesText = $"{TraceText("Ojo derecho · cerrado prolongado", "Right eye · closed for long")} · {visual.EyeClosureMilliseconds} ms";
                break;
            case "CLOSED_ESTIMATE":
                eyesText = $"{TraceText("Ojos · cerrados", "Eyes · closed")} · {visual.EyeClosureMilliseconds} ms";
                break;
            case "CLOSED_LONG":
                eyesText = $"{TraceText("Ojos · cerrados prolongado", "Eyes · prolonged closure")} · {visual.EyeClosureMilliseconds} ms";
                break;
            case "NO_FACE":
                eyesText = TraceText("Ojos · no evaluados", "Eyes · not evaluated");
                break;
            default:
                eyesText = TraceText("Ojos · lectura insuficiente", "Eyes · insufficient reading");
                break;
        }

        eyesColor = visual.EyeState switch
        {
            "OPEN" => okColor,
            "CLOSED_LONG" or "LEFT_EYE_CLOSED_LONG" or "RIGHT_EYE_CLOSED_LONG" => badColor,
            "NO_FACE" => idleColor,
            _ => warnColor
        };

        SetTraceRow(TraceEyesDot, TraceEyesText, eyesText, eyesColor);

        // Distance is relative face size in percent. It takes the warning accent only when the
        // primary issue is too close or too far.
        var distanceText = analysis.FaceDetected
            ? $"{TraceText("Distancia", "Distance")} · {analysis.FaceScalePercent:0}%"
            : $"{TraceText("Distancia", "Distance")} · --";
        var distanceColor = !analysis.FaceDetected
            ? idleColor
            : analysis.PrimaryIssue is "TOO_CLOSE" or "TOO_FAR"
                ? warnColor
                : infoColor;
        SetTraceRow(TraceDistanceDot, TraceDistanceText, distanceText, distanceColor);

        string postureText;
        Color postureColor;
        // The posture row shows the issue label and its duration whenever the issue key is not
        // empty, and stable otherwise.
        if (!analysis.FaceDetected)
        {
            postureText = TraceText("Postura · no evaluada", "Posture · not evaluated");
            postureColor = idleColor;
        }
        else if (!string.IsNullOrWhiteSpace(issueKey))
        {
            postureText = $"{TraceText("Postura", "Posture")} · {TraceIssueLabel(issueKey)} · {FormatTraceDuration(utcNow - _liveTraceIssueSinceUtc)}";
            postureColor = warnColor;
        }
        else
        {
            postureText = TraceText("Postura · estable", "Posture · stable");
            postureColor = okColor;
        }

        SetTraceRow(TracePostureDot, TracePostureText, postureText, postureColor);

        string respiratoryText;
        Color respiratoryColor;
        // The mask row is idle when the mode is off. Unknown states show as checking with the
        // coverage score.
        if (!respiratory.ModeEnabled)
        {
            respiratoryText = TraceText("Mascarilla · desactivada", "Mask · disabled");
            respiratoryColor = idleColor;
        }
        else
        {
            respiratoryText = respiratory.State switch
            {
                "MANUAL_ACTIVE" => TraceText("Mascarilla · cámara desactivada", "Mask · camera estimate disabled"),
                "PROBABLE_COVER" => $"{TraceText("Mascarilla · probable", "Mask · probable")} · {respiratory.CoverageScore}/100",
                "NO_COVER" => $"{TraceText("Mascarilla · NO detectada", "Mask · NOT detected")} · {FormatTraceDuration(respiratory.MissingDuration)} · {respiratory.CoverageScore}/100",
                "NO_PERSON" => TraceText("Mascarilla · no evaluada (sin persona)", "Mask · not evaluated (no person)"),
                _ => $"{TraceText("Mascarilla · comprobando", "Mask · checking")} · {respiratory.CoverageScore}/100"
            };
            var noMaskMinimum = TimeSpan.FromSeconds(Math.Clamp(App.Settings.RespiratoryNoMaskSeconds, 5, 120));
            respiratoryColor = respiratory.State switch
            {
                "PROBABLE_COVER" => okColor,
                "NO_COVER" when respiratory.MissingDuration >= noMaskMinimum => badColor,
                "NO_COVER" => warnColor,
                "NO_PERSON" => idleColor,
                _ => infoColor
            };
        }

        SetTraceRow(TraceMaskDot, TraceMaskText, respiratoryText, respiratoryColor);

        string glassesText;
        Color glassesColor;
        // The glasses row has three tiers: mode off, manual reminder without a camera estimate,
        // and camera estimate states.
        if (!glasses.ModeEnabled)
        {
            glassesText = TraceText("Gafas · desactivadas", "Glasses · disabled");
            glassesColor = idleColor;
        }
        else if (!glasses.CameraEstimateEnabled)
        {
            glassesText = TraceText("Gafas · recordatorio manual", "Glasses · manual reminder");
            glassesColor = infoColor;
        }
        else
        {
            glassesText = glasses.State switch
            {
                "PROBABLE_GLASSES" => $"{TraceText("Gafas · detectadas", "Glasses · detected")} · {glasses.EstimateScore}/100",
                "PROBABLE_NO_GLASSES" => $"{TraceText("Gafas · NO detectadas", "Glasses · NOT detected")} · {FormatTraceDuration(glasses.MissingDuration)} · {glasses.EstimateScore}/100",
                "NO_PERSON" => TraceText("Gafas · no evaluadas (sin persona)", "Glasses · not evaluated (no person)"),
                _ => $"{TraceText("Gafas · comprobando", "Glasses · checking")} · {glasses.EstimateScore}/100"
            };
            var noGlassesMinimum = TimeSpan.FromSeconds(Math.Clamp(App.Settings.GlassesMissingSeconds, 3, 300));
            glassesColor = glasses.State switch
            {
                "PROBABLE_GLASSES" => okColor,
                "PROBABLE_NO_GLASSES" when glasses.MissingDuration >= noGlassesMinimum => badColor,
                "PROBABLE_NO_GLASSES" => warnColor,
                "NO_PERSON" => idleColor,
                _ => infoColor
            };
        }

        SetTraceRow(TraceGlassesDot, TraceGlassesText, glassesText, glassesColor);
    }

    /// <summary>
    /// The row text is always white; only the dot carries the accent.
    /// </summary>
    private static void SetTraceRow(
        System.Windows.Shapes.Ellipse dot,
        System.Windows.Controls.TextBlock textBlock,
        string text,
        Color accent)
    {
        dot.Fill = new SolidColorBrush(accent);
        textBlock.Text = text;
        textBlock.Foreground = Brushes.White;
    }

    /// <summary>
    /// Durations under an hour show as minutes:seconds, and from one hour on as
    /// hours:minutes:seconds. For example, 75 s gives "01:15" and 3725 s gives "01:02:05".
    /// </summary>
    private static string FormatTraceDuration(TimeSpan value)
    {
        return value.TotalHours >= 1
            ? value.ToString(@"hh\:mm\:ss")
            : value.ToString(@"mm\:ss");
    }

    /// <summary>
    /// Returns the Spanish text when the current language is "es" (case-insensitive) and the
    /// English text for any other language.
    /// </summary>
    private static string TraceText(string es, string en)
        => string.Equals(LocalizationService.CurrentLanguage, "es", StringComparison.OrdinalIgnoreCase) ? es : en;

    private static string TraceIssueLabel(string issue)
    {
        // Issue codes not listed here are shown as the raw code.
        return issue switch
        {
            "HEAD_TILT_LEFT" => TraceText("Cabeza inclinada a la izquierda", "Head tilted left"),
            "HEAD_TILT_RIGHT" => TraceText("Cabeza inclinada a la derecha", "Head tilted right"),
            "HEAD_TILT" => TraceText("Cabeza inclinada", "Head tilted"),
            "HEAD_DOWN" => TraceText("Cabeza baja", "Head down"),
            "HEAD_UP" => TraceText("Cabeza alta", "Head up"),
            "HEAD_LEFT" => TraceText("Giro a la izquierda", "Turned left"),
            "HEAD_RIGHT" => TraceText("Giro a la derecha", "Turned right"),
            "TOO_CLOSE" => TraceText("Demasiado cerca", "Too close"),
            "TOO_FAR" => TraceText("Demasiado lejos", "Too far"),
            "SHOULDERS_LEFT_HIGH" => TraceText("Hombro izquierdo elevado", "Left shoulder high"),
            "SHOULDERS_RIGHT_HIGH" => TraceText("Hombro derecho elevado", "Right shoulder high"),
            "SHOULDERS" => TraceText("Hombros desnivelados", "Shoulders uneven"),
            "NECK_LEFT" => TraceText("Cabeza/cuello desplazado a la izquierda", "Head/neck shifted left"),
            "NECK_RIGHT" => TraceText("Cabeza/cuello desplazado a la derecha", "Head/neck shifted right"),
            _ => issue
        };
    }

    private void UpdateActivityUi(ActivitySnapshot activity, BreakStatus status)
    {
        ContinuousWorkText.Text = FormatDuration(status.ContinuousWork);
        NextBreakText.Text = FormatDuration(status.NextStandBreak);
        // Read with Volatile because the frame pipeline increments it through Interlocked.
        BreaksDetectedText.Text = Volatile.Read(ref _breaksDetected).ToString("N0");
        KeyboardCountText.Text = activity.Keystrokes.ToString("N0");
        MouseDistanceText.Text = FormatMouseDistance(activity.MouseMeters);
        MouseClicksText.Text = activity.MouseClicks.ToString("N0");
        ScrollStepsText.Text = activity.ScrollSteps.ToString("N0");
        WristLoadText.Text = $"{status.WristLoadScore} / 100";
        WristLoadBar.Value = status.WristLoadScore;
        QuickWristText.Text = $"{status.WristLoadScore}/100";
        QuickBreakText.Text = FormatDuration(status.NextStandBreak);

        // With no sustained issue, the row shows the none text and the next-alert field is
        // cleared.
        if (string.IsNullOrWhiteSpace(status.SustainedPostureIssue))
        {
            SustainedPostureText.Text = LocalizationService.T("SustainedPostureNone");
            SustainedPostureText.Foreground = new SolidColorBrush(Color.FromRgb(46, 150, 86));
            NextPostureAlertText.Text = "--";
            NextPostureAlertText.Foreground = new SolidColorBrush(Color.FromRgb(110, 106, 122));
            return;
        }

        SustainedPostureText.Text = TraceIssueLabel(status.SustainedPostureIssue) + " · " + FormatTraceDuration(status.SustainedPostureDuration);
        SustainedPostureText.Foreground = new SolidColorBrush(Color.FromRgb(200, 70, 70));

        // When posture cannot be measured, the countdown is shown as paused instead of a time.
        if (!status.PostureMeasurable)
        {
            NextPostureAlertText.Text = LocalizationService.T("PostureAlertPaused");
            NextPostureAlertText.Foreground = new SolidColorBrush(Color.FromRgb(110, 106, 122));
            return;
        }

        // A reminder time of zero or less means the posture alert is due now.
        if (status.NextPostureReminder <= TimeSpan.Zero)
        {
            NextPostureAlertText.Text = LocalizationService.T("PostureAlertNow");
            NextPostureAlertText.Foreground = new SolidColorBrush(Color.FromRgb(200, 70, 70));
            return;
        }

        NextPostureAlertText.Text = FormatTraceDuration(status.NextPostureReminder);
        NextPostureAlertText.Foreground = new SolidColorBrush(Color.FromRgb(214, 140, 36));
    }

    private void UpdateTrayUi(PostureAnalysis analysis, BreakStatus status)
    {
        // Tray state is chosen in this order: an absent state, then anything without a usable
        // reading (no face, limited, checking or not calibrated), then a correct state, and every
        // other state is a warning.
        var trayState = analysis.State == "SIN PRESENCIA"
            ? TrayState.Absent
            : !analysis.FaceDetected || analysis.State is "LIMITADA" or "COMPROBANDO PRESENCIA" or "SIN CALIBRAR"
            ? TrayState.Limited
            : analysis.State == "CORRECTA"
                ? TrayState.Good
                : TrayState.Warning;
        // Shows the time to the next stand break, or the break-due text once that time is zero or
        // less.
        var breakText = status.NextStandBreak > TimeSpan.Zero
            ? LocalizationService.T("TrayBreakShort") + " " + FormatDuration(status.NextStandBreak)
            : LocalizationService.T("TrayBreakDue");
        // The score prefix follows the same rule as the dashboard score. For example, score 78
        // with 12 minutes to a break gives "78/100 · " followed by the break text.
        var prefix = analysis.FaceDetected && analysis.State != "LIMITADA" && analysis.State != "SIN CALIBRAR"
            ? $"{analysis.Score}/100 · "
            : analysis.State == "SIN PRESENCIA"
                ? string.Empty
                : analysis.State == "COMPROBANDO PRESENCIA"
                    ? LocalizationService.T("PresenceChecking") + " · "
                    : analysis.State == "LIMITADA"
                        ? LocalizationService.T("StateLimited") + " · "
                        : string.Empty;

        _trayService.SetState(trayState, prefix + breakText);
    }

    /// <summary>
    /// Gathers every alert that is due on this frame into one tray notification and a list of
    /// spoken messages, plays one cue, then speaks each message in the order collected.
    /// </summary>
    private void HandleAlerts(
        PostureAnalysis analysis,
        BreakStatus status,
        VisualHealthSnapshot visual,
        PostureDriftSnapshot drift,
        MarkedFlexionSnapshot flexion,
        RespiratoryProtectionSnapshot respiratory,
        GlassesReminderSnapshot glasses,
        bool gloveReminderDue)
    {
        var messages = new List<string>();
        var spoken = new List<(string Text, AudioAlertCategory Category)>();

        // Adds a localized message both to the notification and to the speech list.
        void Add(string key, AudioAlertCategory category)
        {
            var message = LocalizationService.T(key);
            messages.Add(message);
            spoken.Add((message, category));
        }

        // Adds an already built text, skipping empty or blank ones so that no blank line or empty
        // speech results.
        void AddDynamic(string text, AudioAlertCategory category)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            messages.Add(text);
            spoken.Add((text, category));
        }

        // The guided-break hint follows the stand, wrist and posture alerts. It is added last, and
        // only when its setting is on.
        var guidedSuggestionAvailable = status.StandBreakDue || status.WristBreakDue || status.PostureAlertDue;
        string? spokenPostureCorrection = null;

        if (status.StandBreakDue)
        {
            Add("StandBreakMessage", AudioAlertCategory.Break);
        }

        if (status.WristBreakDue)
        {
            Add("WristBreakMessage", AudioAlertCategory.Break);
        }

        if (status.PostureAlertDue)
        {
            // The correction text is kept so the loop below can send it through the
            // posture-correction speech call instead of the generic one.
            spokenPostureCorrection = CorrectionForIssue(status.SustainedPostureIssue);
            AddDynamic(spokenPostureCorrection, AudioAlertCategory.Posture);
        }

        if (visual.VisualBreakDue)
        {
            Add("VisualBreakMessage", AudioAlertCategory.Visual);
        }

        if (visual.LightingAlertDue)
        {
            Add("LightingAlertMessage", AudioAlertCategory.Visual);
        }

        if (visual.VisualLoadAlertDue)
        {
            Add("VisualLoadAlertMessage", AudioAlertCategory.Visual);
        }

        if (visual.EyeClosureAlertDue)
        {
            // A long closure of one eye gets its own message; every other closure alert uses the
            // general one.
            Add(
                visual.EyeState is "LEFT_EYE_CLOSED_LONG" or "RIGHT_EYE_CLOSED_LONG"
                    ? "EyeOneClosedAlertMessage"
                    : "EyeClosureAlertMessage",
                AudioAlertCategory.Visual);
        }

        if (drift.AlertDue)
        {
            Add("PostureDriftAlertMessage", AudioAlertCategory.Posture);
        }

        if (flexion.EventStarted)
        {
            Add("MarkedFlexionAlertMessage", AudioAlertCategory.Posture);
        }

        if (respiratory.ReminderDue)
        {
            Add("RespiratoryMaskReminder", AudioAlertCategory.Respiratory);
        }

        if (glasses.ReminderDue)
        {
            Add("GlassesReminderMessage", AudioAlertCategory.Visual);
        }


        if (gloveReminderDue)
        {
            Add("KeyboardGloveReminderMessage", AudioAlertCategory.Hygiene);
        }

        if (guidedSuggestionAvailable && App.Settings.EnableGuidedBreakSuggestions)
        {
            Add("GuidedBreakAvailableMessage", AudioAlertCategory.Break);
        }

        // Frames with no alert due return here, so no cue plays and no notification appears.
        if (messages.Count == 0)
        {
            return;
        }

        if (App.Settings.EnableNotifications)
        {
            _trayService.ShowNotification("ErgoWatch PRO", string.Join(Environment.NewLine, messages));
        }

        // One cue per frame, in the category of the first alert collected. The order of the checks
        // above sets that priority: a stand break wins over everything else.
        AudioService.PlayCue(App.Settings, spoken[0].Category);
        foreach (var alert in spoken)
        {
            // The posture correction is recognised by category and an exact ordinal text match
            // with the saved correction.
            if (!string.IsNullOrWhiteSpace(spokenPostureCorrection)
                && alert.Category == AudioAlertCategory.Posture
                && string.Equals(alert.Text, spokenPostureCorrection, StringComparison.Ordinal))
            {
                AudioService.SpeakPostureCorrectionAsync(alert.Text, App.Settings);
                continue;
            }

            AudioService.SpeakAsync(alert.Text, App.Settings, alert.Category);
        }
    }

    private static string BuildAudioStatusText()
    {
        // Checked in this order: audio fully off, voice unavailable, voice in error. Only a
        // working setup lists the active channels.
        if (!App.Settings.EnableSound && !App.Settings.EnableVoiceGuidance)
        {
            return LocalizationService.T("AudioStatusDisabled");
        }

        if (App.Settings.EnableVoiceGuidance && !AudioService.IsSpeechAvailable())
        {
            return LocalizationService.T("AudioStatusVoiceUnavailable");
        }

        if (App.Settings.EnableVoiceGuidance && !AudioService.SpeechHealthy)
        {
            return LocalizationService.T("AudioStatusVoiceError");
        }

        var parts = new List<string>();
        if (App.Settings.EnableSound)
        {
            parts.Add(LocalizationService.T("AudioStatusCueOn"));
        }

        if (App.Settings.EnableVoiceGuidance)
        {
            parts.Add(LocalizationService.T("AudioStatusVoiceOn"));
        }

        // The latest of the last cue and the last successful speech. When both are still MinValue,
        // nothing has played yet and the time is left out.
        var last = new[] { AudioService.LastCueUtc, AudioService.LastSpeechSuccessUtc }.Max();
        if (last != DateTime.MinValue)
        {
            parts.Add(string.Format(LocalizationService.T("AudioStatusLastOk"), last.ToLocalTime().ToString("HH:mm:ss")));
        }

        return string.Join(" · ", parts);
    }

    private void UpdateResourceUsageUi()
    {
        // Samples at most once a second, however many frames call it.
        var now = DateTime.UtcNow;
        var elapsed = now - _lastResourceSampleUtc;
        if (elapsed < TimeSpan.FromSeconds(1))
        {
            return;
        }

        try
        {
            using var process = Process.GetCurrentProcess();
            var currentCpu = process.TotalProcessorTime;
            var cpuDelta = currentCpu - _lastProcessCpuTime;
            // Process CPU time over wall time, divided by core count. For example, 500 ms of CPU
            // over 1000 ms on 4 cores gives 12.5%. The value is clamped to 0–100 when shown.
            var percent = elapsed.TotalMilliseconds <= 0
                ? 0
                : cpuDelta.TotalMilliseconds / elapsed.TotalMilliseconds / Math.Max(1, Environment.ProcessorCount) * 100.0;
            // Measured rate: frames counted since the last sample divided by elapsed seconds, with
            // the counter swapped to zero in the same step. For example, 12 frames in 1.2 s gives
            // 10.0.
            var detectionFps = Interlocked.Exchange(ref _analysisFramesSinceResourceSample, 0) / Math.Max(0.001, elapsed.TotalSeconds);
            // Working set converted from bytes to megabytes.
            var memoryMb = process.WorkingSet64 / 1024.0 / 1024.0;

            ResourceCpuText.Text = $"{Math.Clamp(percent, 0, 100):0.0}%";
            QuickCpuUsageText.Text = $"{Math.Clamp(percent, 0, 100):0}%";
            ResourceRamText.Text = $"{memoryMb:0} MB";
            ResourceFpsText.Text = $"{detectionFps:0.0}";
            ResourceProfileText.Text = App.Settings.UltraEcoMode
                ? LocalizationService.T("QualityUltraEco")
                : App.Settings.DetectionQualityProfile switch
                {
                    "Eco" => LocalizationService.T("QualityEco"),
                    "Balanced" => LocalizationService.T("QualityBalanced"),
                    _ => LocalizationService.T("QualityPrecision")
                };
            // The baseline moves only after a successful sample. If reading the process throws,
            // the next sample covers the longer span.
            _lastProcessCpuTime = currentCpu;
            _lastResourceSampleUtc = now;
        }
        catch
        {
            // Los recursos son informativos y no deben interrumpir la detección.
        }
    }


    private void CpuProfileSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Ignores changes made while code positions the slider.
        if (!_cpuProfileSliderReady)
        {
            return;
        }

        // Rounds and clamps the position. 0 sets ultra eco with the Eco profile at 5 fps, 1 sets
        // Eco at 10, 2 sets Balanced at 15 and 3 sets Precision at 20. ProcessFrameAsync reads
        // these settings on every frame, so a change applies from the next frame.
        var mode = Math.Clamp((int)Math.Round(CpuProfileSlider.Value), 0, 3);
        App.Settings.UltraEcoMode = mode == 0;
        App.Settings.DetectionQualityProfile = mode switch
        {
            0 => "Eco",
            1 => "Eco",
            2 => "Balanced",
            _ => "Precision"
        };
        App.Settings.AnalysisFps = mode switch
        {
            0 => 5,
            1 => 10,
            2 => 15,
            _ => 20
        };
        UpdateQuickCpuProfileText();

        // Saved at once; a failed save is logged and the in-memory change still applies.
        try
        {
            App.SettingsService.Save(App.Settings);
        }
        catch (Exception ex)
        {
            StabilityService.Log("QuickCpuProfileSave", ex);
        }
    }

    private void UpdateQuickCpuProfileText()
    {
        // Returns early while the profile label does not exist yet. The resource label is updated
        // only when present.
        if (CpuQuickProfileText is null)
        {
            return;
        }

        var text = App.Settings.UltraEcoMode
            ? LocalizationService.T("QualityUltraEco")
            : App.Settings.DetectionQualityProfile switch
            {
                "Eco" => LocalizationService.T("QualityEco"),
                "Balanced" => LocalizationService.T("QualityBalanced"),
                _ => LocalizationService.T("QualityPrecision")
            };
        CpuQuickProfileText.Text = text;
        if (ResourceProfileText is not null)
        {
            ResourceProfileText.Text = text;
        }
    }

    private void UpdatePresencePowerState(PostureAnalysis analysis)
    {
        // The system is kept awake only while a session runs, a person is detected, the state is
        // not absent and the setting is on. This is re-evaluated on every analyzed frame.
        var userPresent = _cameraService.IsRunning && analysis.PersonDetected && analysis.State != "SIN PRESENCIA";
        _keepAwake.SetPresenceActive(App.Settings.KeepSystemAwakeWhenPresent && userPresent);
        RefreshFeatureBadges();
    }

    private void RefreshFeatureBadges()
    {
        // Each control is null-checked before its visibility is set from settings or keep-awake
        // state.
        if (VoiceModeBadge is not null)
        {
            VoiceModeBadge.Visibility = App.Settings.EnableVoiceGuidance
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        if (KeepAwakeBadge is not null)
        {
            KeepAwakeBadge.Visibility = _keepAwake.IsActive
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        if (ErgoQueryButton is not null)
        {
            ErgoQueryButton.Visibility = App.Settings.EnableErgonomicVoiceQuery
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        if (ErgoQueryCompactButton is not null)
        {
            ErgoQueryCompactButton.Visibility = App.Settings.EnableErgonomicVoiceQuery
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        if (CoachStatusRow is not null)
        {
            CoachStatusRow.Visibility = (App.Settings.EnablePostureTips || App.Settings.EnableExerciseSuggestions)
                ? Visibility.Visible
                : Visibility.Collapsed;

            // With coaching on and no session running, the coach row shows the waiting text.
            if (CoachStatusRow.Visibility == Visibility.Visible && !_cameraService.IsRunning)
            {
                CoachStatusText.Text = LocalizationService.T("ErgoCoachWaitingPresence");
            }
        }
    }


    /// <summary>
    /// Updates the coach row on every frame, and shows posture tips and exercise suggestions as
    /// tray notifications, each with its own minimum interval.
    /// </summary>
    private void MaybeShowErgoCoachSuggestions(PostureAnalysis analysis, BreakStatus status)
    {
        var coachEnabled = App.Settings.EnablePostureTips || App.Settings.EnableExerciseSuggestions;
        if (CoachStatusRow is not null)
        {
            CoachStatusRow.Visibility = coachEnabled ? Visibility.Visible : Visibility.Collapsed;
        }

        if (!coachEnabled)
        {
            return;
        }

        // Without a detected person, the row waits and no notification is considered.
        if (!analysis.PersonDetected)
        {
            CoachStatusText.Text = LocalizationService.T("ErgoCoachWaitingPresence");
            return;
        }

        if (string.IsNullOrWhiteSpace(status.SustainedPostureIssue))
        {
            CoachStatusText.Text = LocalizationService.T("ErgoCoachStable");
            return;
        }

        var issueText = CorrectionForIssue(status.SustainedPostureIssue);
        // The exercise hint is added once the sustained issue has lasted max(20,
        // MinimumBadPostureSeconds) seconds. A setting of 10 still needs 20 s, while 45 needs 45
        // s.
        CoachStatusText.Text = App.Settings.EnableExerciseSuggestions
            && status.SustainedPostureDuration >= TimeSpan.FromSeconds(Math.Max(20, App.Settings.MinimumBadPostureSeconds))
                ? issueText + " · " + LocalizationService.T("ExerciseSuggestionShort")
                : issueText;

        var now = DateTime.UtcNow;
        // A posture tip appears at most every 5 minutes, and only with notifications on. The
        // timestamp moves only when a tip is actually shown.
        if (App.Settings.EnablePostureTips
            && App.Settings.EnableNotifications
            && now - _lastPostureTipUtc >= TimeSpan.FromMinutes(5))
        {
            _lastPostureTipUtc = now;
            var notification = LocalizationService.T("PostureTipPrefix") + " " + issueText;
            _trayService.ShowNotification("ErgoWatch PRO", notification);
        }

        // Exercise suggestions use the same duration threshold as the hint above and appear at
        // most every 15 minutes.
        if (App.Settings.EnableExerciseSuggestions
            && App.Settings.EnableNotifications
            && status.SustainedPostureDuration >= TimeSpan.FromSeconds(Math.Max(20, App.Settings.MinimumBadPostureSeconds))
            && now - _lastExerciseSuggestionUtc >= TimeSpan.FromMinutes(15))
        {
            _lastExerciseSuggestionUtc = now;
            _trayService.ShowNotification("ErgoWatch PRO", LocalizationService.T("ExerciseSuggestionMessage"));
        }
    }

    private static string FormatMouseDistance(double meters)
    {
        // Under 1000 m the distance shows as whole metres, otherwise as kilometres with two
        // decimals. For example, 850 gives "≈ 850 m" and 2345 gives "≈ 2.35 km", with the current
        // culture's decimal separator.
        return meters < 1000
            ? $"≈ {meters:0} m"
            : $"≈ {meters / 1000.0:0.00} km";
    }

    private static string FormatDuration(TimeSpan value)
    {
        return value.TotalHours >= 1
            ? value.ToString(@"hh\:mm\:ss")
            : value.ToString(@"mm\:ss");
    }

    private static string TranslateState(string state)
    {
        // The analyzer's state strings map to localized labels; an unknown state is shown as it
        // is.
        return state switch
        {
            "CORRECTA" => LocalizationService.T("StateCorrect"),
            "MEJORABLE" => LocalizationService.T("StateImprove"),
            "REVISAR POSTURA" => LocalizationService.T("StateReview"),
            "DEMASIADO CERCA" => LocalizationService.T("StateTooClose"),
            "SIN PRESENCIA" => LocalizationService.T("StateNoPresence"),
            "COMPROBANDO PRESENCIA" => LocalizationService.T("PresenceChecking"),
            "LIMITADA" => LocalizationService.T("StateLimited"),
            "SIN CALIBRAR" => LocalizationService.T("StateNotCalibrated"),
            _ => state
        };
    }

    private static string CorrectionFor(PostureAnalysis analysis)
    {
        // Checked in this order: presence checking, no person, no face or a limited state, not
        // calibrated. Only then is the primary issue turned into a correction.
        if (!analysis.PersonDetected && analysis.State == "COMPROBANDO PRESENCIA")
        {
            return LocalizationService.T("CorrectionCheckingPresence");
        }

        if (!analysis.PersonDetected)
        {
            return LocalizationService.T("CorrectionNoFace");
        }

        if (!analysis.FaceDetected || analysis.State == "LIMITADA")
        {
            return LocalizationService.T("CorrectionImproveDetection");
        }

        if (analysis.State == "SIN CALIBRAR")
        {
            return LocalizationService.T("CorrectionCalibrate");
        }

        return CorrectionForIssue(analysis.PrimaryIssue);
    }

    private static string CorrectionForIssue(string issue)
    {
        // Any code not listed, including NONE, gives the good-posture message.
        return issue switch
        {
            "HEAD_TILT_LEFT" => LocalizationService.T("CorrectionHeadTiltLeft"),
            "HEAD_TILT_RIGHT" => LocalizationService.T("CorrectionHeadTiltRight"),
            "HEAD_TILT" => LocalizationService.T("CorrectionHeadTilt"),
            "HEAD_DOWN" => LocalizationService.T("CorrectionHeadDown"),
            "HEAD_UP" => LocalizationService.T("CorrectionHeadUp"),
            "HEAD_LEFT" => LocalizationService.T("CorrectionHeadLeft"),
            "HEAD_RIGHT" => LocalizationService.T("CorrectionHeadRight"),
            "TOO_CLOSE" => LocalizationService.T("CorrectionTooClose"),
            "TOO_FAR" => LocalizationService.T("CorrectionTooFar"),
            "SHOULDERS_LEFT_HIGH" => LocalizationService.T("CorrectionShouldersLeftHigh"),
            "SHOULDERS_RIGHT_HIGH" => LocalizationService.T("CorrectionShouldersRightHigh"),
            "SHOULDERS" => LocalizationService.T("CorrectionShoulders"),
            "NECK_LEFT" => LocalizationService.T("CorrectionNeckLeft"),
            "NECK_RIGHT" => LocalizationService.T("CorrectionNeckRight"),
            _ => LocalizationService.T("CorrectionGood")
        };
    }

    private static (string Text, Color Color) AnalysisQualityFor(PostureAnalysis analysis)
    {
        // Without a person, quality reads either checking or absent, following the presence state.
        if (!analysis.PersonDetected)
        {
            return analysis.State == "COMPROBANDO PRESENCIA"
                ? (LocalizationService.T("AnalysisQualityChecking"), Color.FromRgb(214, 140, 36))
                : (LocalizationService.T("AnalysisQualityAbsent"), Color.FromRgb(110, 106, 122));
        }

        if (!analysis.FaceDetected || analysis.State == "LIMITADA")
        {
            return (LocalizationService.T("AnalysisQualityLimited"), Color.FromRgb(214, 140, 36));
        }

        // The confidence floor is clamped to 35–95. High quality also needs eyes and at least
        // max(82, floor + 12). For example, floor 60 needs 82 and floor 75 needs 87, so confidence
        // 80 with floor 75 reads reliable.
        var minimum = Math.Clamp(App.Settings.MinimumPostureConfidence, 35, 95);
        if (analysis.Confidence >= Math.Max(82, minimum + 12) && analysis.EyesDetected)
        {
            return (LocalizationService.T("AnalysisQualityHigh"), Color.FromRgb(46, 150, 86));
        }

        if (analysis.Confidence >= minimum)
        {
            return (LocalizationService.T("AnalysisQualityReliable"), Color.FromRgb(72, 130, 190));
        }

        return (LocalizationService.T("AnalysisQualityLimited"), Color.FromRgb(214, 140, 36));
    }

    private static string LocalizedDetail(PostureAnalysis analysis)
    {
        // Builds the detail line: confidence first, then angles when eyes are found, shoulder and
        // neck values when detected, and relative distance last, joined with " · ".
        if (!analysis.PersonDetected)
        {
            return analysis.State == "COMPROBANDO PRESENCIA"
                ? LocalizationService.T("PresenceChecking")
                : LocalizationService.T("DetailNoFace");
        }

        if (!analysis.FaceDetected)
        {
            return LocalizationService.T("CorrectionImproveDetection");
        }

        var parts = new List<string>
        {
            $"{LocalizationService.T("DetectionConfidence")}: {analysis.Confidence}%"
        };

        if (analysis.EyesDetected)
        {
            parts.Add($"{LocalizationService.T("DetailTilt")}: {analysis.HeadRollDegrees:+0.0;-0.0;0.0}°");
            parts.Add($"{LocalizationService.T("HeadPitch")}: {analysis.HeadPitchPercent:+0.0;-0.0;0.0}%");
            parts.Add($"{LocalizationService.T("HeadYaw")}: {analysis.HeadYawPercent:+0.0;-0.0;0.0}%");
        }
        else
        {
            parts.Add(LocalizationService.T("DetailEyesUnstable"));
        }

        if (analysis.ShoulderLineDetected)
        {
            parts.Add($"{LocalizationService.T("ShoulderAngle")}: {analysis.ShoulderAngleDegrees:+0.0;-0.0;0.0}°");
        }

        if (analysis.UpperBodyDetected)
        {
            parts.Add($"{LocalizationService.T("NeckOffset")}: {analysis.NeckOffsetPercent:+0.0;-0.0;0.0}%");
        }

        parts.Add($"{LocalizationService.T("DetailRelativeDistance")}: {analysis.FaceScalePercent:0}%");
        return string.Join(" · ", parts);
    }

    private static string CalibrationStatusText()
    {
        // Calibration counts only for the camera it was recorded with, so switching cameras shows
        // not calibrated until a new calibration is done.
        if (!App.Settings.HasPostureCalibration || App.Settings.CalibrationCameraIndex != App.Settings.CameraIndex)
        {
            return LocalizationService.T("NotCalibrated");
        }

        return string.Format(LocalizationService.T("CalibrationQuality"), App.Settings.CalibrationQualityScore);
    }

    private static (Color Accent, Color Soft) PaletteFor(string state)
    {
        // Returns the accent and soft background for a state; states not listed take the last
        // pair.
        return state switch
        {
            "CORRECTA" => (Color.FromRgb(46, 150, 86), Color.FromRgb(232, 247, 238)),
            "MEJORABLE" => (Color.FromRgb(214, 140, 36), Color.FromRgb(252, 244, 226)),
            "REVISAR POSTURA" or "DEMASIADO CERCA" => (Color.FromRgb(200, 70, 70), Color.FromRgb(252, 235, 236)),
            "LIMITADA" or "COMPROBANDO PRESENCIA" or "SIN PRESENCIA" or "SIN CALIBRAR" => (Color.FromRgb(110, 106, 122), Color.FromRgb(239, 238, 243)),
            _ => (Color.FromRgb(110, 86, 207), Color.FromRgb(240, 238, 248))
        };
    }

    private void ApplyPreviewSetting()
    {
        // Mirroring is only a render transform around the image centre; frames sent to analysis
        // stay unmirrored.
        CameraImage.RenderTransformOrigin = new Point(0.5, 0.5);
        CameraImage.RenderTransform = App.Settings.MirrorCameraPreview
            ? new ScaleTransform(-1, 1)
            : Transform.Identity;

        // While stopped, the placeholder explains either that the camera is off or that the
        // preview is disabled. While running, it appears only when the preview is off.
        if (!_cameraService.IsRunning)
        {
            CameraImage.Source = null;
            CameraPlaceholder.Visibility = Visibility.Visible;
            CameraPlaceholder.SetResourceReference(TextBlock.TextProperty, App.Settings.ShowCameraPreview ? "CameraPlaceholder" : "PreviewDisabled");
        }
        else
        {
            CameraPlaceholder.SetResourceReference(TextBlock.TextProperty, "PreviewDisabled");
            CameraPlaceholder.Visibility = App.Settings.ShowCameraPreview ? Visibility.Collapsed : Visibility.Visible;
            if (!App.Settings.ShowCameraPreview)
            {
                CameraImage.Source = null;
            }
        }
    }

    private void CalibrateButton_Click(object sender, RoutedEventArgs e)
    {
        // Calibration needs a running camera, because every step reads the live latest frame.
        if (_analyzer is null || !_cameraService.IsRunning)
        {
            return;
        }

        CalibrateButton.IsEnabled = false;
        try
        {
            // The guide is modal and runs RunCalibrationAttemptAsync as its attempt callback. The
            // button stays disabled until the guide closes, then follows the camera state.
            var guide = new CalibrationWindow(RunCalibrationAttemptAsync)
            {
                Owner = this
            };
            UpdateCalibrationGuidePreview(guide, _latestAnalysis, false, LocalizationService.T("CalibrationGuideWaiting"));
            guide.ShowDialog();
        }
        finally
        {
            CalibrationBadgeText.Text = CalibrationStatusText();
            CalibrateButton.IsEnabled = _cameraService.IsRunning;
        }
    }

    /// <summary>
    /// Clones the latest frame under the lock, mirrors it when the preview is mirrored, and sends
    /// the frozen bitmap with the analysis to the guide. It returns face width relative to frame
    /// width: a 160 px face in a 640 px frame gives 0.25. The result is 0 when there is no face or
    /// no frame.
    /// </summary>
    private double UpdateCalibrationGuidePreview(
        CalibrationWindow guide,
        PostureAnalysis? analysis,
        bool alignmentReady,
        string advice)
    {
        BitmapSource? preview = null;
        var frameWidth = 0;
        Mat? frame = null;
        try
        {
            lock (_frameLock)
            {
                if (_latestFrame is not null && !_latestFrame.Empty())
                {
                    frame = _latestFrame.Clone();
                    frameWidth = frame.Width;
                }
            }

            if (frame is not null)
            {
                if (App.Settings.MirrorCameraPreview)
                {
                    Cv2.Flip(frame, frame, FlipMode.Y);
                }

                preview = frame.ToBitmapSource();
                preview.Freeze();
            }
        }
        catch (Exception ex)
        {
            StabilityService.Log("CalibrationPreview", ex);
        }
        finally
        {
            frame?.Dispose();
        }

        var relativeFaceWidth = analysis?.FaceDetected == true && frameWidth > 0
            ? analysis.ObservedFaceWidth / frameWidth
            : 0;

        guide.UpdatePreview(preview, analysis, relativeFaceWidth, alignmentReady, advice);
        return relativeFaceWidth;
    }

    /// <summary>
    /// Returns null with no analyzer or an empty frame. The wait on the gate can be cancelled, and
    /// the analysis runs with the preview off and both calibration flags on.
    /// </summary>
    private async Task<PostureAnalysis?> AnalyzeCalibrationFrameAsync(Mat frame, CancellationToken cancellationToken)
    {
        if (_analyzer is null || frame.Empty())
        {
            return null;
        }

        await _analysisGate.WaitAsync(cancellationToken);
        try
        {
            return _analyzer.Analyze(frame, App.Settings, false, true, true);
        }
        finally
        {
            _analysisGate.Release();
        }
    }

    /// <summary>
    /// Analyzes a clone of the latest frame, so the frame callback can replace the original in the
    /// meantime; the clone is disposed after the analysis.
    /// </summary>
    private async Task<PostureAnalysis?> AnalyzeLatestCalibrationFrameAsync(CancellationToken cancellationToken)
    {
        Mat? snapshot = null;
        try
        {
            lock (_frameLock)
            {
                if (_latestFrame is not null && !_latestFrame.Empty())
                {
                    snapshot = _latestFrame.Clone();
                }
            }

            return snapshot is null
                ? null
                : await AnalyzeCalibrationFrameAsync(snapshot, cancellationToken);
        }
        finally
        {
            snapshot?.Dispose();
        }
    }

    /// <summary>
    /// Three phases: a precheck loop that waits for steady, well-framed samples; a 3-second
    /// countdown; and a capture loop that gathers accepted frames for the analyzer to calibrate on
    /// a pool thread. Each failure path shows and speaks a message and leaves the stored
    /// calibration unchanged.
    /// </summary>
    private async Task RunCalibrationAttemptAsync(CalibrationWindow guide, CancellationToken cancellationToken)
    {
        if (_analyzer is null || !_cameraService.IsRunning)
        {
            return;
        }

        CalibrationBadgeText.Text = LocalizationService.T("CalibrationInProgressShort");

        var precision = App.Settings.DetectionQualityProfile == "Precision";
        var balanced = App.Settings.DetectionQualityProfile == "Balanced";
        // Precheck sizes by profile: Precision gets 90 checks, needs 4 good frames and keeps 12
        // recent samples; Balanced 68, 3 and 9; any other profile 54, 3 and 7.
        var maxChecks = precision ? 90 : balanced ? 68 : 54;
        var stableNeeded = precision ? 4 : 3;
        var recentWindow = precision ? 12 : balanced ? 9 : 7;
        var stableConsecutive = 0;
        var faceHits = 0;
        var recentScales = new Queue<double>();
        var recentCentersX = new Queue<double>();
        var recentCentersY = new Queue<double>();
        var recentFraming = new Queue<bool>();
        var recentEyes = new Queue<bool>();
        var recentLight = new Queue<bool>();
        var recentShoulders = new Queue<bool>();
        var lastAdvice = LocalizationService.T("CalibrationAdviceCenterFace");
        var passedPrecheck = false;

        for (var i = 0; i < maxChecks; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var analysis = await AnalyzeLatestCalibrationFrameAsync(cancellationToken);
            var faceDetected = analysis?.FaceDetected == true;
            var relativeFaceWidth = UpdateCalibrationGuidePreview(guide, analysis, false, lastAdvice);
            // A face counts as centred with its centre at 27–73% across and 12–70% down the frame.
            var faceCentered = faceDetected
                && analysis!.FaceCenterXPercent is >= 27.0 and <= 73.0
                && analysis.FaceCenterYPercent is >= 12.0 and <= 70.0;
            // Distance is acceptable with face width at 9–47% of frame width. A face at 0.50 gets
            // the move-farther advice.
            var goodDistance = faceDetected && relativeFaceWidth is >= 0.09 and <= 0.47;
            var framingOk = faceDetected
                && faceCentered
                && goodDistance;
            var eyesVisibleNow = analysis?.EyeCount >= 1;
            var lightOk = analysis is not null && analysis.AmbientBrightness is >= 15 and <= 252;
            // Shoulders pass automatically when advanced posture is off.
            var shouldersOk = !App.Settings.EnableAdvancedPosture || analysis?.ShoulderLineDetected == true;

            // Size and position enter the windows only on face frames, while the pass/fail flags
            // enter on every check. Missing faces therefore thin out the evidence ratios but not
            // the stability ranges.
            if (faceDetected)
            {
                faceHits++;
                EnqueueRecent(recentScales, analysis!.ObservedFaceWidth, recentWindow);
                EnqueueRecent(recentCentersX, analysis.FaceCenterXPercent, recentWindow);
                EnqueueRecent(recentCentersY, analysis.FaceCenterYPercent, recentWindow);
            }

            EnqueueRecent(recentFraming, framingOk, recentWindow);
            EnqueueRecent(recentEyes, eyesVisibleNow, recentWindow);
            EnqueueRecent(recentLight, lightOk, recentWindow);
            EnqueueRecent(recentShoulders, shouldersOk, recentWindow);

            // Stability needs at least min(4, window) face samples. Size spread is measured
            // against the median, position spread in percentage points.
            var stabilityWindowReady = recentScales.Count >= Math.Min(4, recentWindow);
            var relativeScaleRange = RecentRelativeRange(recentScales);
            var xRange = RecentRange(recentCentersX);
            var yRange = RecentRange(recentCentersY);
            // The strict test uses the tighter limits. For example, sizes 100, 110, 120 and 105
            // have median 110 and spread 20/110 ≈ 0.18, under the 0.34 limit.
            var stableByRange = stabilityWindowReady
                && relativeScaleRange <= (precision ? 0.30 : 0.34)
                && xRange <= (precision ? 22 : 25)
                && yRange <= (precision ? 20 : 23);
            // The looser limits apply only once at least a full window of checks has run, so a
            // user who keeps moving a little can still pass later on.
            var stableByLooseRange = stabilityWindowReady
                && i >= recentWindow
                && relativeScaleRange <= (precision ? 0.45 : 0.50)
                && xRange <= (precision ? 32 : 35)
                && yRange <= (precision ? 28 : 31);
            var stableNow = stableByRange || stableByLooseRange;
            // Eye, light and shoulder evidence only feeds the checklist; starting the countdown
            // depends on framing and stability alone. With window 9 and ratio 0.15, eyes need
            // ceil(1.35) = 2 hits.
            var eyesEvidence = RecentEvidence(recentEyes, precision ? 0.20 : 0.15);
            var lightEvidence = RecentEvidence(recentLight, 0.35);
            var shouldersEvidence = !App.Settings.EnableAdvancedPosture || RecentEvidence(recentShoulders, 0.15);

            // The advice goes to the first unmet condition in this order: face, too close, too
            // far, centring, steadiness.
            lastAdvice = !faceDetected
                ? LocalizationService.T("CalibrationAdviceCenterFace")
                : relativeFaceWidth > 0.47
                    ? LocalizationService.T("CalibrationAdviceMoveFarther")
                    : relativeFaceWidth < 0.09
                        ? LocalizationService.T("CalibrationAdviceMoveCloser")
                        : !faceCentered
                            ? LocalizationService.T("CalibrationAdviceAlignGuide")
                            : !stableNow
                                ? LocalizationService.T("CalibrationAdviceKeepStill")
                                : LocalizationService.T("CalibrationAdviceReady");

            // A good frame is framed and steady. The consecutive count drops by one on a bad frame
            // instead of resetting to zero, and it is capped at stableNeeded. With stableNeeded 3,
            // the sequence good, good, bad, good gives 1, 2, 1, 2, so one noisy frame only delays
            // the countdown.
            stableConsecutive = framingOk && stableNow
                ? Math.Min(stableNeeded, stableConsecutive + 1)
                : Math.Max(0, stableConsecutive - 1);
            var canStartCountdown = stableConsecutive >= stableNeeded;
            // Progress as a share of the good frames needed. For example, 2 of 3 shows 67%.
            var percent = (int)Math.Round(Math.Clamp(stableConsecutive * 100.0 / stableNeeded, 0, 100));
            guide.ShowPrecheck(
                framingOk,
                eyesEvidence,
                stableNow,
                lightEvidence,
                shouldersEvidence,
                lastAdvice,
                percent);
            UpdateCalibrationGuidePreview(guide, analysis, canStartCountdown, lastAdvice);
            DetailText.Text = LocalizationService.T("CalibrationPrecheckDashboard");

            if (canStartCountdown)
            {
                passedPrecheck = true;
                break;
            }

            // Waits 170 ms between checks in Precision and 220 ms otherwise, so the Eco precheck
            // lasts at least about 12 s.
            await Task.Delay(precision ? 170 : 220, cancellationToken);
        }

        if (!passedPrecheck)
        {
            CalibrationBadgeText.Text = CalibrationStatusText();
            // Too few face hits, under max(4, checks / 3) (18 for 54 checks, 30 for 90), gives the
            // face failure message; otherwise the message repeats the last advice.
            var failureMessage = faceHits < Math.Max(4, maxChecks / 3)
                ? LocalizationService.T("CalibrationFailureFace")
                : string.Format(LocalizationService.T("CalibrationPrecheckFailedDetail"), lastAdvice);
            guide.ShowFailure(failureMessage);
            AudioService.SpeakAsync(failureMessage, App.Settings, AudioAlertCategory.Calibration);
            return;
        }

        // A 3-2-1 countdown, one second per step. The preview uses the latest live analysis,
        // because no calibration analysis runs during this phase.
        for (var second = 3; second >= 1; second--)
        {
            cancellationToken.ThrowIfCancellationRequested();
            guide.ShowCountdown(second);
            UpdateCalibrationGuidePreview(guide, _latestAnalysis, true, LocalizationService.T("CalibrationAdviceReady"));
            DetailText.Text = LocalizationService.T("CalibrationCountdownDashboard");
            await Task.Delay(1000, cancellationToken);
        }

        // Capture length is clamped to 3–15 seconds at 6, 4 or 3 frames a second by profile.
        // Balanced with 5 s asks for 20 frames.
        var seconds = Math.Clamp(App.Settings.CalibrationSeconds, 3, 15);
        var calibrationHz = precision ? 6 : balanced ? 4 : 3;
        var requested = seconds * calibrationHz;
        // Accepted frames belong to this list and are disposed in the finally, on success, failure
        // or cancellation.
        var frames = new List<Mat>();
        try
        {
            // Extra attempts allow for rejected frames. For 20 requested at 4 Hz, that is 20 +
            // max(10, 16) = 36 attempts, and the minimum to proceed is max(6, ceil(6.0)) = 6
            // frames.
            var maxAttempts = requested + Math.Max(requested / 2, calibrationHz * 4);
            var minimumCaptureFrames = Math.Max(6, (int)Math.Ceiling(requested * (precision ? 0.35 : 0.30)));
            var captureAdvice = LocalizationService.T("CalibrationHoldPosture");
            guide.ShowCapturing(0, requested, 0, maxAttempts, captureAdvice);

            for (var attempt = 0; attempt < maxAttempts && frames.Count < requested; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                Mat? candidate = null;
                lock (_frameLock)
                {
                    if (_latestFrame is not null && !_latestFrame.Empty())
                    {
                        candidate = _latestFrame.Clone();
                    }
                }

                PostureAnalysis? captureAnalysis = null;
                if (candidate is not null)
                {
                    captureAnalysis = await AnalyzeCalibrationFrameAsync(candidate, cancellationToken);
                }

                var captureAccepted = false;
                if (candidate is not null && captureAnalysis?.FaceDetected == true)
                {
                    var relativeFaceWidth = candidate.Width > 0
                        ? captureAnalysis.ObservedFaceWidth / candidate.Width
                        : 0;
                    // The capture limits are slightly wider than the precheck ones (26–74%,
                    // 11–71%, width 0.085–0.48), so small drift after passing the precheck does
                    // not reject frames.
                    var captureCentered = captureAnalysis.FaceCenterXPercent is >= 26.0 and <= 74.0
                        && captureAnalysis.FaceCenterYPercent is >= 11.0 and <= 71.0;
                    var captureDistanceOk = relativeFaceWidth is >= 0.085 and <= 0.48;
                    captureAccepted = captureCentered && captureDistanceOk;

                    captureAdvice = !captureDistanceOk
                        ? (relativeFaceWidth > 0.48
                            ? LocalizationService.T("CalibrationAdviceMoveFarther")
                            : LocalizationService.T("CalibrationAdviceMoveCloser"))
                        : !captureCentered
                            ? LocalizationService.T("CalibrationAdviceAlignGuide")
                            : LocalizationService.T("CalibrationHoldPosture");
                }
                else
                {
                    captureAdvice = LocalizationService.T("CalibrationAdviceCenterFace");
                }

                // An accepted clone moves into the list and the local reference is cleared so it
                // is not disposed; rejected clones are disposed on the next line.
                if (captureAccepted && candidate is not null)
                {
                    frames.Add(candidate);
                    candidate = null;
                }
                candidate?.Dispose();

                DetailText.Text = string.Format(
                    LocalizationService.T("CalibrationDashboardProgress"),
                    Math.Min(frames.Count, requested),
                    requested);
                guide.ShowCapturing(frames.Count, requested, attempt + 1, maxAttempts, captureAdvice);
                UpdateCalibrationGuidePreview(guide, captureAnalysis, captureAccepted, captureAdvice);
                // The pause between attempts is max(100, 1000 / Hz): 166 ms at 6 Hz and 333 ms at
                // 3 Hz.
                await Task.Delay(Math.Max(100, 1000 / calibrationHz), cancellationToken);
            }

            // Fewer frames than the minimum ends the attempt: no valid frame at all, or a message
            // repeating the last capture advice.
            if (frames.Count < minimumCaptureFrames)
            {
                CalibrationBadgeText.Text = CalibrationStatusText();
                var failureMessage = frames.Count == 0
                    ? LocalizationService.T("NoValidFrame")
                    : string.Format(LocalizationService.T("CalibrationPrecheckFailedDetail"), captureAdvice);
                guide.ShowFailure(failureMessage);
                AudioService.SpeakAsync(failureMessage, App.Settings, AudioAlertCategory.Calibration);
                return;
            }

            guide.ShowProcessing(
                LocalizationService.T("CalibrationProcessingTitle"),
                LocalizationService.T("CalibrationProcessingPhaseAnalyze"),
                string.Format(LocalizationService.T("CalibrationProcessingDetail"), frames.Count),
                percent: 88,
                animateToPercent: true);
            DetailText.Text = LocalizationService.T("CalibrationProcessingDashboard");
            // Yields to the dispatcher at Render priority so the processing screen is drawn before
            // calibration begins.
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);

            // Built on the UI thread, so each report comes back there. Progress maps to 84–94%:
            // for example, sample 10 of 20 gives 84 + 5 = 89.
            var processingProgress = new Progress<(int Current, int Total)>(progress =>
            {
                var percent = 84 + (int)Math.Round(Math.Clamp(progress.Current * 10.0 / Math.Max(1, progress.Total), 0, 10));
                guide.ShowProcessing(
                    LocalizationService.T("CalibrationProcessingTitle"),
                    LocalizationService.T("CalibrationProcessingPhaseAnalyze"),
                    string.Format(LocalizationService.T("CalibrationProcessingSampleDetail"), progress.Current, progress.Total),
                    percent: percent);
                DetailText.Text = string.Format(
                    LocalizationService.T("CalibrationProcessingDashboardSample"),
                    progress.Current,
                    progress.Total);
            });

            // The gate is held for the whole calibration, so live frames wait on it and no
            // analysis overlaps the analyzer's calibration state.
            await _analysisGate.WaitAsync(cancellationToken);
            CalibrationResult result;
            try
            {
                result = await Task.Run(() => _analyzer.Calibrate(frames, App.Settings, cancellationToken, (current, total) =>
                    ((IProgress<(int Current, int Total)>)processingProgress).Report((current, total))), cancellationToken);
            }
            finally
            {
                _analysisGate.Release();
            }
            // Smoothing and presence history start over, so results from before calibration are
            // not blended into the new baseline.
            _postureFilter.Reset();
            _presenceContext.Reset();

            if (result.Success)
            {
                guide.ShowProcessing(
                    LocalizationService.T("CalibrationSavingTitle"),
                    LocalizationService.T("CalibrationProcessingPhaseSave"),
                    LocalizationService.T("CalibrationSavingDetail"),
                    percent: 96);
                DetailText.Text = LocalizationService.T("CalibrationSavingDashboard");
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                // The analyzer writes its calibration and quality score into the settings, which
                // are then saved to disk.
                _analyzer.SaveCalibration(App.Settings, result.QualityScore);
                App.SettingsService.Save(App.Settings);
                CalibrationBadgeText.Text = string.Format(LocalizationService.T("CalibrationQuality"), result.QualityScore);
                DetailText.Text = string.Format(LocalizationService.T("CalibrationSavedMulti"), result.ValidSamples, result.RequestedSamples);
                CameraCorrectionText.Text = LocalizationService.T("CalibrationReadyDashboard");
                guide.ShowSuccess(result.ValidSamples, result.RequestedSamples, result.QualityScore);
                AudioService.SpeakAsync(LocalizationService.T("CalibrationVoiceComplete"), App.Settings, AudioAlertCategory.Calibration);
            }
            else
            {
                CalibrationBadgeText.Text = CalibrationStatusText();
                var failureMessage = LocalizationService.T("FaceNotDetectedCalibration");
                guide.ShowFailure(failureMessage);
                AudioService.SpeakAsync(failureMessage, App.Settings, AudioAlertCategory.Calibration);
            }
        }
        finally
        {
            foreach (var frame in frames)
            {
                frame.Dispose();
            }
        }
    }

    /// <summary>
    /// Keeps a sliding window: the newest value is appended and the oldest are dropped until the
    /// count is at most max.
    /// </summary>
    private static void EnqueueRecent<T>(Queue<T> queue, T value, int max)
    {
        queue.Enqueue(value);
        while (queue.Count > max)
        {
            queue.Dequeue();
        }
    }

    /// <summary>
    /// Spread between largest and smallest value, or 0 with fewer than two values.
    /// </summary>
    private static double RecentRange(IEnumerable<double> values)
    {
        var array = values as double[] ?? values.ToArray();
        return array.Length < 2 ? 0 : array.Max() - array.Min();
    }

    /// <summary>
    /// Spread divided by the median, using only finite positive values. For an even count, the
    /// upper of the two middle values is used. Fewer than two values give 0, and a median of almost
    /// zero gives 1.
    /// </summary>
    private static double RecentRelativeRange(IEnumerable<double> values)
    {
        var array = values.Where(double.IsFinite).Where(x => x > 0).ToArray();
        if (array.Length < 2)
        {
            return 0;
        }

        var median = array.OrderBy(x => x).ElementAt(array.Length / 2);
        if (median <= 0.0001)
        {
            return 1;
        }

        return (array.Max() - array.Min()) / median;
    }


    /// <summary>
    /// True when hits reach both minimumHits and ceil(count × ratio). With 7 samples and ratio
    /// 0.35, that is 3 hits; an empty window is always false.
    /// </summary>
    private static bool RecentEvidence(IEnumerable<bool> values, double ratio, int minimumHits = 1)
    {
        var array = values as bool[] ?? values.ToArray();
        if (array.Length == 0)
        {
            return false;
        }

        var hits = array.Count(x => x);
        return hits >= minimumHits && hits >= Math.Ceiling(array.Length * ratio);
    }

    private void HudButton_Click(object sender, RoutedEventArgs e)
    {
        ToggleHud();
    }

    private void MiniHudButton_Click(object sender, RoutedEventArgs e)
    {
        ToggleMiniHud();
    }

    private void ToggleHud()
    {
        // Flips and saves the setting. Turning the HUD on shows its stopped view until frames
        // update it; turning it off hides it.
        App.Settings.EnableErgoHud = !App.Settings.EnableErgoHud;
        App.SettingsService.Save(App.Settings);
        _trayService.RefreshTexts();
        _hudWindow.ApplySettings(App.Settings);
        if (App.Settings.EnableErgoHud)
        {
            _hudWindow.SetStopped();
        }
        else
        {
            _hudWindow.Hide();
        }
    }

    private void ToggleMiniHud()
    {
        App.Settings.EnableMiniHud = !App.Settings.EnableMiniHud;
        // Also marks the first minimize as handled, so a later first minimize cannot turn the mini
        // HUD back on after this choice.
        App.Settings.MiniHudFirstMinimizeHandled = true;
        App.SettingsService.Save(App.Settings);
        _trayService.RefreshTexts();
        _miniHudWindow.ApplySettings(App.Settings);

        if (App.Settings.EnableMiniHud)
        {
            _miniHudWindow.SetStopped();
        }
        else
        {
            _miniHudWindow.Hide();
        }
    }

    private void OptionsButton_Click(object sender, RoutedEventArgs e)
    {
        ShowOptionsWindow();
    }

    private void ToggleRespiratoryProtection()
    {
        App.Settings.EnableRespiratoryProtectionMode = !App.Settings.EnableRespiratoryProtectionMode;
        // Turning the mode off clears the monitor's state; turning it on starts from whatever the
        // monitor holds.
        if (!App.Settings.EnableRespiratoryProtectionMode)
        {
            _respiratoryProtection.Reset();
        }

        try
        {
            App.SettingsService.Save(App.Settings);
        }
        catch (Exception ex)
        {
            StabilityService.Log("RespiratoryToggleSave", ex);
        }

        _trayService.RefreshTexts();
        RespiratoryStatusRow.Visibility = App.Settings.EnableRespiratoryProtectionMode && App.Settings.RespiratoryShowDashboardStatus
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The spoken confirmation names the new state of the mode.
        AudioService.SpeakAsync(
            LocalizationService.T(App.Settings.EnableRespiratoryProtectionMode ? "RespiratoryModeEnabledVoice" : "RespiratoryModeDisabledVoice"),
            App.Settings,
            AudioAlertCategory.System);
    }


    /// <summary>
    /// Passed to the options window as its clear-data action. It wipes history and calibration,
    /// reloads the now empty calibration into the analyzer, and rebuilds session baselines and
    /// trackers from a fresh activity snapshot.
    /// </summary>
    private void ClearLocalUserData()
    {
        _statistics.ClearAllHistory();
        AppSettingsService.ClearPostureCalibration(App.Settings);
        App.SettingsService.Save(App.Settings);
        App.SettingsService.Save(App.Settings);
        _analyzer?.LoadCalibration(App.Settings);
        _confirmedAbsenceTrackingReleased = false;

        var now = DateTime.Now;
        _activityMonitor.ResetCounters();
        var activity = _activityMonitor.GetSnapshot();
        // Frames still running bring the session's blink total until the visual monitor is reset
        // below, so the last one seen is the baseline; the reset shows as a drop, which adds nothing.
        _statistics.ResetSessionBaseline(activity, _latestVisualSnapshot?.BlinksSession ?? 0, now, App.Settings.SaveHistory);
        _breakEngine.Reset(now, activity);
        _visualHealth.Reset(now);
        _postureFilter.Reset();
        _presenceContext.Reset();
        _postureDrift.Reset();
        _correctionLearning.Reset();
        _markedFlexion.Reset();
        _posturalMovement.Reset();
        _respiratoryProtection.Reset();
        _keyboardGloveReminder.Reset(activity);
        // The break counter resets with the trackers. The session clock restarts only when a
        // session is running.
        Interlocked.Exchange(ref _breaksDetected, 0);

        if (_cameraService.IsRunning)
        {
            _sessionWatch.Restart();
            // The frame throttle counts on the session clock, so its last time restarts with it.
            Interlocked.Exchange(ref _lastUiAnalysisMs, 0);
        }

        CalibrationBadgeText.Text = CalibrationStatusText();
        DetailText.Text = LocalizationService.T("LocalDataClearedDashboard");
        CameraCorrectionText.Text = LocalizationService.T("CalibrationNeededDashboard");
        StabilityService.LogMessage("DATA", "Historial local, estadísticas de sesión y calibración eliminados por el usuario.");
    }

    /// <summary>
    /// Shows options as a modal dialog. On OK, it restarts monitoring if the camera changed while
    /// running and reapplies settings everywhere; on cancel, it restores the saved language and
    /// theme.
    /// </summary>
    private async void ShowOptionsWindow()
    {
        _trayService.Restore();
        var previousLanguage = App.Settings.Language;
        var previousCamera = App.Settings.CameraIndex;
        var wasRunning = _cameraService.IsRunning;
        var window = new OptionsWindow(ClearLocalUserData)
        {
            Owner = this
        };

        if (window.ShowDialog() == true)
        {
            // Only a camera change during a running session forces a restart; other changes apply
            // in place.
            if (wasRunning && previousCamera != App.Settings.CameraIndex)
            {
                await StopMonitoringAsync();
                await StartMonitoringAsync();
            }

            _postureDrift.Reset();
            _correctionLearning.Reset();
            _markedFlexion.Reset();
            _posturalMovement.Reset();
            _respiratoryProtection.Reset();
            _glassesReminder.Reset();
            ThemeService.Apply(App.Settings.ThemeName);
            // The slider is repositioned with the ready flag off, so setting it does not write a
            // profile back over the one just chosen.
            _cpuProfileSliderReady = false;
            CpuProfileSlider.Value = App.Settings.UltraEcoMode ? 0 : App.Settings.DetectionQualityProfile switch
            {
                "Eco" => 1,
                "Balanced" => 2,
                _ => 3
            };
            _cpuProfileSliderReady = true;
            UpdateQuickCpuProfileText();
            RefreshFeatureBadges();
            _analyzer?.LoadCalibration(App.Settings);
            _confirmedAbsenceTrackingReleased = false;
            ApplyPreviewSetting();
            Services.UiPreferenceService.ApplyTooltips(this, App.Settings.EnableInterfaceTooltips);
            CalibrationBadgeText.Text = CalibrationStatusText();
            RespiratoryStatusRow.Visibility = App.Settings.EnableRespiratoryProtectionMode && App.Settings.RespiratoryShowDashboardStatus
                ? Visibility.Visible
                : Visibility.Collapsed;
            GlassesStatusRow.Visibility = App.Settings.EnableGlassesReminder && App.Settings.GlassesShowDashboardStatus
                ? Visibility.Visible
                : Visibility.Collapsed;
            _trayService.RefreshTexts();
            _hudWindow.ApplySettings(App.Settings);
            _miniHudWindow.ApplySettings(App.Settings);
            // Each HUD is hidden when off, or shows its stopped view when on with no session; a
            // running session updates it on the next frame.
            if (!App.Settings.EnableErgoHud)
            {
                _hudWindow.Hide();
            }
            else if (!_cameraService.IsRunning)
            {
                _hudWindow.SetStopped();
            }

            if (!App.Settings.EnableMiniHud)
            {
                _miniHudWindow.Hide();
            }
            else if (!_cameraService.IsRunning)
            {
                _miniHudWindow.SetStopped();
            }
        }
        else
        {
            // Cancelling puts the previous language back and reapplies the theme from settings, so
            // the UI matches the stored values.
            LocalizationService.ApplyLanguage(previousLanguage);
            ThemeService.Apply(App.Settings.ThemeName);
            _trayService.RefreshTexts();
        }
    }

    private void GuideButton_Click(object sender, RoutedEventArgs e)
    {
        ShowPostureGuideWindow();
    }

    private void ShowPostureGuideWindow()
    {
        // Brings the dashboard back from the tray first so the modal guide has a visible owner.
        _trayService.Restore();
        var guide = new PostureGuideWindow
        {
            Owner = this
        };
        guide.ShowDialog();
    }


    private void GuidedBreakButton_Click(object sender, RoutedEventArgs e)
    {
        ShowGuidedBreakWindow();
    }

    private void ShowGuidedBreakWindow()
    {
        _trayService.Restore();
        var guide = new GuidedBreakWindow
        {
            Owner = this
        };
        guide.ShowDialog();
    }


    private void ErgoQueryButton_Click(object sender, RoutedEventArgs e)
    {
        // The query window opens only when the feature is on. It calls BuildErgonomicQueryAnswer
        // for each question.
        if (!App.Settings.EnableErgonomicVoiceQuery)
        {
            return;
        }

        _trayService.Restore();
        var query = new ErgoQueryWindow(BuildErgonomicQueryAnswer)
        {
            Owner = this
        };
        query.ShowDialog();
    }

    /// <summary>
    /// Answers from the latest smoothed analysis. It needs a running session, a person and a usable
    /// face reading before it parses the question's intent.
    /// </summary>
    private string BuildErgonomicQueryAnswer(string question)
    {
        var analysis = _latestStableAnalysis;
        if (!_cameraService.IsRunning || analysis is null)
        {
            return LocalizationService.T("ErgoQueryNotMonitoring");
        }

        if (!analysis.PersonDetected)
        {
            return LocalizationService.T("ErgoQueryNoPresence");
        }

        if (!analysis.FaceDetected || analysis.State is "LIMITADA" or "COMPROBANDO PRESENCIA")
        {
            return LocalizationService.T("ErgoQueryLimited");
        }


        var intent = Services.ErgonomicQueryService.ParseIntent(question);
        var correction = CorrectionFor(analysis);
        var stateText = TranslateState(analysis.State);
        var score = analysis.Score;

        // Each intent picks one answer; any other intent gives a summary with state, score,
        // correction, distance and break answers.
        return intent switch
        {
            Services.ErgonomicQueryIntent.Posture => string.Format(LocalizationService.T("ErgoQueryPostureAnswer"), stateText, score, correction),
            Services.ErgonomicQueryIntent.Distance => BuildDistanceAnswer(analysis),
            Services.ErgonomicQueryIntent.Eyes => BuildEyesAnswer(analysis),
            Services.ErgonomicQueryIntent.Break => BuildBreakAnswer(analysis),
            Services.ErgonomicQueryIntent.Bad => analysis.IsGood
                ? LocalizationService.T("ErgoQueryBadNone")
                : string.Format(LocalizationService.T("ErgoQueryBadIssue"), correction),
            Services.ErgonomicQueryIntent.Good => analysis.IsGood
                ? string.Format(LocalizationService.T("ErgoQueryGoodAnswer"), score)
                : string.Format(LocalizationService.T("ErgoQueryGoodPartial"), score, correction),
            _ => string.Format(
                LocalizationService.T("ErgoQuerySummaryAnswer"),
                stateText,
                score,
                correction,
                BuildDistanceAnswer(analysis),
                BuildBreakAnswer(analysis))
        };
    }

    private string BuildDistanceAnswer(PostureAnalysis analysis)
    {
        // Distance answers need both distance posture and a stored calibration; otherwise distance
        // is reported as unavailable.
        if (!App.Settings.EnableDistancePosture || !App.Settings.HasPostureCalibration)
        {
            return LocalizationService.T("ErgoQueryDistanceUnavailable");
        }

        if (analysis.PrimaryIssue == "TOO_CLOSE")
        {
            return LocalizationService.T("ErgoQueryDistanceTooClose");
        }

        if (analysis.PrimaryIssue == "TOO_FAR")
        {
            return LocalizationService.T("ErgoQueryDistanceTooFar");
        }

        return string.Format(LocalizationService.T("ErgoQueryDistanceGood"), analysis.FaceScalePercent);
    }

    private string BuildEyesAnswer(PostureAnalysis analysis)
    {
        var visual = _latestVisualSnapshot;
        // Eye answers need a visual snapshot and at least one of the two eye features; one-eye and
        // both-eye closures get separate answers.
        if (visual is null || (!App.Settings.EnableEyeClosureMonitoring && !App.Settings.EnableBlinkEstimation))
        {
            return LocalizationService.T("ErgoQueryEyesUnavailable");
        }

        return visual.EyeState switch
        {
            "OPEN" => LocalizationService.T("ErgoQueryEyesOpen"),
            "LEFT_EYE_CLOSED" or "LEFT_EYE_CLOSED_LONG" => LocalizationService.T("ErgoQueryLeftEyeClosed"),
            "RIGHT_EYE_CLOSED" or "RIGHT_EYE_CLOSED_LONG" => LocalizationService.T("ErgoQueryRightEyeClosed"),
            "CLOSED_ESTIMATE" or "CLOSED_LONG" => LocalizationService.T("ErgoQueryEyesClosed"),
            _ => LocalizationService.T("ErgoQueryEyesUnreliable")
        };
    }

    private string BuildBreakAnswer(PostureAnalysis analysis)
    {
        var breaks = _latestBreakStatus;
        var visual = _latestVisualSnapshot;
        // Any due flag wins, even when the other snapshot is still null. Only after that does
        // missing data give the no-data answer.
        if (breaks?.StandBreakDue == true
            || breaks?.WristBreakDue == true
            || breaks?.PostureAlertDue == true
            || visual?.VisualBreakDue == true)
        {
            return LocalizationService.T("ErgoQueryBreakDue");
        }

        if (breaks is null || visual is null)
        {
            return LocalizationService.T("ErgoQueryBreakNoData");
        }

        // The answer uses the nearest future break among stand and visual breaks; values of zero
        // or less are ignored. For example, 12:00 and 03:30 give 03:30.
        var nextDurations = new[]
        {
            breaks.NextStandBreak,
            visual.NextVisualBreak
        }.Where(value => value > TimeSpan.Zero).ToArray();

        if (nextDurations.Length == 0)
        {
            return LocalizationService.T("ErgoQueryBreakOk");
        }

        var nextBreak = nextDurations.Min();
        return string.Format(LocalizationService.T("ErgoQueryBreakNext"), FormatDuration(nextBreak));
    }

    private void StatisticsButton_Click(object sender, RoutedEventArgs e)
    {
        ShowStatisticsWindow();
    }

    private void ShowStatisticsWindow()
    {
        _trayService.Restore();
        // Statistics are flushed first so the window shows current totals.
        _statistics.Flush(App.Settings.SaveHistory);
        var window = new StatisticsWindow(_statistics)
        {
            Owner = this
        };
        window.ShowDialog();
    }

    private void AboutButton_Click(object sender, RoutedEventArgs e)
    {
        _trayService.Restore();
        var window = new AboutWindow
        {
            Owner = this
        };
        window.ShowDialog();
    }

    private void RestoreDashboard()
    {
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        // Setting Topmost on and straight back off brings the window to the front without leaving
        // it on top.
        Activate();
        Topmost = true;
        Topmost = false;
        Focus();
    }

    /// <summary>
    /// Public entry point that lets a second launch bring this window forward.
    /// </summary>
    public void RestoreFromSecondInstance()
    {
        RestoreDashboard();
    }

    private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateHeaderMode();
    }

    private void UpdateHeaderMode()
    {
        if (HeaderFullActions is null || HeaderCompactActions is null)
        {
            return;
        }

        // Widths under 1280 device-independent units switch the header to its compact action set.
        var compact = ActualWidth < 1280;
        HeaderFullActions.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        HeaderCompactActions.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RestoreWindowPlacement()
    {
        var settings = App.Settings;
        if (!settings.RememberWindowPlacement || !settings.HasWindowPlacement)
        {
            return;
        }

        // Left and Top count only with a manual start location; the XAML centres the window.
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Size is clamped between the window minimum and the virtual screen, which covers all
        // monitors.
        var virtualLeft = SystemParameters.VirtualScreenLeft;
        var virtualTop = SystemParameters.VirtualScreenTop;
        var virtualWidth = Math.Max(MinWidth, SystemParameters.VirtualScreenWidth);
        var virtualHeight = Math.Max(MinHeight, SystemParameters.VirtualScreenHeight);

        Width = Math.Clamp(settings.MainWindowWidth, MinWidth, virtualWidth);
        Height = Math.Clamp(settings.MainWindowHeight, MinHeight, virtualHeight);
        var maxRight = virtualLeft + virtualWidth;
        var maxBottom = virtualTop + virtualHeight;
        // At least 120 units across and 80 down of the window's top-left area stay on the virtual
        // screen. On a 0–1920 desktop, a saved Left of 2500 becomes 1800. Math.Max keeps the clamp
        // bounds ordered on very small screens.
        Left = Math.Clamp(settings.MainWindowLeft, virtualLeft, Math.Max(virtualLeft, maxRight - 120));
        Top = Math.Clamp(settings.MainWindowTop, virtualTop, Math.Max(virtualTop, maxBottom - 80));
    }

    private void SaveWindowPlacement()
    {
        if (!App.Settings.RememberWindowPlacement)
        {
            return;
        }

        // When maximized or minimized, the normal-state bounds from RestoreBounds are saved
        // instead of the current ones.
        var bounds = WindowState == WindowState.Normal
            ? new Rect(Left, Top, Width, Height)
            : RestoreBounds;

        // Rejects unusable bounds, such as Rect.Empty, which has infinite position and negative
        // infinite size.
        if (double.IsNaN(bounds.Left) || double.IsInfinity(bounds.Left) || bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        App.Settings.HasWindowPlacement = true;
        App.Settings.MainWindowLeft = bounds.Left;
        App.Settings.MainWindowTop = bounds.Top;
        App.Settings.MainWindowWidth = bounds.Width;
        App.Settings.MainWindowHeight = bounds.Height;

        try
        {
            App.SettingsService.Save(App.Settings);
        }
        catch (Exception ex)
        {
            StabilityService.Log("WindowPlacementSave", ex);
        }
    }

    private async void StopButton_Click(object sender, RoutedEventArgs e)
    {
        await StopMonitoringAsync();
    }

    private async Task StopMonitoringAsync(bool cancelRecovery = true)
    {
        // Cancelling recovery before waiting on the gate stops a pending retry from starting a new
        // session right after this stop.
        if (cancelRecovery)
        {
            _cameraRecoveryCts?.Cancel();
        }

        await _monitoringGate.WaitAsync();
        try
        {
            // The camera stops first so no further frames arrive. Statistics are then flushed, and
            // the filters, presence tracking, keep-awake and respiratory state are reset.
            await _cameraService.StopAsync();
            _activityMonitor.Stop();
            _sessionWatch.Stop();
            _statistics.Flush(App.Settings.SaveHistory);
            _postureFilter.Reset();
            _presenceContext.Reset();
            _keepAwake.SetPresenceActive(false);
            RefreshFeatureBadges();
            _respiratoryProtection.Reset();
            _confirmedAbsenceTrackingReleased = false;

            // Runs the full UI reset even if no session was running, leaving the dashboard, tray,
            // HUDs and trace rows in their stopped state.
            StartButton.IsEnabled = true;
            StopButton.IsEnabled = false;
            CalibrateButton.IsEnabled = false;
            MonitoringText.SetResourceReference(TextBlock.TextProperty, "Stopped");
            StatusDot.Fill = new SolidColorBrush(Color.FromRgb(160, 160, 170));
            CameraStateDot.Fill = new SolidColorBrush(Color.FromRgb(128, 125, 134));
            CameraStateText.SetResourceReference(TextBlock.TextProperty, "Stopped");
            CameraCorrectionText.SetResourceReference(TextBlock.TextProperty, "StartMonitoringHint");
            CameraImage.Source = null;
            CameraPlaceholder.Visibility = Visibility.Visible;
            CameraPlaceholder.SetResourceReference(TextBlock.TextProperty, App.Settings.ShowCameraPreview ? "CameraPlaceholder" : "PreviewDisabled");
            _trayService.SetState(TrayState.Stopped, string.Empty);
            _trayService.SetMonitoringState(false);
            _hudWindow.SetStopped();
            _miniHudWindow.SetStopped();
            QuickPostureText.Text = "--";
            QuickVisualText.Text = "--";
            QuickWristText.Text = "--";
            QuickBreakText.Text = "--";
            AnalysisQualityText.Text = "--";
            SustainedPostureText.Text = "--";
            NextPostureAlertText.Text = "--";
            ResourceProfileText.Text = "--";
            ResourceCpuText.Text = "--";
            ResourceRamText.Text = "--";
            ResourceFpsText.Text = "--";
            AbsenceCountText.Text = "0";
            FlexionCountText.Text = "0";
            FlexionStateText.Text = "--";
            RespiratoryStatusText.Text = "--";
            RespiratoryStatusRow.Visibility = App.Settings.EnableRespiratoryProtectionMode && App.Settings.RespiratoryShowDashboardStatus
                ? Visibility.Visible
                : Visibility.Collapsed;
            GlassesStatusText.Text = "--";
            GlassesStatusRow.Visibility = App.Settings.EnableGlassesReminder && App.Settings.GlassesShowDashboardStatus
                ? Visibility.Visible
                : Visibility.Collapsed;
            var idleColor = Color.FromRgb(126, 122, 137);
            SetTraceRow(TraceStateDot, TraceStateText, $"{TraceText("Estado", "State")} · {LocalizationService.T("Stopped")}", idleColor);
            SetTraceRow(TraceDetectionDot, TraceDetectionText, TraceText("Detección · detenida", "Detection · stopped"), idleColor);
            SetTraceRow(TraceEyesDot, TraceEyesText, TraceText("Ojos · no evaluados", "Eyes · not evaluated"), idleColor);
            SetTraceRow(TraceDistanceDot, TraceDistanceText, TraceText("Distancia · --", "Distance · --"), idleColor);
            SetTraceRow(TracePostureDot, TracePostureText, TraceText("Postura · no evaluada", "Posture · not evaluated"), idleColor);
            SetTraceRow(TraceMaskDot, TraceMaskText, TraceText("Mascarilla · --", "Mask · --"), idleColor);
            SetTraceRow(TraceGlassesDot, TraceGlassesText, TraceText("Gafas · --", "Glasses · --"), idleColor);
            AudioStatusText.Text = BuildAudioStatusText();
            CoachStatusRow.Visibility = App.Settings.EnablePostureTips || App.Settings.EnableExerciseSuggestions ? Visibility.Visible : Visibility.Collapsed;
            CoachStatusText.Text = LocalizationService.T("ErgoCoachWaitingPresence");
            AudioService.SpeakAsync(LocalizationService.T("MonitoringStoppedVoice"), App.Settings, AudioAlertCategory.System);
        }
        finally
        {
            _monitoringGate.Release();
        }
    }

    private void ExitApplication()
    {
        // Setting the flag first makes the Closing handler skip close-to-tray.
        _allowClose = true;
        Close();
    }

    /// <summary>
    /// Final teardown. It stops the camera if needed, flushes statistics, releases hooks and the
    /// stored frame, detaches both event handlers, disposes services and the recovery source,
    /// closes the HUDs and shuts the application down.
    /// </summary>
    private async void MainWindow_Closed(object? sender, EventArgs e)
    {
        if (_cameraService.IsRunning)
        {
            await _cameraService.StopAsync();
        }

        _statistics.Flush(App.Settings.SaveHistory);
        _activityMonitor.Dispose();
        _keepAwake.Dispose();

        lock (_frameLock)
        {
            _latestFrame?.Dispose();
            _latestFrame = null;
        }

        SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
        _cameraService.Faulted -= CameraService_Faulted;
        _analyzer?.Dispose();
        _cameraService.Dispose();
        _trayService.Dispose();
        _cameraRecoveryCts?.Cancel();
        _cameraRecoveryCts?.Dispose();
        _hudWindow.Close();
        _miniHudWindow.Close();
        Application.Current.Shutdown();
    }
}
