using System.Runtime.InteropServices;

namespace ErgoWatchPro.Tests;

/// <summary>
/// OpenCV's native runtime is served for x64 Linux only: elsewhere the tests that need it skip.
/// </summary>
public sealed class X64FactAttribute : FactAttribute
{
    public X64FactAttribute()
    {
        if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
            Skip = "OpenCV's native runtime is served for x64 only.";
    }
}
