/*
 * Runs a background loop that polls a video track about every 8 ms and publishes each acquired
 * frame with its generation to Frames. DisposeAsync cancels the loop, disposes Frames and waits
 * for the worker. Only then does it dispose the token source the loop uses.
 */
namespace Alnovia.SDK.Rendering;

internal sealed class VideoFramePump : IAsyncDisposable
{
    private readonly CancellationTokenSource stop = new();
    private readonly Task worker;

    internal LatestFrameSlot Frames { get; } = new();

    internal VideoFramePump(RealtimeVideoTrack track, Action<Exception> failure)
    {
        worker = Task.Run(async () =>
        {
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    var frame = track.TryAcquireFrame(out var localGeneration);
                    Frames.Publish(frame, localGeneration);
                    await Task.Delay(8, stop.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception error)
            {
                // Cancellation after stop and ObjectDisposedException end the loop silently. Every
                // other exception reaches failure on a thread-pool thread.
                failure(error);
            }
        });
    }

    public async ValueTask DisposeAsync()
    {
        stop.Cancel();
        Frames.Dispose();
        await worker.ConfigureAwait(false);
        stop.Dispose();
    }
}
