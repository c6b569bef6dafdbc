using System.Runtime.InteropServices;

namespace ErgoWatchPro.Activity;

/// <summary>
/// Counts key presses, mouse clicks, wheel steps and mouse travel with Windows low-level hooks.
/// The hooks call back on the thread that called Start, which must pump messages (the UI thread);
/// snapshots can be read from any thread.
/// </summary>
public sealed class ActivityMonitor : IDisposable
{
    private const int WhKeyboardLl = 13;
    private const int WhMouseLl = 14;
    private const int WmKeyDown = 0x0100, WmKeyUp = 0x0101, WmSysKeyDown = 0x0104, WmSysKeyUp = 0x0105;
    private const int WmMouseMove = 0x0200, WmLButtonDown = 0x0201, WmRButtonDown = 0x0204, WmMButtonDown = 0x0207;
    private const int WmMouseWheel = 0x020A, WmXButtonDown = 0x020B, WmMouseHWheel = 0x020E;
    private const double WheelDeltaPerStep = 120;

    // The delegates are kept in fields so the collector never frees what the hooks call.
    private readonly HookProc _keyboardProc;
    private readonly HookProc _mouseProc;
    private readonly object _lock = new();
    // Held keys, so auto-repeat does not count as new presses.
    private readonly bool[] _keysDown = new bool[256];
    private IntPtr _keyboardHook;
    private IntPtr _mouseHook;
    private long _keystrokes;
    private long _clicks;
    private long _wheelDelta;
    private double _mouseMeters;
    private double _metersPerPixel = 0.0254 / 96;
    private (int X, int Y)? _lastPoint;

    public ActivityMonitor()
    {
        _keyboardProc = KeyboardHook;
        _mouseProc = MouseHook;
    }

    public void Start(bool keyboard, bool mouse)
    {
        Stop();
        // Pixels become metres through the system DPI: 96 dots per inch of 0.0254 m at 100 % scaling.
        _metersPerPixel = 0.0254 / Math.Max(1, GetDpiForSystem());
        var module = GetModuleHandle(null);
        if (keyboard)
            _keyboardHook = SetWindowsHookEx(WhKeyboardLl, _keyboardProc, module, 0);
        if (mouse)
            _mouseHook = SetWindowsHookEx(WhMouseLl, _mouseProc, module, 0);
    }

    public void Stop()
    {
        if (_keyboardHook != IntPtr.Zero)
            UnhookWindowsHookEx(_keyboardHook);
        if (_mouseHook != IntPtr.Zero)
            UnhookWindowsHookEx(_mouseHook);
        _keyboardHook = _mouseHook = IntPtr.Zero;
        lock (_lock)
        {
            _lastPoint = null;
            Array.Clear(_keysDown);
        }
    }

    public void ResetCounters()
    {
        lock (_lock)
        {
            _keystrokes = _clicks = _wheelDelta = 0;
            _mouseMeters = 0;
        }
    }

    /// <summary>
    /// Idle time comes from Windows' last input time, so it is right even when neither hook is on.
    /// </summary>
    public ActivitySnapshot GetSnapshot()
    {
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        var idle = GetLastInputInfo(ref info)
            ? TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.Time))
            : TimeSpan.Zero;
        lock (_lock)
        {
            return new ActivitySnapshot(DateTime.Now, idle, _keystrokes, _clicks, (long)(_wheelDelta / WheelDeltaPerStep), _mouseMeters);
        }
    }

    public void Dispose() => Stop();

    private IntPtr KeyboardHook(int code, IntPtr wParam, IntPtr lParam)
    {
        if (code >= 0)
        {
            // KBDLLHOOKSTRUCT starts with the virtual-key code.
            var key = Marshal.ReadInt32(lParam) & 0xFF;
            var message = (int)wParam;
            lock (_lock)
            {
                if (message is WmKeyDown or WmSysKeyDown && !_keysDown[key])
                {
                    _keysDown[key] = true;
                    _keystrokes++;
                }
                else if (message is WmKeyUp or WmSysKeyUp)
                {
                    _keysDown[key] = false;
                }
            }
        }

        return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
    }

    private IntPtr MouseHook(int code, IntPtr wParam, IntPtr lParam)
    {
        if (code >= 0)
        {
            // MSLLHOOKSTRUCT: the point (x, y) in screen pixels, then mouseData with the wheel delta in its high word.
            var message = (int)wParam;
            lock (_lock)
            {
                if (message == WmMouseMove)
                {
                    int x = Marshal.ReadInt32(lParam), y = Marshal.ReadInt32(lParam, 4);
                    if (_lastPoint is { } last)
                    {
                        double dx = x - last.X, dy = y - last.Y;
                        _mouseMeters += Math.Sqrt(dx * dx + dy * dy) * _metersPerPixel;
                    }

                    _lastPoint = (x, y);
                }
                else if (message is WmLButtonDown or WmRButtonDown or WmMButtonDown or WmXButtonDown)
                {
                    _clicks++;
                }
                else if (message is WmMouseWheel or WmMouseHWheel)
                {
                    // Fine-grained wheels and touchpads send less than 120 per notch, so the delta is summed.
                    _wheelDelta += Math.Abs((short)(Marshal.ReadInt32(lParam, 8) >> 16));
                }
            }
        }

        return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
    }

    private delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, HookProc callback, IntPtr module, uint threadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? moduleName);

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForSystem();
}
