/*
 * Drives the larger desktop HUD that shows the posture score, state, correction hint, break timing
 * and daily counters. The owner calls ApplySettings to store the AppSettings that every other
 * method reads, then calls Update with each new analysis or SetStopped when analysis halts. Each
 * call rewrites the visible text, colours and visibility and then snaps the window back to its
 * configured screen corner. The Win32 extended-style calls turn the window into a non-activating
 * tool window that can optionally let mouse input pass through.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.Win32;
using ErgoWatchPro.Ergonomics;
using ErgoWatchPro.Models;
using ErgoWatchPro.Statistics;
using ErgoWatchPro.Services;

namespace ErgoWatchPro.Hud;

public partial class ErgoHudWindow : Window
{
    private readonly Action _openDashboard;
    /// <summary>
    /// Default settings until the first ApplySettings call; because the defaults come from a fresh
    /// AppSettings, whether the HUD shows before then depends on those defaults.
    /// </summary>
    private AppSettings _settings = new();
    /// <summary>
    /// These are the standard Win32 values for GWL_EXSTYLE, WS_EX_TRANSPARENT, WS_EX_TOOLWINDOW and
    /// WS_EX_NOACTIVATE.
    /// </summary>
    private const int GwlExstyle = -20;
    private const long WsExTransparent = 0x20;
    private const long WsExToolwindow = 0x80;
    private const long WsExNoactivate = 0x08000000;

    public ErgoHudWindow(Action openDashboard)
    {
        InitializeComponent();
        _openDashboard = openDashboard;
        // Both steps wait for Loaded: styles need the native window handle, and positioning reads
        // ActualWidth/ActualHeight after layout.
        Loaded += (_, _) =>
        {
            ApplyWindowStyles();
            PositionWindow();
        };
        // SystemEvents is static and holds this handler, so the Closed handler below removes it to
        // let the window be collected.
        SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;
        // Deferred through the dispatcher so repositioning runs after the DPI change has been
        // applied.
        DpiChanged += (_, _) => Dispatcher.BeginInvoke(new Action(PositionWindow));
        Closed += (_, _) => SystemEvents.DisplaySettingsChanged -= SystemEvents_DisplaySettingsChanged;
    }

    private void SystemEvents_DisplaySettingsChanged(object? sender, EventArgs e)
    {
        // SystemEvents can raise on a thread other than the window's, so the reposition is
        // marshalled onto the UI dispatcher.
        Dispatcher.BeginInvoke(new Action(PositionWindow));
    }

    public void ApplySettings(AppSettings settings)
    {
        _settings = settings;
        // The percentage becomes a 0–1 fraction with a 0.45 floor, e.g. 30 gives 0.30 → 0.45, and
        // 120 gives 1.2 → 1.0.
        Opacity = Math.Clamp(settings.HudOpacityPercent / 100d, 0.45, 1.0);
        DetailedPanel.Visibility = settings.HudMode == "Mini" ? Visibility.Collapsed : Visibility.Visible;
        // The optional rows appear only in "Pro" mode and only when their own flag is on; any
        // other mode collapses them.
        VisualLoadRow.Visibility = settings.HudShowVisualLoad && settings.HudMode == "Pro" ? Visibility.Visible : Visibility.Collapsed;
        AbsenceRow.Visibility = settings.HudShowAbsenceCount && settings.HudMode == "Pro" ? Visibility.Visible : Visibility.Collapsed;
        FlexionRow.Visibility = settings.HudShowMarkedFlexion && settings.HudMode == "Pro" ? Visibility.Visible : Visibility.Collapsed;
        MovementRow.Visibility = settings.HudShowPosturalMovements && settings.HudMode == "Pro" ? Visibility.Visible : Visibility.Collapsed;
        // Width changes the card size, so the window is repositioned right after to keep its
        // corner margin.
        RootCard.Width = settings.HudMode switch { "Mini" => 226, "Pro" => 304, _ => 276 };
        PositionWindow();
        // Before Loaded there is no handle; the Loaded handler applies the styles then.
        if (IsLoaded) ApplyWindowStyles();
    }

    public void Update(PostureAnalysis posture, BreakStatus status, VisualHealthSnapshot visual, DailyStatistics today, MarkedFlexionSnapshot flexion, PosturalMovementSnapshot movement)
    {
        // Hiding returns before any text is written, so a hidden HUD keeps stale values until the
        // next visible update.
        if (!_settings.EnableErgoHud) { Hide(); return; }
        if (_settings.HudOnlyOnDeviation && !HudPresentation.IsDeviation(posture, status, flexion)) { Hide(); return; }
        // An invalid score shows "--" and an empty bar instead of the raw number.
        bool valid = HudPresentation.ScoreIsValid(posture);
        ScoreText.Text = valid ? posture.Score.ToString() : "--";
        ScoreBar.Value = valid ? posture.Score : 0;
        StateText.Text = HudPresentation.StateText(posture);
        QualityText.Text = LocalizationService.T("AnalysisQuality") + ": " + HudPresentation.QualityText(posture);
        ConfidenceText.Text = HudPresentation.ConfidenceText(posture);
        CorrectionText.Text = HudPresentation.Correction(posture, status, flexion);
        BreakText.Text = HudPresentation.FormatDuration(status.NextStandBreak);
        PostureAlertHudText.Text = HudPresentation.NextAlertText(status);
        VisualLoadHudText.Text = $"{visual.VisualLoadScore}/100";
        AbsenceHudText.Text = today.AbsenceEvents.ToString("N0");
        FlexionHudText.Text = today.MarkedFlexionEvents.ToString("N0");
        MovementHudText.Text = today.PosturalMovementEvents.ToString("N0");
        // The sustained-issue line appears only for a non-blank issue and is cleared and collapsed
        // otherwise so old text does not linger.
        if (!string.IsNullOrWhiteSpace(status.SustainedPostureIssue))
        {
            SustainedMetaText.Text = $"{LocalizationService.T("SustainedPostureIssue")}: {HudPresentation.SustainedDurationText(status)} · {LocalizationService.T("NextPostureAlert")}: {HudPresentation.NextAlertText(status)}";
            SustainedMetaText.Visibility = Visibility.Visible;
        }
        else
        {
            SustainedMetaText.Text = string.Empty;
            SustainedMetaText.Visibility = Visibility.Collapsed;
        }
        // New brushes are built from the state's palette on every update, recolouring the bar,
        // pill and correction card together.
        var palette = HudPresentation.Palette(posture.State);
        ScoreBar.Foreground = new System.Windows.Media.SolidColorBrush(palette.Text);
        StatePill.Background = new System.Windows.Media.SolidColorBrush(palette.Pill);
        StateText.Foreground = new System.Windows.Media.SolidColorBrush(palette.Text);
        CorrectionCard.Background = new System.Windows.Media.SolidColorBrush(palette.Pill);
        CorrectionText.Foreground = new System.Windows.Media.SolidColorBrush(palette.CardText);
        RootCard.ToolTip = $"{HudPresentation.Correction(posture, status, flexion)}\n{LocalizationService.T("AnalysisQuality")}: {HudPresentation.QualityText(posture)}";
        if (!IsVisible) Show();
        PositionWindow();
    }

    public void SetStopped()
    {
        if (!_settings.EnableErgoHud) { Hide(); return; }
        ScoreText.Text = "--"; ScoreBar.Value = 0;
        StateText.Text = LocalizationService.T("Stopped");
        QualityText.Text = LocalizationService.T("AnalysisQualityChecking");
        ConfidenceText.Text = LocalizationService.T("HudWaiting");
        CorrectionText.Text = LocalizationService.T("HudStartHint");
        SustainedMetaText.Text = string.Empty;
        SustainedMetaText.Visibility = Visibility.Collapsed;
        BreakText.Text = "--"; PostureAlertHudText.Text = "--"; VisualLoadHudText.Text = "--"; AbsenceHudText.Text = "0"; FlexionHudText.Text = "0"; MovementHudText.Text = "0";
        // When only deviations should show, the stopped state counts as none and the HUD hides.
        if (_settings.HudOnlyOnDeviation) Hide(); else if (!IsVisible) Show();
        PositionWindow();
    }

    private void PositionWindow()
    {
        // Ignored before Loaded; the Loaded handler positions the window once sizes are known.
        if (!IsLoaded) return;
        var work = SystemParameters.WorkArea;
        // Before layout the actual size is 0, so the card width and a 190-pixel height stand in.
        double width = ActualWidth > 0 ? ActualWidth : RootCard.Width;
        double height = ActualHeight > 0 ? ActualHeight : 190;
        // Each corner keeps an 18-pixel margin inside the work area; any unrecognised value falls
        // to top-right, e.g. work area right 1920 and width 276 give Left = 1920 − 276 − 18 =
        // 1626.
        switch (_settings.HudCorner)
        {
            case "TopLeft": Left = work.Left + 18; Top = work.Top + 18; break;
            case "BottomLeft": Left = work.Left + 18; Top = work.Bottom - height - 18; break;
            case "BottomRight": Left = work.Right - width - 18; Top = work.Bottom - height - 18; break;
            default: Left = work.Right - width - 18; Top = work.Top + 18; break;
        }
    }

    private void Hud_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // With click-through on, a click does not open the dashboard.
        if (_settings.HudClickThrough) return;
        _openDashboard();
    }

    private void ApplyWindowStyles()
    {
        var handle = new WindowInteropHelper(this).Handle;
        // No handle exists before the window is shown, so nothing is changed then.
        if (handle == IntPtr.Zero) return;
        long style = GetWindowLongPtr(handle, GwlExstyle).ToInt64();
        // Tool window keeps it off the taskbar and Alt+Tab; no-activate stops clicks from taking
        // focus from the user's work.
        style |= WsExToolwindow | WsExNoactivate;
        // The transparent bit is set or cleared each time so toggling the setting takes effect on
        // the live window.
        if (_settings.HudClickThrough) style |= WsExTransparent;
        else style &= ~WsExTransparent;
        SetWindowLongPtr(handle, GwlExstyle, new IntPtr(style));
    }

    /// <summary>
    /// 64-bit processes call the Ptr variants; 32-bit user32 exports only
    /// GetWindowLong/SetWindowLong, so values are narrowed to int there.
    /// </summary>
    private static IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex) { if (IntPtr.Size == 8) return GetWindowLongPtr64(hWnd, nIndex); return new IntPtr(GetWindowLong32(hWnd, nIndex)); }
    private static IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr newLong) { if (IntPtr.Size == 8) return SetWindowLongPtr64(hWnd, nIndex, newLong); return new IntPtr(SetWindowLong32(hWnd, nIndex, newLong.ToInt32())); }
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr", SetLastError = true)] private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int nIndex);
    [DllImport("user32.dll", EntryPoint = "GetWindowLong", SetLastError = true)] private static extern int GetWindowLong32(IntPtr hWnd, int nIndex);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr", SetLastError = true)] private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);
    [DllImport("user32.dll", EntryPoint = "SetWindowLong", SetLastError = true)] private static extern int SetWindowLong32(IntPtr hWnd, int nIndex, int dwNewLong);
}
