/*
 * Starts the application as one instance per logon session. Settings, language and theme are
 * applied first, then a named mutex decides whether this process is the primary one. A duplicate
 * signals a named auto-reset event and shuts down. The primary creates that event, runs a
 * background listener that waits on it and marshals window activation onto the UI thread, then
 * registers Windows startup and global exception logging. OnExit sets the exit flag before waking
 * the listener, then disposes the event and releases the mutex.
 */
using System.Threading.Tasks;
using System.Windows;
using ErgoWatchPro.Services;

namespace ErgoWatchPro;

public partial class App : Application
{
    /// <summary>
    /// The Local\ prefix scopes both kernel objects to the current logon session, so separate user
    /// sessions each run their own instance.
    /// </summary>
    private const string SingleInstanceMutexName = @"Local\ErgoWatchPro.SingleInstance";
    private const string ActivationEventName = @"Local\ErgoWatchPro.Activate";
    private Mutex? _singleInstanceMutex;
    private EventWaitHandle? _activationEvent;
    /// <summary>
    /// volatile because OnExit writes it on the UI thread while the listener loop reads it on a
    /// thread-pool thread.
    /// </summary>
    private volatile bool _isExiting;

    public static AppSettingsService SettingsService { get; } = new();
    public static Models.AppSettings Settings { get; set; } = new();
    public static bool IsWindowsStartupLaunch { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        IsWindowsStartupLaunch = e.Args.Any(arg => string.Equals(arg, "--startup", StringComparison.OrdinalIgnoreCase));
        Settings = SettingsService.Load();
        LocalizationService.ApplyLanguage(Settings.Language);
        ThemeService.Apply(Settings.ThemeName);

        // Passing true asks to own the mutex at creation; firstInstance comes back false when
        // another process already created it.
        _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out var firstInstance);
        if (!firstInstance)
        {
            // A duplicate launch only signals the running instance to come forward and then exits;
            // it never reaches the activation listener, startup registration or stability
            // handlers. Clearing StartupUri keeps WPF from building a second MainWindow.
            try
            {
                using var activation = EventWaitHandle.OpenExisting(ActivationEventName);
                activation.Set();
            }
            catch
            {
                // If the primary instance is still starting or closing, the safe action is still to exit this duplicate.
            }

            StartupUri = null;
            Shutdown();
            return;
        }

        // AutoReset makes each Set release a single WaitOne and reset itself, so one duplicate
        // launch yields one activation.
        _activationEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivationEventName);
        StartActivationListener();

        StartupService.SetStartWithWindows(Settings.StartWithWindows);
        RegisterStabilityHandlers();
        StabilityService.LogMessage("STARTUP", $"ErgoWatch PRO 0.9.37 iniciado. Idioma={LocalizationService.RequestedLanguage} Resuelto={LocalizationService.CurrentLanguage}.");
        base.OnStartup(e);
    }

    private void StartActivationListener()
    {
        _ = Task.Run(() =>
        {
            while (!_isExiting)
            {
                try
                {
                    // Blocks until a duplicate or OnExit sets the event; the flag check after
                    // waking tells a shutdown wake-up from a real request.
                    _activationEvent?.WaitOne();
                    if (_isExiting)
                        break;

                    // Window access must happen on the dispatcher thread; BeginInvoke queues it
                    // asynchronously so the loop returns to waiting at once.
                    Dispatcher.BeginInvoke(new Action(ActivateExistingInstance));
                }
                catch (ObjectDisposedException)
                {
                    // OnExit disposes the event, so a wait racing with disposal ends the loop
                    // here.
                    break;
                }
                catch (Exception ex)
                {
                    StabilityService.Log("SingleInstanceActivation", ex);
                    break;
                }
            }
        });
    }

    private void RegisterStabilityHandlers()
    {
        DispatcherUnhandledException += (_, args) =>
        {
            StabilityService.Log("DispatcherUnhandledException", args.Exception);
            _ = MessageBox.Show(LocalizationService.T("UnexpectedError"), "ErgoWatch PRO", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking it handled keeps the application running after a UI-thread exception instead
            // of terminating it.
            args.Handled = true;
        };

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // Only logs; the process cannot be kept alive from this handler.
            if (args.ExceptionObject is Exception ex)
                StabilityService.Log("AppDomainUnhandledException", ex);
        };

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            StabilityService.Log("UnobservedTaskException", args.Exception);
            // Marks the task exception as observed once it has been logged.
            args.SetObserved();
        };
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Set before waking the listener so it sees the flag and breaks instead of queuing an
        // activation.
        _isExiting = true;
        try { _activationEvent?.Set(); } catch { }
        _activationEvent?.Dispose();
        StabilityService.LogMessage("SHUTDOWN", "ErgoWatch PRO finalizado.");
        // The catch absorbs the exception ReleaseMutex throws when this thread does not own the
        // mutex, as on the duplicate path that also reaches OnExit.
        try { _singleInstanceMutex?.ReleaseMutex(); } catch { }
        _singleInstanceMutex?.Dispose();
        base.OnExit(e);
    }

    private void ActivateExistingInstance()
    {
        // Prefers an open MainWindow from the Windows collection and falls back to
        // Application.MainWindow; with neither, nothing happens.
        var window = Windows.OfType<MainWindow>().FirstOrDefault() ?? MainWindow as MainWindow;
        window?.RestoreFromSecondInstance();
    }
}
