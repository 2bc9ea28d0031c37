/*
 * Checks the error and edge paths that the SDK jobs depend on: how native failures become
 * AlnoviaException, how tokens cancel a credit query, a connect and a camera opening, and that a
 * replaced remote listener is cut off. It also checks when an external source is detached, and
 * that storage transfers end with Cancelled through their token or through disposal of the
 * storage. Each test builds its own client and manager through the Native helpers.
 */
using System.Collections.Concurrent;
using Alnovia.SDK;
using Xunit;

namespace DralaNix.Tests;

/// <summary>The rules and error paths the SDK jobs rest on, over the native stand-in.</summary>
public class NativeRulesTests
{
    [Fact]
    public async Task Native_failures_surface_as_AlnoviaException_with_code_message_and_status()
    {
        // An empty key fails in the constructor with InvalidApiKey. A download from a host in the
        // reserved .invalid domain fails with DownloadError, and the exception keeps HTTP status
        // 404.
        var key = Assert.Throws<AlnoviaException>(() => new AlnoviaClient(new AlnoviaConfiguration { ApiKey = "" }));
        Assert.Equal((AlnoviaErrorCode.InvalidApiKey, "the API key is empty"), (key.Code, key.Message));
        using var client = Native.Client();
        await using var storage = client.CreateStorageManager();
        var missing = await Assert.ThrowsAsync<AlnoviaException>(() => storage.DownloadImageAsync("https://nowhere.invalid/x.png", Path.GetTempFileName()));
        Assert.Equal((AlnoviaErrorCode.DownloadError, 404), (missing.Code, missing.HttpStatus));
    }

    [Fact]
    public async Task Cancellation_stops_the_credit_query_the_connect_and_the_camera_opening()
    {
        // Starts the operation, cancels the token right after it has begun, and returns whatever
        // the operation throws, so each caller can check the exception type it expects.
        static async Task<Exception> Cancelled<T>(Func<CancellationToken, Task<T>> start)
        {
            using var cts = new CancellationTokenSource();
            Task<T> running = start(cts.Token);
            cts.Cancel();
            return await Assert.ThrowsAnyAsync<Exception>(() => running);
        }
        using var client = Native.Client();
        Assert.Equal(AlnoviaErrorCode.Cancelled, Assert.IsType<AlnoviaException>(await Cancelled(client.GetCreditBalanceAsync)).Code);

        await using var rt = Native.Manager(client);
        var local = await rt.CreateLocalCameraStreamAsync(new VideoFormat(160, 120, 30));
        // A cancelled connect may end as OperationCanceledException or as an AlnoviaException with
        // Cancelled, and either way the manager must be back at Idle.
        var stopped = await Cancelled(token => rt.ConnectAsync(local, token));
        Assert.True(stopped is OperationCanceledException or AlnoviaException { Code: AlnoviaErrorCode.Cancelled }, stopped.ToString());
        Assert.Equal(RealtimeConnectionState.Idle, (await rt.GetStateAsync()).ConnectionState);

        Assert.IsAssignableFrom<OperationCanceledException>(await Cancelled(token => rt.CreateLocalCameraStreamAsync(new VideoFormat(160, 120, 30), cancellationToken: token)));
    }

    [Fact]
    public async Task Replaced_remote_listener_gets_no_frame_after_the_replacement_returns()
    {
        using var client = Native.Client();
        await using var rt = Native.Manager(client);
        // The counters are changed from callback threads, hence Interlocked and Volatile.
        int first = 0, second = 0;
        await rt.SetRemoteMediaFrameListenerAsync(f => { using (f) Interlocked.Increment(ref first); });
        await rt.StartGenerationAsync(await rt.CreateLocalCameraStreamAsync(new VideoFormat(160, 120, 30)));
        await Native.Until(() => Volatile.Read(ref first) > 0, "frames for the first listener");
        await rt.SetRemoteMediaFrameListenerAsync(f => { using (f) Interlocked.Increment(ref second); });
        // The first count is read after the replacement call has returned and must not grow after
        // that. Setting the listener to null then stops all delivery, which is checked over 150
        // ms.
        int seen = Volatile.Read(ref first);
        await Native.Until(() => Volatile.Read(ref second) > 3, "frames for the second listener");
        Assert.Equal(seen, Volatile.Read(ref first));
        await rt.SetRemoteMediaFrameListenerAsync(null);
        seen = Volatile.Read(ref second);
        await Task.Delay(150);
        Assert.Equal(seen, Volatile.Read(ref second));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task External_source_is_detached_once_its_sink_stops_asking_for_frames(bool failing)
    {
        using var client = Native.Client();
        await using var rt = Native.Manager(client);
        var source = new Native.Source(new VideoFormat(64, 48, 30));
        await rt.CreateExternalVideoStreamAsync(source);
        // Either way of losing the source, the sink reporting an error or a camera stream taking
        // over, ends frame requests at once. By the time the camera is stopped, the source's
        // StopAsync has run.
        if (failing) source.Sink!.ReportError(new InvalidOperationException("capture card unplugged"));
        else await rt.CreateLocalCameraStreamAsync(new VideoFormat(64, 48, 30));
        Assert.False(source.Sink!.IsRequestingFrames);
        await rt.StopLocalCameraStreamAsync();
        Assert.True(source.Stopped);
    }

    [Fact]
    public async Task Transfers_end_cancelled_by_their_token_or_by_disposing_the_storage()
    {
        using var client = Native.Client();
        var storage = client.CreateStorageManager();
        // 4 << 20 adds 4 MiB of padding. The progress callback cancels the token at the first
        // report, so exactly one report is made before the upload fails with Cancelled.
        byte[] image = [.. Native.Png, .. new byte[4 << 20]];
        using var cts = new CancellationTokenSource();
        var progress = new Native.SyncProgress(_ => cts.Cancel());
        var upload = await Assert.ThrowsAsync<AlnoviaException>(() => storage.UploadImageAsync(image, "big.png", null, progress, cts.Token));
        Assert.Equal(AlnoviaErrorCode.Cancelled, upload.Code);
        Assert.Single(progress.Reports);

        // A second upload without a token succeeds and provides the URL to download.
        var stored = await storage.UploadImageAsync(image, "big.png");
        string destination = Path.Combine(Directory.CreateTempSubdirectory().FullName, "big.png");
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var held = new ManualResetEventSlim();
        // The transfer is held at its first report, so it cannot finish before the disposal cancels it.
        var download = storage.DownloadImageAsync(stored.Url, destination,
            new Native.SyncProgress(_ => { started.TrySetResult(); held.Wait(5000); }));
        // Disposal starts while the transfer is held. After 200 ms the hold is released, and the
        // download must then fail with Cancelled and leave no file behind.
        await started.Task;
        var disposal = storage.DisposeAsync();
        await Task.Delay(200);
        held.Set();
        await disposal;
        Assert.Equal(AlnoviaErrorCode.Cancelled, (await Assert.ThrowsAsync<AlnoviaException>(() => download)).Code);
        Assert.False(File.Exists(destination));
    }
}
