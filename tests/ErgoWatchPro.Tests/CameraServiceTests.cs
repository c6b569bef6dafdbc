/*
 * Starting capture on camera index 97 is expected to throw InvalidOperationException rather than
 * deliver frames.
 */
using ErgoWatchPro.Services;

namespace ErgoWatchPro.Tests;

public class CameraServiceTests
{
    [X64Fact]
    public async Task StartAsync_WithoutCamera_Throws()
    {
        using var camera = new CameraService();

        await Assert.ThrowsAsync<InvalidOperationException>(() => camera.StartAsync(97, _ => Task.CompletedTask));
    }
}
