using System.IO;

namespace ErgoWatchPro.Services;

/// <summary>
/// Daily log file under %LOCALAPPDATA%/ErgoWatchPro/Logs. Errors are always written; plain messages
/// only while diagnostic logging is on. Logging never throws: a failed write is dropped.
/// </summary>
public static class StabilityService
{
    private static readonly object Sync = new();

    public static string LogDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ErgoWatchPro", "Logs");

    public static void Log(string area, Exception exception)
    {
        Write(area, exception.ToString());
    }

    public static void LogMessage(string category, string message)
    {
        if (App.Settings.EnableDiagnosticLogging) Write(category, message);
    }

    private static void Write(string category, string text)
    {
        try
        {
            lock (Sync)
            {
                Directory.CreateDirectory(LogDirectory);
                var now = DateTime.Now;
                File.AppendAllText(Path.Combine(LogDirectory, $"ergowatch-{now:yyyy-MM-dd}.log"),
                    $"{now:yyyy-MM-dd HH:mm:ss.fff} [{category}] {text}{Environment.NewLine}");
            }
        }
        catch
        {
            // A log that cannot be written must never take the application down.
        }
    }
}
