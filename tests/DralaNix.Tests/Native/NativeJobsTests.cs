/*
 * Exercises each SDK job end to end through its public API. The Native helpers build a client and
 * a realtime manager, poll for a condition or a frame with a ten-second limit, record progress
 * reports on the calling thread and play the part of an external video source. Each test in
 * NativeJobsTests drives one job with these helpers. Clients and managers are opened with using or
 * await using, so they are disposed when a test ends, even one that fails. Frames taken from
 * tracks are disposed as soon as they have been checked, and Frame disposes each frame it rejects
 * while it polls.
 */
using System.Collections.Concurrent;
using Alnovia.SDK;
using Xunit;

namespace DralaNix.Tests;

/// <summary>Helpers for running the SDK over the native stand-in (stubs/alnovia-native).</summary>
internal static class Native
{
    /// <summary>
    /// A short byte array used as image content for uploads; tests append zero padding to it when
    /// they need a larger file.
    /// </summary>
    internal static readonly byte[] Png = [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, 1, 2, 3, 4];

    /// <summary>
    /// Each client gets a non-empty API key, because the constructor rejects an empty one, as
    /// NativeRulesTests checks.
    /// </summary>
    internal static AlnoviaClient Client() => new(new AlnoviaConfiguration { ApiKey = "test-key" });

    /// <summary>
    /// Defaults to X2_1; tests that need the flash model's sizes pass X2_1Flash instead.
    /// </summary>
    internal static IAlnoviaRealtimeManaging Manager(AlnoviaClient client, RealtimeModel model = RealtimeModel.X2_1)
        => client.CreateRealtimeManager(new RealtimeConfiguration { Model = model }, null);

    /// <summary>
    /// Checks the condition before the first delay, so a condition that is already true returns at
    /// once; otherwise it re-checks every 20 ms and throws TimeoutException carrying the
    /// description after ten seconds, so a missing event fails the test instead of hanging it.
    /// </summary>
    internal static async Task Until(Func<bool> condition, string what)
    {
        // The loop's increment step is the awaited 20 ms delay.
        for (var started = DateTime.UtcNow; !condition(); await Task.Delay(20))
            if (DateTime.UtcNow - started > TimeSpan.FromSeconds(10)) throw new TimeoutException(what);
    }

    /// <summary>Polls a track until it yields a frame that passes the check.</summary>
    internal static async Task<AlnoviaVideoFrame> Frame(RealtimeVideoTrack track, Func<AlnoviaVideoFrame, bool>? ok = null)
    {
        // Each poll disposes the frame from the previous poll before acquiring the next, so only
        // the accepted frame survives, and the caller must dispose it.
        AlnoviaVideoFrame? frame = null;
        await Until(() =>
        {
            frame?.Dispose();
            frame = track.TryAcquireFrame();
            return frame is not null && (ok?.Invoke(frame) ?? true);
        }, "a frame");
        // Until returns only once frame is non-null and accepted, so the null-forgiving operator
        // holds here.
        return frame!;
    }

    /// <summary>
    /// ReadPlane passes the plane's byte count as the callback's third argument; the method returns
    /// whatever the callback recorded, or 0 if it was never called.
    /// </summary>
    internal static int PlaneSize(AlnoviaVideoFrame frame, int plane)
    {
        int size = 0;
        frame.ReadPlane(plane, (_, _, bytes) => size = bytes);
        return size;
    }

    /// <summary>
    /// Unlike Progress&lt;T&gt;, which posts reports to a captured context, this records each
    /// report on the reporting thread. Tests can therefore read Reports right after awaiting a
    /// transfer, and the callback can act inside the transfer itself, as the cancellation tests do.
    /// </summary>
    internal sealed class SyncProgress(Action<TransferProgress>? onReport = null) : IProgress<TransferProgress>
    {
        public readonly List<TransferProgress> Reports = [];
        public void Report(TransferProgress value) { Reports.Add(value); onReport?.Invoke(value); }
    }

    /// <summary>
    /// Keeps the sink passed to StartAsync so a test can push frames into it, and records that
    /// StopAsync ran. It always reports the format it was built with and reports that it has audio.
    /// </summary>
    internal sealed class Source(VideoFormat format) : IRealtimeExternalVideoSource
    {
        public IRealtimeExternalFrameSink? Sink;
        public bool Stopped;
        public VideoFormat VideoFormat => format;
        public bool HasAudio => true;
        public Task StartAsync(IRealtimeExternalFrameSink sink, CancellationToken cancellationToken) { Sink = sink; return Task.CompletedTask; }
        public Task StopAsync() { Stopped = true; return Task.CompletedTask; }
    }
}

/// <summary>One test per SDK job (shared/jobs.md S1-S11), through the public API over the native stand-in.</summary>
public class NativeJobsTests
{
    /// <summary>
    /// HasFlag with a combined value requires every one of the three bits. X2_1Flash must list five
    /// formats, including 1280x704 at 30 fps, with an input alignment of 32, and a new account's
    /// balance is zero.
    /// </summary>
    [Fact]
    public async Task S1_client_reports_version_capabilities_model_and_an_unpaid_balance()
    {
        Assert.NotEmpty(AlnoviaRuntime.Version);
        using var client = Native.Client();
        Assert.True(client.GetCapabilities().HasFlag(AlnoviaCapabilities.Rtc | AlnoviaCapabilities.Camera | AlnoviaCapabilities.Storage));
        ModelInfo model = AlnoviaClient.GetModelInfo(RealtimeModel.X2_1Flash);
        Assert.Equal(("x2.1-flash", 5, 32u), (model.Identifier, model.SupportedFormats.Count, model.InputSizeAlignment));
        Assert.Contains(new VideoFormat(1280, 704, 30), model.SupportedFormats);
        Assert.Equal(0, (await client.GetCreditBalanceAsync()).CurrentBalance);
    }

    [Fact]
    public void S2_logger_records_what_the_engine_did()
    {
        // Logging is configured before the client is created so that the "client created" record
        // is captured; the empty using block creates and disposes a client only to produce
        // records.
        AlnoviaLogger.Configure(LogOptions.Business, LogLanguage.English);
        using (Native.Client()) { }
        var records = new List<LogRecord>();
        // Drains the log until TryRead returns null, then looks for one matching record rather
        // than an exact list.
        for (LogRecord? record; (record = AlnoviaLogger.TryRead()) is not null;) records.Add(record);
        Assert.Contains(records, r => r.Category == "business" && r.Message.StartsWith("client created"));
        // Sequence numbers must already be in ascending order as they are read.
        Assert.Equal(records.Select(r => r.Sequence).Order(), records.Select(r => r.Sequence));
    }

    [Fact]
    public async Task S3_devices_are_listed_statically_and_on_the_manager()
    {
        // The static MediaDevices lists need no manager; the manager's lists must equal them.
        var cameras = await MediaDevices.ListCameraDevicesAsync();
        Assert.Equal(3, cameras.Count);
        Assert.True(cameras[0].IsDefault);
        Assert.Equal(CameraPosition.Back, cameras[1].Position);
        var microphones = await MediaDevices.ListMicrophoneDevicesAsync();
        Assert.Equal(["Stand-in Line In", "Stand-in Microphone"], microphones.Select(m => m.Name));
        using var client = Native.Client();
        await using var rt = Native.Manager(client);
        Assert.Equal(cameras, await rt.ListCameraDevicesAsync());
        Assert.Equal(microphones, await rt.ListMicrophoneDevicesAsync());
    }

    [Fact]
    public async Task S4_camera_stream_delivers_frames_in_each_device_format_and_follows_updates()
    {
        using var client = Native.Client();
        await using var rt = Native.Manager(client, RealtimeModel.X2_1Flash);
        var stream = await rt.CreateLocalCameraStreamAsync(new VideoFormat(320, 240, 30), mirror: true);
        await stream.VideoTrack.NotifyPreviewAttachedAsync();
        using (var frame = await Native.Frame(stream.VideoTrack))
        {
            Assert.Equal((320u, 240u, VideoPixelFormat.Bgra, true), (frame.Width, frame.Height, frame.PixelFormat, frame.Mirrored));
            // CopyBgra gives four bytes per pixel with no padding: 320*240*4 = 307200.
            Assert.Equal(320 * 240 * 4, frame.CopyBgra().Length);
        }
        // Switching cameras returns the same stream object, and the track's Position follows the
        // new device. Camera 1 delivers NV12, whose plane 1 holds interleaved chroma at half
        // height (320*120 bytes).
        Assert.Same(stream, await rt.SwitchCameraAsync("stand-in-camera-1"));
        Assert.Equal(CameraPosition.Back, stream.VideoTrack.Position);
        using (var frame = await Native.Frame(stream.VideoTrack, f => f.PixelFormat == VideoPixelFormat.Nv12))
            Assert.Equal(320 * 120, Native.PlaneSize(frame, 1));
        // Camera 2 delivers I420, whose plane 2 is half width and half height: 160*120 bytes.
        await rt.SwitchCameraAsync("stand-in-camera-2");
        using (var frame = await Native.Frame(stream.VideoTrack, f => f.PixelFormat == VideoPixelFormat.I420))
            Assert.Equal(160 * 120, Native.PlaneSize(frame, 2));

        // A preset reads back as set. An explicit format (640x360 at 15 fps, maximum 800 kbps)
        // reads back exactly and clears the preset, and frames then arrive 640 pixels wide.
        await rt.UpdateCameraFormatAsync(RealtimeCameraPreset.Resolution768x1024);
        Assert.Equal(RealtimeCameraPreset.Resolution768x1024, await rt.GetCurrentCameraPresetAsync());
        await rt.UpdateCameraFormatAsync(new VideoFormat(640, 360, 15, null, 800));
        Assert.Equal(new VideoFormat(640, 360, 15, null, 800), await rt.GetCurrentCameraVideoFormatAsync());
        Assert.Null(await rt.GetCurrentCameraPresetAsync());
        (await Native.Frame(stream.VideoTrack, f => f.Width == 640)).Dispose();

        // A second camera stream gets a new id, and the 1024x768 preset becomes 1024x768 at 30
        // fps. Stopping the camera clears the current format and leaves the track with no frame.
        var byPreset = await rt.CreateLocalCameraStreamAsync(RealtimeCameraPreset.Resolution1024x768);
        Assert.NotEqual(stream.Id, byPreset.Id);
        Assert.Equal(new VideoFormat(1024, 768, 30), byPreset.VideoTrack.VideoFormat);
        await rt.StopLocalCameraStreamAsync();
        Assert.Null(await rt.GetCurrentCameraVideoFormatAsync());
        Assert.Null(byPreset.VideoTrack.TryAcquireFrame());
    }

    [Fact]
    public async Task S5_session_connects_generates_updates_and_ends_with_the_states_it_went_through()
    {
        using var client = Native.Client();
        await using var rt = Native.Manager(client);
        // The listener may run on another thread, hence the concurrent queue.
        var states = new ConcurrentQueue<RealtimeState>();
        await rt.SetStateListenerAsync(states.Enqueue);
        var local = await rt.CreateLocalCameraStreamAsync(new VideoFormat(160, 120, 30));

        // ConnectAsync alone reaches Connected, with a session id that starts with "sess-".
        // Starting generation on a connected manager returns the same remote stream. Starting
        // again with a new prompt changes the task id without reconnecting, which is the second
        // Generating in the expected sequence.
        var remote = await rt.ConnectAsync(local);
        RealtimeState connected = await rt.GetStateAsync();
        Assert.Equal(RealtimeConnectionState.Connected, connected.ConnectionState);
        Assert.StartsWith("sess-", connected.SessionId);
        Assert.Same(remote, await rt.StartGenerationAsync(local, new GenerationContext("blue")));
        string? task = (await rt.GetStateAsync()).TaskId;
        await rt.StartGenerationAsync(new GenerationContext("red"));
        Assert.NotEqual(task, (await rt.GetStateAsync()).TaskId);
        // The reason passed to DisconnectAsync stays in the state afterwards; with no reason given
        // it is Normal.
        await rt.DisconnectAsync(RealtimeReason.OrientationChanged);
        Assert.Equal(RealtimeReason.OrientationChanged, (await rt.GetStateAsync()).Reason);

        // Starting generation while disconnected connects first, adding Connecting, Connected and
        // Generating to the sequence.
        await rt.StartGenerationAsync(local);
        await rt.DisconnectAsync();
        Assert.Equal(RealtimeReason.Normal, (await rt.GetStateAsync()).Reason);
        await rt.ConnectAsync(local);
        // CloseAsync ends a connected session through Disconnecting to Idle.
        await rt.CloseAsync();
        Assert.Equal(RealtimeConnectionState.Idle, (await rt.GetStateAsync()).ConnectionState);
        // Four Idle states means the initial one plus one for each of the three session ends; the
        // listener may lag, so the test polls before it compares the whole sequence.
        await Native.Until(() => states.Count(s => s.ConnectionState == RealtimeConnectionState.Idle) == 4, "three ends");
        Assert.Equal("Idle Connecting Connected Generating Generating Disconnecting Idle Connecting Connected Generating " +
            "Disconnecting Idle Connecting Connected Disconnecting Idle", string.Join(" ", states.Select(s => s.ConnectionState)));
    }

    [Fact]
    public async Task S6_remote_output_comes_through_the_listener_and_the_track_with_volume_and_beauty()
    {
        using var client = Native.Client();
        // The reference image is uploaded first, and its URL goes into the generation context.
        await using var storage = client.CreateStorageManager();
        var reference = await storage.UploadImageWithSafetyCheckAsync(Native.Png, "me.png");
        await using var rt = Native.Manager(client, RealtimeModel.X2_1Flash);
        var videos = new ConcurrentQueue<(uint, uint, int)>();
        var audio = new ConcurrentQueue<(uint, int)>();
        // The listener owns each frame and disposes it. It records the video size with its BGRA
        // byte count, and the audio sample rate with its PCM16 byte count.
        await rt.SetRemoteMediaFrameListenerAsync(frame =>
        {
            using (frame)
            {
                if (frame is RealtimeVideoFrame v) v.ReadBgra((_, _, size) => videos.Enqueue((v.Width, v.Height, size)));
                if (frame is RealtimeAudioFrame a) a.ReadPcm16((_, size) => audio.Enqueue((a.SampleRate, size)));
            }
        });
        var beautyErrors = new ConcurrentQueue<AlnoviaException>();
        // The remote beauty request is expected to fail through the error listener with
        // Unsupported, not by throwing from SetRemoteVideoBeautyAsync.
        await rt.SetRemoteVideoBeautyErrorListenerAsync(beautyErrors.Enqueue);
        await rt.SetRemoteVideoBeautyAsync(new RealtimeVideoBeautyOptions(0.5f, 0.2f));
        await rt.SetRemoteVolumeAsync(0.5f);
        Assert.Equal(0.5f, await rt.GetRemoteVolumeAsync());

        var local = await rt.CreateLocalCameraStreamAsync(new VideoFormat(320, 240, 30), microphone: RealtimeMicrophone.SystemDefault);
        var remote = await rt.StartGenerationAsync(local, new GenerationContext("studio light", reference.Url));
        await Native.Until(() => videos.Count > 2 && audio.Count > 2 && !beautyErrors.IsEmpty, "remote media");
        // The 320x240 input comes back as 320x224, and 224 is 240 rounded down to a multiple of
        // 32, the alignment S1 reads for X2_1Flash. The BGRA size is 320*224*4 = 286720. Each
        // audio frame is 1920 bytes at 48 kHz, which is 960 16-bit samples.
        Assert.All(videos, v => Assert.Equal((320u, 224u, 320 * 224 * 4), v));
        Assert.All(audio, a => Assert.Equal((48000u, 1920), a));
        Assert.Equal(AlnoviaErrorCode.Unsupported, beautyErrors.Single().Code);
        // The remote track carries the same 320x224 frames and reports that size at 30 fps.
        using var result = await Native.Frame(remote.VideoTrack);
        Assert.Equal((320u, 224u), (result.Width, result.Height));
        Assert.Equal(new VideoFormat(320, 224, 30), remote.VideoTrack.VideoFormat);
    }

    [Fact]
    public async Task S7_telemetry_carries_measured_figures_and_quality_levels_are_kept()
    {
        using var client = Native.Client();
        await using var rt = Native.Manager(client);
        UplinkVideoStatistics? up = null;
        DownlinkVideoStatistics? down = null;
        RealtimeNetworkQuality? network = null;
        RealtimeLaunchTiming? timing = null;
        RealtimePerformanceAlarm? alarm = null;
        float? level = null;
        // The listeners keep the last non-null statistics and level, and they ignore an Unknown
        // uplink quality, so a later empty report cannot erase a value the wait has already seen.
        await rt.SetUplinkVideoStatisticsListenerAsync(s => up = s ?? up);
        await rt.SetDownlinkVideoStatisticsListenerAsync(s => down = s ?? down);
        await rt.SetNetworkQualityListenerAsync(q => network = q.Uplink == RealtimeNetworkQualityLevel.Unknown ? network : q);
        await rt.SetLaunchTimingListenerAsync(t => timing = t);
        await rt.SetPerformanceAlarmListenerAsync(a => alarm = a);
        await rt.SetMicrophoneLevelListenerAsync(l => level = l ?? level);
        var local = await rt.CreateLocalCameraStreamAsync(new VideoFormat(320, 240, 30), microphone: RealtimeMicrophone.SystemDefault);
        var remote = await rt.StartGenerationAsync(local);
        // Waits until both directions run above 20 fps, a network report and the launch timing
        // have arrived, and the microphone level is positive.
        await Native.Until(() => up?.SendFrameRate > 20 && down?.RenderFrameRate > 20 && network is not null && timing is not null && level > 0, "telemetry");
        Assert.Equal((320, 240, 0), (up!.Width, up.Height, up.PacketLossPercent));
        Assert.True(up.BitrateKbps > 0 && down!.BitrateKbps > 0 && down.EndToEndDelayMs >= 0);
        Assert.Equal((320, 240), (down!.Width, down.Height));
        // The total launch time must cover at least the session and RTC-join parts.
        Assert.True(timing!.TotalMilliseconds >= timing.SessionMilliseconds + timing.RtcJoinMilliseconds);

        await rt.SetUplinkQualityLevelAsync(RealtimeQualityLevel.L2);
        await rt.SetDownlinkQualityLevelAsync(RealtimeQualityLevel.L5);
        Assert.Equal((RealtimeQualityLevel.L2, RealtimeQualityLevel.L5), (await rt.GetUplinkQualityLevelAsync(), await rt.GetDownlinkQualityLevelAsync()));
        // The remote track's width is checked as 128 after the quality levels are set.
        Assert.Equal(128u, remote.VideoTrack.VideoFormat?.Width);

        // After disconnecting, a request for 4096x4096 at 120 fps must raise an alarm with status
        // Limited, a suggested width of 3072 and a suggested frame rate between 1 and 95.
        await rt.DisconnectAsync();
        await rt.UpdateCameraFormatAsync(new VideoFormat(4096, 4096, 120));
        await Native.Until(() => alarm?.SuggestedVideoFormat?.Width == 3072, "a performance alarm");
        Assert.Equal(RealtimePerformanceStatus.Limited, alarm!.Status);
        Assert.InRange(alarm.SuggestedVideoFormat!.Value.FramesPerSecond, 1u, 95u);
    }

    [Fact]
    public async Task S8_microphone_is_enabled_switched_and_disabled()
    {
        using var client = Native.Client();
        await using var rt = Native.Manager(client);
        var levels = new ConcurrentQueue<float?>();
        await rt.SetMicrophoneLevelListenerAsync(levels.Enqueue);
        // The stream is created without a microphone, so the microphone starts disabled.
        await rt.CreateLocalCameraStreamAsync(new VideoFormat(160, 120, 15));
        Assert.False(await rt.GetMicrophoneEnabledAsync());
        await rt.SetMicrophoneEnabledAsync(true);
        Assert.True(await rt.GetMicrophoneEnabledAsync());
        // Enabling the microphone produces a positive level. After a device switch and a disable,
        // the latest report must be null, with more than two reports in all.
        await Native.Until(() => levels.Any(l => l > 0), "a microphone level");
        await rt.SwitchMicrophoneAsync("stand-in-mic-1");
        await rt.SetMicrophoneEnabledAsync(false);
        await Native.Until(() => levels.LastOrDefault() is null && levels.Count > 2, "the level to clear");
        Assert.False(await rt.GetMicrophoneEnabledAsync());
    }

    [Fact]
    public async Task S9_external_source_frames_become_the_local_stream_until_it_is_stopped()
    {
        using var client = Native.Client();
        await using var rt = Native.Manager(client);
        var source = new Native.Source(new VideoFormat(128, 96, 30));
        // The source is 128x96 but the stream is asked for 64x48. Creating the stream starts the
        // source, which stores the sink, and the sink asks for frames at once.
        var stream = await rt.CreateExternalVideoStreamAsync(source, new VideoFormat(64, 48, 30));
        var sink = source.Sink!;
        Assert.True(sink.IsRequestingFrames);
        Assert.Equal((64u, 48u), (stream.VideoTrack.VideoFormat?.Width, stream.VideoTrack.VideoFormat?.Height));

        // The BGRA stride is 128*4 bytes. The last argument is the timestamp in microseconds,
        // which is found again on the scaled frame that is 64 pixels wide.
        sink.PushBgra(new byte[128 * 96 * 4], 128 * 4, 1);
        (await Native.Frame(stream.VideoTrack, f => f.TimestampMicroseconds == 1 && f.Width == 64)).Dispose();
        // NV12 is pushed as a full-size Y plane and a 128x48 interleaved UV plane, and I420 as a
        // full Y plane with U and V planes of 64x48, 64 bytes per row.
        sink.PushNv12(new byte[128 * 96], 128, new byte[128 * 48], 128, 2);
        (await Native.Frame(stream.VideoTrack, f => f.PixelFormat == VideoPixelFormat.Nv12)).Dispose();
        sink.PushI420(new byte[128 * 96], 128, new byte[64 * 48], 64, new byte[64 * 48], 64, 3);
        (await Native.Frame(stream.VideoTrack, f => f.PixelFormat == VideoPixelFormat.I420)).Dispose();
        // Audio is pushed in 16-bit and in float form; the test only requires that these calls do
        // not throw.
        sink.PushAudio(new short[960], 48000, 2, 4);
        sink.PushAudio(new float[480], 48000, 1, 5);

        // Stopping calls the source's StopAsync, ends the sink's requests and leaves the track
        // with no frame.
        await rt.StopExternalVideoStreamAsync();
        Assert.True(source.Stopped);
        Assert.False(sink.IsRequestingFrames);
        Assert.Null(stream.VideoTrack.TryAcquireFrame());
    }

    [Fact]
    public async Task S10_storage_uploads_paths_and_bytes_with_progress_and_downloads_them_back()
    {
        using var client = Native.Client();
        await using var storage = client.CreateStorageManager();
        string dir = Directory.CreateTempSubdirectory().FullName;
        // The padding makes 16 + 100000 = 100016 bytes, and that length appears in the final
        // progress report.
        byte[] image = [.. Native.Png, .. new byte[100_000]];
        string path = Path.Combine(dir, "persona.png");
        await File.WriteAllBytesAsync(path, image);
        var progress = new Native.SyncProgress();

        // A path upload with no name takes the file's name. The last report is TransferProgress(1,
        // total, total).
        var checkedUpload = await storage.UploadImageWithSafetyCheckAsync(path, null, progress);
        Assert.StartsWith("images/", checkedUpload.ObjectKey);
        Assert.EndsWith("/persona.png", checkedUpload.Url);
        Assert.Equal(new TransferProgress(1, (ulong)image.Length, (ulong)image.Length), progress.Reports[^1]);
        // The same bytes uploaded by another route under another name give the same ETag, while
        // different bytes give a different one.
        Assert.Equal(checkedUpload.ETag, (await storage.UploadImageAsync(image, "other.png")).ETag);
        Assert.NotEqual(checkedUpload.ETag, (await storage.UploadImageWithSafetyCheckAsync(Native.Png, "small.png")).ETag);
        // Videos go under "videos/", and a path upload keeps the file name, here persona.png.mp4.
        var video = await storage.UploadVideoAsync(new byte[] { 0, 0, 0, 24, 1, 2 }, "clip.mp4");
        Assert.StartsWith("videos/", video.ObjectKey);
        await File.WriteAllBytesAsync(path + ".mp4", [9, 9, 9]);
        Assert.EndsWith("persona.png.mp4", (await storage.UploadVideoAsync(path + ".mp4")).ObjectKey);

        // Downloading by URL writes the exact uploaded bytes and reports their count. Downloading
        // the video by object key returns its six bytes.
        var downloaded = await storage.DownloadImageAsync(checkedUpload.Url, Path.Combine(dir, "back.png"), progress);
        Assert.Equal(image, await File.ReadAllBytesAsync(downloaded.Path));
        Assert.Equal((ulong)image.Length, downloaded.Bytes);
        var clip = await storage.DownloadVideoAsync(video.ObjectKey, Path.Combine(dir, "clip.mp4"));
        Assert.Equal(6ul, clip.Bytes);
    }

    [Fact]
    public void S11_media_service_resolves_sizes_by_the_model_limits()
    {
        using var client = Native.Client();
        var service = client.CreateMediaService(RealtimeModel.X2_1Flash);
        // A 1000x500 camera input resolves to 1280x704, and a 3000x2000 external input to
        // 1152x768. Generation of 4100x250 resolves to 1280x64. A target of 1920x1080 fits within
        // 960x960 keeping its 16:9 shape, giving 960x540.
        Assert.Equal(new MediaSize(1280, 704), service.ResolveMediaSize(new(1000, 500), RealtimeMediaSource.Camera));
        Assert.Equal(new MediaSize(1152, 768), service.ResolveMediaSize(new(3000, 2000), RealtimeMediaSource.External));
        Assert.Equal(new MediaSize(1280, 64), service.ResolveGenerationSize(new(4100, 250)));
        Assert.Equal(new MediaSize(960, 540), service.ResolveTargetSize(new(1920, 1080), new(960, 960)));
    }
}
