using OpenCvSharp;

namespace ErgoWatchPro.Services;

/// <summary>
/// Opens one camera and hands every frame to a callback from a background loop. The frame passed
/// to the callback is reused for the next read, so a callback that keeps it must clone it.
/// </summary>
public sealed class CameraService : IDisposable
{
    /// <summary>
    /// About one second of failed reads (25 x 40 ms) counts as the camera having stopped.
    /// </summary>
    private const int MaxMissedReads = 25;

    private CancellationTokenSource? _cts;
    private Task? _loop;

    /// <summary>
    /// Raised once, from the capture thread, when a running camera stops giving frames.
    /// </summary>
    public event Action<Exception>? Faulted;

    public bool IsRunning => _loop is { IsCompleted: false };

    /// <summary>
    /// Opens the camera and reads a first frame before returning; throws when either fails, and then
    /// nothing is left running.
    /// </summary>
    public async Task StartAsync(int cameraIndex, Func<Mat, Task> onFrame)
    {
        // Opening a device can take a second or more, so it runs off the caller's thread.
        var (capture, frame) = await Task.Run(() =>
        {
            var capture = new VideoCapture(cameraIndex);
            var frame = new Mat();
            if (capture.IsOpened() && capture.Read(frame) && !frame.Empty())
                return (capture, frame);

            frame.Dispose();
            capture.Dispose();
            throw new InvalidOperationException($"La cámara {cameraIndex} no se puede abrir o no entrega imagen.");
        });

        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        _loop = Task.Run(() => CaptureLoopAsync(capture, frame, onFrame, token));
    }

    /// <summary>
    /// Ends the loop and waits until it has released the camera.
    /// </summary>
    public async Task StopAsync()
    {
        _cts?.Cancel();
        if (_loop is not null)
            await _loop;
    }

    /// <summary>
    /// Cancels without waiting: the loop releases the camera itself when it ends.
    /// </summary>
    public void Dispose()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    private async Task CaptureLoopAsync(VideoCapture capture, Mat frame, Func<Mat, Task> onFrame, CancellationToken token)
    {
        try
        {
            var missed = 0;
            while (!token.IsCancellationRequested)
            {
                if (!frame.Empty())
                {
                    missed = 0;
                    try
                    {
                        await onFrame(frame);
                    }
                    catch (Exception ex)
                    {
                        // A frame that fails in analysis does not stop the camera.
                        StabilityService.Log("CameraFrame", ex);
                    }
                }
                else if (++missed >= MaxMissedReads)
                {
                    Faulted?.Invoke(new InvalidOperationException("La cámara ha dejado de entregar imágenes."));
                    return;
                }
                else
                {
                    await Task.Delay(40, CancellationToken.None);
                }

                if (!capture.Read(frame))
                    frame.Release();
            }
        }
        catch (Exception ex)
        {
            if (!token.IsCancellationRequested)
                Faulted?.Invoke(ex);
        }
        finally
        {
            frame.Dispose();
            capture.Release();
            capture.Dispose();
        }
    }
}
