/*
 * Drives the compact pill-shaped HUD that shows one status line, a quality line and a badge
 * coloured by posture state. The owner stores settings through ApplySettings, then feeds analyses
 * through Update or calls SetStopped; both refresh text and brushes and then reposition the pill.
 * Positioning reads the main HUD's settings too, pushing the pill clear of the main HUD when both
 * share a corner. The same Win32 extended-style handling makes it a non-activating tool window
 * with optional click-through.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using ErgoWatchPro.Ergonomics;
using ErgoWatchPro.Models;
using ErgoWatchPro.Services;
using Microsoft.Win32;

namespace ErgoWatchPro.Hud;

public partial class ErgoMiniHudWindow : Window
{
    private readonly Action _openDashboard;
    /// <summary>
    /// Replaced by ApplySettings; until then every method reads a default AppSettings.
    /// </summary>
    private AppSettings _settings = new();
    private const int GwlExstyle = -20;
    private const long WsExTransparent = 0x20;
    private const long WsExToolwindow = 0x80;
    private const long WsExNoactivate = 0x08000000;

    public ErgoMiniHudWindow(Action openDashboard)
    {
        InitializeComponent();
        _openDashboard = openDashboard;
        Loaded += (_, _) =>
        {
            ApplyWindowStyles();
            PositionWindow();
        };
        SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;
        DpiChanged += (_, _) => Dispatcher.BeginInvoke(new Action(PositionWindow));
        Closed += (_, _) => SystemEvents.DisplaySettingsChanged -= SystemEvents_DisplaySettingsChanged;
    }

    /// <summary>
    /// SystemEvents may fire off the UI thread and holds a static reference, hence the dispatcher
    /// hop and the unsubscribe on Closed.
    /// </summary>
    private void SystemEvents_DisplaySettingsChanged(object? sender, EventArgs e) => Dispatcher.BeginInvoke(new Action(PositionWindow));

    public void ApplySettings(AppSettings settings)
    {
        _settings = settings;
        // Same clamp as the main HUD: 30% becomes 0.45 and anything above 100% becomes 1.0.
        Opacity = Math.Clamp(settings.MiniHudOpacityPercent / 100d, 0.45, 1.0);
        PositionWindow();
        // Styles need the native handle, which exists only after Loaded; the Loaded handler covers
        // the earlier case.
        if (IsLoaded) ApplyWindowStyles();
    }

    public void Update(PostureAnalysis posture, BreakStatus status, MarkedFlexionSnapshot flexion)
    {
        if (!_settings.EnableMiniHud) { Hide(); return; }
        // The disabled and deviation-only checks return before any text changes, leaving the old
        // content behind while hidden.
        if (_settings.MiniHudOnlyOnDeviation && !HudPresentation.IsDeviation(posture, status, flexion)) { Hide(); return; }
        var palette = HudPresentation.Palette(posture.State);
        string primary = HudPresentation.MiniText(posture, status, flexion);
        string quality = HudPresentation.QualityText(posture);
        PrimaryText.Text = primary;
        QualityText.Text = quality;
        BadgeText.Text = HudPresentation.MiniBadge(posture, status);
        StateDot.Fill = new System.Windows.Media.SolidColorBrush(palette.Text);
        BadgePill.Background = new System.Windows.Media.SolidColorBrush(palette.Pill);
        BadgeText.Foreground = new System.Windows.Media.SolidColorBrush(palette.Text);
        // The tooltip repeats the primary and quality text and adds the next alert time.
        RootPill.ToolTip = $"{primary}\n{LocalizationService.T("AnalysisQuality")}: {quality}\n{LocalizationService.T("NextPostureAlert")}: {HudPresentation.NextAlertText(status)}";
        if (!IsVisible) Show();
        PositionWindow();
    }

    public void SetStopped()
    {
        if (!_settings.EnableMiniHud) { Hide(); return; }
        PrimaryText.Text = LocalizationService.T("Stopped");
        QualityText.Text = LocalizationService.T("HudWaiting");
        BadgeText.Text = "--";
        // Stopped uses the palette for the "SIN PRESENCIA" state name so the dot and badge have a
        // neutral colouring.
        var palette = HudPresentation.Palette("SIN PRESENCIA");
        StateDot.Fill = new System.Windows.Media.SolidColorBrush(palette.Text);
        BadgePill.Background = new System.Windows.Media.SolidColorBrush(palette.Pill);
        BadgeText.Foreground = new System.Windows.Media.SolidColorBrush(palette.Text);
        RootPill.ToolTip = LocalizationService.T("MiniHudInfo");
        // With deviation-only display, the stopped state never shows the pill.
        if (_settings.MiniHudOnlyOnDeviation) Hide();
        else if (!IsVisible) Show();
        PositionWindow();
    }

    private void PositionWindow()
    {
        if (!IsLoaded) return;
        var work = SystemParameters.WorkArea;
        // Before layout the sizes are 0, so the pill's declared width and a 52-pixel height are
        // used.
        double width = ActualWidth > 0 ? ActualWidth : RootPill.Width;
        double height = ActualHeight > 0 ? ActualHeight : 52;
        // The offset applies only when the main HUD is enabled in the same corner, compared
        // case-insensitively; e.g. both top-right with HudMode "Pro" gives 300, so Top = work.Top
        // + 14 + 300.
        double offset = _settings.EnableErgoHud && string.Equals(_settings.HudCorner, _settings.MiniHudCorner, StringComparison.OrdinalIgnoreCase) ? _settings.HudMode switch { "Pro" => 300, "Mini" => 190, _ => 245 } : 0;
        // Top corners push the pill down by the offset and bottom corners push it up; unrecognised
        // values fall to bottom-right, unlike the main HUD's top-right default.
        switch (_settings.MiniHudCorner)
        {
            case "TopLeft": Left = work.Left + 14; Top = work.Top + 14 + offset; break;
            case "TopRight": Left = work.Right - width - 14; Top = work.Top + 14 + offset; break;
            case "BottomLeft": Left = work.Left + 14; Top = work.Bottom - height - 14 - offset; break;
            default: Left = work.Right - width - 14; Top = work.Bottom - height - 14 - offset; break;
        }
    }

    /// <summary>
    /// Clicks are ignored with click-through on, so the dashboard opens only when the pill accepts
    /// mouse input.
    /// </summary>
    private void MiniHud_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (_settings.MiniHudClickThrough) return; _openDashboard(); }
    private void ApplyWindowStyles()
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero) return;
        long style = GetWindowLongPtr(handle, GwlExstyle).ToInt64();
        // Keeps the pill off the taskbar and stops it taking focus; the transparent bit follows
        // the click-through setting each time.
        style |= WsExToolwindow | WsExNoactivate;
        if (_settings.MiniHudClickThrough) style |= WsExTransparent; else style &= ~WsExTransparent;
        SetWindowLongPtr(handle, GwlExstyle, new IntPtr(style));
    }
    /// <summary>
    /// The Ptr entry points exist only in 64-bit user32, so 32-bit processes use the int-sized
    /// calls.
    /// </summary>
    private static IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex) { if (IntPtr.Size == 8) return GetWindowLongPtr64(hWnd, nIndex); return new IntPtr(GetWindowLong32(hWnd, nIndex)); }
    private static IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr newLong) { if (IntPtr.Size == 8) return SetWindowLongPtr64(hWnd, nIndex, newLong); return new IntPtr(SetWindowLong32(hWnd, nIndex, newLong.ToInt32())); }
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr", SetLastError = true)] private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int nIndex);
    [DllImport("user32.dll", EntryPoint = "GetWindowLong", SetLastError = true)] private static extern int GetWindowLong32(IntPtr hWnd, int nIndex);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr", SetLastError = true)] private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);
    [DllImport("user32.dll", EntryPoint = "SetWindowLong", SetLastError = true)] private static extern int SetWindowLong32(IntPtr hWnd, int nIndex, int dwNewLong);
}
