/*
 * Puts the application in the Windows notification area: a dot icon coloured per TrayState, a
 * context menu whose entries call the actions the owner passes in, and hiding and restoring of the
 * main window. The owner reports changes through SetState and SetMonitoringState. RefreshTexts
 * re-reads the localized labels and the settings-driven check marks, then reapplies the last state
 * so the tooltip follows a language change. The menu images and state icons are created here and
 * released in Dispose, which also frees the state icons' native handles.
 */
using System.Runtime.InteropServices;
using System.Windows;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace ErgoWatchPro.Services;

/// <summary>
/// Each value gets its own colour in the constructor's icon dictionary; SetState shows the
/// "Stopped" text for Stopped and for any value it does not list.
/// </summary>
public enum TrayState
{
    Stopped,
    Good,
    Warning,
    Limited,
    Absent
}

/// <summary>
/// The notification-area icon and its menu. It is created and used on the UI thread, where the
/// menu's actions also run.
/// </summary>
public sealed class TrayService : IDisposable
{
    /// <summary>
    /// Windows refuses notify icon tooltips longer than 127 characters.
    /// </summary>
    private const int MaxTooltipLength = 127;

    private readonly Window _window;
    private readonly Forms.NotifyIcon _notifyIcon;
    private readonly Forms.ContextMenuStrip _menu = new();
    /// <summary>
    /// Kept as fields so RefreshTexts can relabel them and SetMonitoringState can swap the
    /// start/stop image.
    /// </summary>
    private readonly Forms.ToolStripMenuItem _open, _monitoring, _guidedBreak, _hud, _miniHud, _statistics, _guide, _respiratory, _options, _exit;
    private readonly Dictionary<TrayState, Drawing.Icon> _stateIcons;
    /// <summary>
    /// The last state and detail text are stored so RefreshTexts can rebuild the tooltip in a new
    /// language.
    /// </summary>
    private TrayState _state = TrayState.Stopped;
    private string _stateText = string.Empty;
    /// <summary>
    /// Chooses between the start and stop label whenever RefreshTexts runs.
    /// </summary>
    private bool _monitoringActive;

    public TrayService(
        Window window,
        Action toggleMonitoring,
        Action guidedBreak,
        Action toggleHud,
        Action toggleMiniHud,
        Action statistics,
        Action postureGuide,
        Action toggleRespiratory,
        Action options,
        Action exit)
    {
        _window = window;
        // Open calls Restore directly rather than an owner action, the same as a double-click on
        // the icon.
        _open = Item(TrayMenuIconFactory.Open(), Restore);
        _monitoring = Item(TrayMenuIconFactory.Monitoring(), toggleMonitoring);
        _guidedBreak = Item(TrayMenuIconFactory.Break(), guidedBreak);
        _hud = Item(TrayMenuIconFactory.Hud(), toggleHud);
        _miniHud = Item(TrayMenuIconFactory.MiniHud(), toggleMiniHud);
        _statistics = Item(TrayMenuIconFactory.Statistics(), statistics);
        _guide = Item(TrayMenuIconFactory.Guide(), postureGuide);
        _respiratory = Item(TrayMenuIconFactory.Respiratory(), toggleRespiratory);
        _options = Item(TrayMenuIconFactory.Options(), options);
        _exit = Item(TrayMenuIconFactory.Exit(), exit);
        _menu.Items.AddRange(
        [
            _open, _monitoring, new Forms.ToolStripSeparator(),
            _guidedBreak, _hud, _miniHud, _statistics, _guide, _respiratory, new Forms.ToolStripSeparator(),
            _options, _exit
        ]);

        // Good, Warning and Limited take the dashboard's green, amber and grey status dots; Stopped
        // is a lighter grey and Absent a blue.
        _stateIcons = new()
        {
            [TrayState.Stopped] = StateIcon(Drawing.Color.FromArgb(160, 160, 170)),
            [TrayState.Good] = StateIcon(Drawing.Color.FromArgb(46, 150, 86)),
            [TrayState.Warning] = StateIcon(Drawing.Color.FromArgb(214, 140, 36)),
            [TrayState.Limited] = StateIcon(Drawing.Color.FromArgb(110, 106, 122)),
            [TrayState.Absent] = StateIcon(Drawing.Color.FromArgb(96, 125, 170))
        };

        // Starts with the Stopped icon, since _state is Stopped until the owner calls SetState.
        _notifyIcon = new Forms.NotifyIcon { ContextMenuStrip = _menu, Icon = _stateIcons[_state], Visible = true };
        _notifyIcon.DoubleClick += (_, _) => Restore();
        // Must run after _notifyIcon exists, because it ends in SetState, which writes the icon
        // and tooltip.
        RefreshTexts();
    }

    /// <summary>
    /// Shows the state as the icon's colour and, with the detail text, in its tooltip.
    /// </summary>
    public void SetState(TrayState state, string text)
    {
        _state = state;
        _stateText = text;
        _notifyIcon.Icon = _stateIcons[state];
        var stateName = LocalizationService.T(state switch
        {
            TrayState.Good => "StateCorrect",
            TrayState.Warning => "StateReview",
            TrayState.Limited => "StateLimited",
            TrayState.Absent => "StateNoPresence",
            _ => "Stopped"
        });
        var tooltip = string.IsNullOrEmpty(text) ? $"ErgoWatch PRO · {stateName}" : $"ErgoWatch PRO · {stateName} · {text}";
        // The tooltip starts with the 16-character "ErgoWatch PRO · " prefix, so a long detail
        // text is cut: a 140-character tooltip keeps only its first 127 characters, even mid-word.
        _notifyIcon.Text = tooltip.Length > MaxTooltipLength ? tooltip[..MaxTooltipLength] : tooltip;
    }

    /// <summary>
    /// Switches the start/stop entry: a stop square while monitoring runs, a play triangle otherwise.
    /// </summary>
    public void SetMonitoringState(bool running)
    {
        _monitoringActive = running;
        // Each call builds a new image; the old one is disposed only after it has been replaced,
        // so the item never holds a disposed image.
        var previous = _monitoring.Image;
        _monitoring.Image = TrayMenuIconFactory.Monitoring(running);
        previous?.Dispose();
        _monitoring.Text = LocalizationService.T(running ? "TrayStopMonitoring" : "TrayStartMonitoring");
    }

    /// <summary>
    /// Re-reads every text in the current language and the HUD, mini HUD and respiratory check marks
    /// from the settings.
    /// </summary>
    public void RefreshTexts()
    {
        _open.Text = LocalizationService.T("TrayOpen");
        _monitoring.Text = LocalizationService.T(_monitoringActive ? "TrayStopMonitoring" : "TrayStartMonitoring");
        _guidedBreak.Text = LocalizationService.T("TrayGuidedBreak");
        _hud.Text = LocalizationService.T("TrayHud");
        _miniHud.Text = LocalizationService.T("TrayMiniHud");
        _statistics.Text = LocalizationService.T("TrayStatistics");
        _guide.Text = LocalizationService.T("TrayPostureGuide");
        _respiratory.Text = LocalizationService.T("TrayRespiratory");
        _options.Text = LocalizationService.T("TrayOptions");
        _exit.Text = LocalizationService.T("TrayExit");
        _hud.Checked = App.Settings.EnableErgoHud;
        _miniHud.Checked = App.Settings.EnableMiniHud;
        _respiratory.Checked = App.Settings.EnableRespiratoryProtectionMode;
        // Reapplies the stored state so the state name in the tooltip is translated too.
        SetState(_state, _stateText);
    }

    public void MinimizeToTray()
    {
        // Only the window is hidden; the tray icon stays as the way back through Open or a
        // double-click.
        _window.Hide();
        if (App.Settings.EnableTrayBalloonMessages)
            ShowNotification("ErgoWatch PRO", LocalizationService.T("TrayMinimizedBalloon"));
    }

    public void Restore()
    {
        _window.Show();
        // Show alone leaves a minimized window minimized, so its state is set back to Normal
        // before Activate.
        if (_window.WindowState == WindowState.Minimized)
            _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    public void ShowNotification(string title, string message)
    {
        _notifyIcon.ShowBalloonTip(4000, title, message, Forms.ToolTipIcon.Info);
    }

    public void Dispose()
    {
        // Hidden first so the icon leaves the notification area at once.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        // The item images come from TrayMenuIconFactory through Item and are disposed before the
        // menu that holds them; separators have no image.
        foreach (var item in _menu.Items.OfType<Forms.ToolStripItem>())
            item.Image?.Dispose();
        _menu.Dispose();
        foreach (var icon in _stateIcons.Values)
        {
            // Releases the handle GetHicon created in StateIcon, one per state, before the managed
            // wrapper is disposed.
            DestroyIcon(icon.Handle);
            icon.Dispose();
        }
    }

    /// <summary>
    /// The label is left empty here; RefreshTexts fills it in the current language.
    /// </summary>
    private static Forms.ToolStripMenuItem Item(Drawing.Image image, Action action)
    {
        var item = new Forms.ToolStripMenuItem { Image = image };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// A 32 px accent disc with a dot in the state's colour; Windows scales it to the tray size.
    /// </summary>
    private static Drawing.Icon StateIcon(Drawing.Color color)
    {
        // The bitmap is disposed on return; GetHicon produces a separate icon handle, so the
        // returned icon outlives it.
        using var bitmap = new Drawing.Bitmap(32, 32, Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var graphics = Drawing.Graphics.FromImage(bitmap))
        {
            graphics.SmoothingMode = Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.Clear(Drawing.Color.Transparent);
            using var accent = new Drawing.SolidBrush(Drawing.Color.FromArgb(110, 86, 207));
            using var dot = new Drawing.SolidBrush(color);
            // A 30 px disc inset by 1 px, with a 16 px dot whose centre, 8 + 16 / 2 = 16, is the
            // bitmap's centre.
            graphics.FillEllipse(accent, 1, 1, 30, 30);
            graphics.FillEllipse(dot, 8, 8, 16, 16);
        }

        // Icon.FromHandle does not own the handle: Dispose frees it with DestroyIcon.
        return Drawing.Icon.FromHandle(bitmap.GetHicon());
    }

    /// <summary>
    /// Used only in Dispose, for the state icons' handles.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr handle);
}
