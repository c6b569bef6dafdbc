using Microsoft.Win32;

namespace ErgoWatchPro.Services;

public static class StartupService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "ErgoWatchPro";

    public static void SetStartWithWindows(bool enabled)
    {
        try
        {
            // Opening for write returns null when the Run key is absent, so it is created; both
            // results are disposed by the using.
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, true) ?? Registry.CurrentUser.CreateSubKey(RunKey, true);
            if (enabled)
            {
                var executable = Environment.ProcessPath;
                if (!string.IsNullOrWhiteSpace(executable))
                    key?.SetValue(ValueName, "\"" + executable + "\" --startup");
            }
            else
            {
                // Passing false makes removal a no-op when the value was never written.
                key?.DeleteValue(ValueName, false);
            }
        }
        catch (Exception ex)
        {
            StabilityService.Log("WindowsStartupRegistration", ex);
        }
    }
}
