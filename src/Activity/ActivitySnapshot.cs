namespace ErgoWatchPro.Activity;

/// <summary>
/// Keyboard and mouse work counted since the last reset, read at <see cref="Timestamp"/> (local time).
/// </summary>
public sealed record ActivitySnapshot(
    DateTime Timestamp,
    TimeSpan IdleTime,
    long Keystrokes,
    long MouseClicks,
    long ScrollSteps,
    double MouseMeters);
