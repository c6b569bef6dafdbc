using System.Runtime.InteropServices;

namespace ErgoWatchPro.Services;

/// <summary>
/// Keeps the system and display awake while a person is present. The request belongs to the thread
/// that makes it, so every call must come from the same thread (MainWindow calls it on the UI
/// thread; SystemEvents raises SessionSwitch on the subscriber's UI context).
/// </summary>
public sealed class PresenceKeepAwakeService : IDisposable
{
    private const uint EsContinuous = 0x80000000;
    private const uint EsSystemRequired = 0x00000001;
    private const uint EsDisplayRequired = 0x00000002;

    public bool IsActive { get; private set; }

    public void SetPresenceActive(bool active)
    {
        if (active == IsActive)
            return;

        // ES_CONTINUOUS alone clears the earlier request and lets the normal idle timers run again.
        var previous = SetThreadExecutionState(active ? EsContinuous | EsSystemRequired | EsDisplayRequired : EsContinuous);
        IsActive = active && previous != 0;
    }

    public void Dispose() => SetPresenceActive(false);

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);
}
