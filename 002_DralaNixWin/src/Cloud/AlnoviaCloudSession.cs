using System.Diagnostics;
using System.Runtime.InteropServices;
using DralaNix.Win.Perf;
using Alnovia.SDK;
using AlnoviaGen = Alnovia.SDK.GenerationContext;

namespace DralaNix.Win.Cloud;

/// <summary>
/// Real Alnovia session. One instance owns one realtime manager/session at a time.
/// </summary>
public sealed class AlnoviaCloudSession : ICloudSession, IAsyncDisposable
{
    public const string Prompt = "视频中角色替换成参考图中角色";

    public FrameHub Local { get; } = new() { Name = "local" };
    public FrameHub Remote { get; } = new() { Name = "remote" };
    public event Action<string>? StateChanged;
    public event Action<CloudStats>? StatsChanged;
    /// <summary>Decoded far-party audio. PCM16, with sample rate and channel count.</summary>
    public event Action<ReadOnlyMemory<byte>, int, int>? RemoteAudio;

    /// <summary>Server reports our own sending path is constrained (performance alarm).</summary>
    public event Action<bool>? DeviceLimitedChanged;

    private AlnoviaClient? _client;
    private IAlnoviaRealtimeManaging? _rt;
    private RealtimeMediaStream? _stream;
    private CancellationTokenSource? _pump;
    private Task? _pumpTask;
    private bool _previewOnly;
    private volatile bool _live;

    // What we are actually sending, read back from the SDK.
    private int _upW, _upH, _upFps, _upKbps;

    // --- Keys -------------------------------------------------------------

    /// <summary>
    /// Reject anything that is not a temporary <c>tk-</c> key. A client build
    /// must never carry a permanent <c>uk-</c> key.
    /// </summary>
    public static void CheckKey(string key)
    {
        // The uk- check comes first so a permanent key gets its own message rather than the
        // generic tk- one.
        if (key.StartsWith("uk-", StringComparison.Ordinal))
            throw new InvalidOperationException("客户端不能使用永久密钥。");
        if (!key.StartsWith("tk-", StringComparison.Ordinal))
            throw new InvalidOperationException("客户端只能使用 tk- 临时密钥。");
    }

    static void ConfigureNative()
    {
        Engine.Configure(null);
    }

    async Task OpenManagerAsync(string apiKey, bool china, bool adaptive)
    {
        ConfigureNative();
        _client = new AlnoviaClient(new AlnoviaConfiguration
        {
            ApiKey = apiKey,
            Environment = china ? AlnoviaEnvironment.China : AlnoviaEnvironment.Global,
            LoggerOptions = (uint)LogOptions.None,
        });
        _rt = _client.CreateRealtimeManager(new RealtimeConfiguration
        {
            Model = RealtimeModel.X2_1,
            AdaptiveQualityEnabled = adaptive,
        });

        await _rt.SetStateListenerAsync(s =>
        {
            StateChanged?.Invoke(s.ConnectionState.ToString().ToLowerInvariant());
        }, new SynchronizationContext());

        await _rt.SetDownlinkVideoStatisticsListenerAsync(st =>
        {
            if (st is null) return;
            StatsChanged?.Invoke(new CloudStats(
                st.Width ?? 0, st.Height ?? 0, st.RenderFrameRate ?? 0,
                st.EndToEndDelayMs ?? -1, st.BitrateKbps ?? 0,
                _upW, _upH, _upFps, _upKbps));
        });

        // Uplink and alarm listeners are optional. A failure here is logged and the session
        // continues without uplink stats or the device-limited signal.
        try
        {
            await _rt.SetUplinkVideoStatisticsListenerAsync(st =>
            {
                if (st is null) return;
                _upW = st.Width ?? 0;
                _upH = st.Height ?? 0;
                // The send rate is preferred, with the encode rate as a fallback. Each missing
                // value becomes 0 so the stats never hold null.
                _upFps = st.SendFrameRate ?? st.EncodeFrameRate ?? 0;
                _upKbps = (int)(st.BitrateKbps ?? 0);
            });
            await _rt.SetPerformanceAlarmListenerAsync(a =>
            {
                if (a is null) return;
                // We can only observe our own send path.
                DeviceLimitedChanged?.Invoke(a.Status == RealtimePerformanceStatus.Limited);
            });
        }
        catch (Exception e) { PerfLog.Write("listener-fail", e.GetType().Name + " " + e.Message); }

        // Remote media is a SEPARATE listener from the stats above.
        await _rt.SetRemoteMediaFrameListenerAsync(OnRemoteFrame);
    }

    // Both media kinds: the remote stream carries audio as well as video.
    void OnRemoteFrame(RealtimeMediaFrame frame)
    {
        // Disposing the frame releases the native buffer, so every read has to finish inside this
        // block.
        using (frame)
        {
            if (frame is RealtimeVideoFrame v)
            {
                // Decode + scale happen here; the bind is the only UI work.
                using var _prs = PerfStats.Time(Stage.RemoteCb);
                int rw = (int)v.Width, rh = (int)v.Height;
                var rplan = PerfState.Plan;
                v.ReadBgra((ptr, stride, _) =>
                    Remote.PublishScaled(ptr, stride, rw, rh,
                                         rplan.RemoteMaxW, rplan.RemoteMaxH, false));
                PerfStats.Count(Counter.RemoteFrames);
            }
            else if (frame is RealtimeAudioFrame a)
            {
                int rate = (int)a.SampleRate, ch = (int)a.Channels;
                a.ReadPcm16((ptr, bytes) =>
                {
                    // Empty audio callbacks are dropped. Otherwise the PCM is copied out, because
                    // the native buffer is only valid inside the callback.
                    if (bytes <= 0) return;
                    var buf = new byte[bytes];
                    Marshal.Copy(ptr, buf, 0, bytes);
                    RemoteAudio?.Invoke(buf, rate, ch);
                });
            }
        }
    }

    // --- Capture pump (Local + the device-limited thumbnail) --------------

    static EncodingPreference Pref(TierPlan p) =>
        p.QualityMode ? EncodingPreference.MaintainQuality
            : p.KeepFramerate ? EncodingPreference.MaintainFramerate : EncodingPreference.Automatic;

    /// <summary>
    /// The rungs to offer SDK capture at: the wanted frame rate first, then
    /// every standard rate above it.
    /// </summary>
    public static int[] FpsLadder(int want) =>
        new[] { want }.Concat(new[] { 15, 20, 24, 25, 30 }.Where(f => f > want)).ToArray();

    async Task<RealtimeMediaStream> OpenCameraAsync(string? cameraId, bool mirror, CancellationToken ct, TierPlan plan)
    {
        var cam = string.IsNullOrEmpty(cameraId)
            ? RealtimeCamera.SystemDefault : RealtimeCamera.Device(cameraId);

        RealtimeMediaStream? s = null;
        AlnoviaException? last = null;
        int used = 0;

        // A ladder only when a kbps range or a non-default frame rate is asked for.
        int[] rungs = plan.MaxKbps is not null || plan.CaptureFps != 30
            ? FpsLadder(plan.CaptureFps) : new[] { 30 };

        foreach (var fps in rungs)
        {
            try
            {
                // Only the rung matching the wanted rate carries the kbps range and encoding
                // preference. Fallback rungs use the SDK defaults, which the log line mirrors as
                // MaintainFramerate.
                var fmt = fps == plan.CaptureFps
                    ? new VideoFormat(1920, 1080, (uint)fps, plan.MinKbps, plan.MaxKbps, Pref(plan))
                    : new VideoFormat(1920, 1080, (uint)fps);
                s = await _rt!.CreateLocalCameraStreamAsync(fmt, cam, RealtimeMicrophone.Disabled, mirror, ct);
                used = fps;
                PerfLog.Write("camera", $"format=1920x1080@{fps} (want {plan.CaptureFps}) " +
                    $"kbps={(fps == plan.CaptureFps ? plan.MinKbps?.ToString() ?? "-" : "-")}.." +
                    $"{(fps == plan.CaptureFps ? plan.MaxKbps?.ToString() ?? "-" : "-")} " +
                    $"pref={(fps == plan.CaptureFps ? Pref(plan) : EncodingPreference.MaintainFramerate)}");
                break;
            }
            catch (AlnoviaException e) when (e.Code != AlnoviaErrorCode.Cancelled)
            {
                last = e;
                PerfLog.Write("camera-fallback", $"fps={fps} {e.Code} {e.Message}");
                // try the next rung
            }
        }

        if (s is null)
        {
            // When every rung fails, the last SDK error is rethrown. The generic message is only
            // used if no rung threw.
            if (last is not null) throw last;
            throw new InvalidOperationException("摄像头没能打开。");
        }

        PerfState.CaptureFpsInUse = used;
        StartPump(s);
        return s;
    }

    void StartPump(RealtimeMediaStream stream)
    {
        // Only one pump may run. Any previous pump is cancelled and waited for, up to 500 ms,
        // before the new one takes the fields.
        StopPump();
        var cts = new CancellationTokenSource();
        _pump = cts;
        var track = stream.VideoTrack;
        _pumpTask = Task.Run(async () =>
        {
            try { await track.NotifyPreviewAttachedAsync(); } catch { /* best effort */ }
            // Starting from long.MinValue makes the first acquired frame always count as new.
            // Afterwards an unchanged timestamp means the same frame, and it is not republished.
            long lastTs = long.MinValue;
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    var plan = PerfState.Plan;
                    bool thumbOnly = _live;
                    if (thumbOnly && !plan.ShowThumb)
                    {
                        // Still sending; nothing to render.
                        await Task.Delay(250, cts.Token);
                        continue;
                    }
                    // Cadence floors keep a zero or tiny plan value from stalling the loop: at
                    // least 5 fps for the thumbnail, 15 fps for the full preview. For example,
                    // UiFps 30 gives an interval of 1000/30 ≈ 33.3 ms.
                    int cadence = thumbOnly ? Math.Max(5, plan.ThumbFps) : Math.Max(15, plan.UiFps);
                    double intervalMs = 1000.0 / cadence;
                    long t0 = Stopwatch.GetTimestamp();

                    using (var frame = track.TryAcquireFrame())
                    {
                        if (frame is null || frame.TimestampMicroseconds == lastTs)
                        {
                            // With no new frame, poll at a third of the interval, clamped to 3..12
                            // ms. At 30 fps that is 11 ms; at 5 fps the 66 ms third is clamped to
                            // 12.
                            await Task.Delay((int)Math.Clamp(intervalMs / 3, 3, 12), cts.Token);
                            continue;
                        }
                        lastTs = frame.TimestampMicroseconds;

                        using (PerfStats.Time(Stage.LocalCb))
                            PublishLocal(frame, thumbOnly ? plan.ThumbMaxW : plan.PreviewMaxW,
                                         thumbOnly ? plan.ThumbMaxW * 9 / 16 + 2 : plan.PreviewMaxH);
                        PerfStats.Count(Counter.LocalFrames);
                    }

                    double spentMs = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
                    // The wait subtracts the time spent publishing, so the frame period stays near
                    // the interval. It waits at least 1 ms so a slow frame still yields.
                    await Task.Delay((int)Math.Max(1, intervalMs - spentMs), cts.Token);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception e)
                {
                    PerfLog.Write("pump-error", e.GetType().Name + " " + e.Message);
                    // An unexpected error pauses 200 ms before retrying, so a persistent fault
                    // cannot spin. A cancel during that pause ends the loop.
                    try { await Task.Delay(200, cts.Token); } catch { break; }
                }
            }
        });
    }

    unsafe void PublishLocal(AlnoviaVideoFrame f, int maxW, int maxH)
    {
        int w = (int)f.Width, h = (int)f.Height;
        if (f.PixelFormat == VideoPixelFormat.Bgra)
        {
            f.ReadBgra((ptr, stride, _) => Local.PublishScaled(ptr, stride, w, h, maxW, maxH, false));
            return;
        }
        bool nv12 = f.PixelFormat == VideoPixelFormat.Nv12;
        var (dw, dh) = Pixels.FitWithin(w, h, maxW, maxH);
        f.ReadPlane(0, (yp, ys, _) =>
        {
            if (nv12)
                f.ReadPlane(1, (up, us, __) =>
                    Local.PublishFill(dw, dh, (dst, ds) => Pixels.YuvToBgraScaled(
                        true, (byte*)yp, ys, (byte*)up, us, null, 0, w, h, dst, ds, dw, dh)));
            else
                f.ReadPlane(1, (up, us, __) =>
                    f.ReadPlane(2, (vp, vs, ___) =>
                        Local.PublishFill(dw, dh, (dst, ds) => Pixels.YuvToBgraScaled(
                            false, (byte*)yp, ys, (byte*)up, us, (byte*)vp, vs,
                            w, h, dst, ds, dw, dh))));
        });
    }

    void StopPump()
    {
        try { _pump?.Cancel(); } catch { /* ignore */ }
        try { _pumpTask?.Wait(500); } catch { /* ignore */ }
        _pump = null; _pumpTask = null;
    }

    // --- Session surface --------------------------------------------------

    public async Task StartPreviewAsync(string? cameraId, bool mirror, CancellationToken ct)
    {
        // A preview is not opened over an existing manager, whether that is a preview or a live
        // call.
        if (_rt is not null) return;
        // Preview is a local feature: it opens its own manager just for the camera. A failure
        // tears it down again, so neither a later preview nor a connect finds it open.
        try
        {
            await OpenManagerAsync("tk-local-preview-only", false, adaptive: true);
            _previewOnly = true;
            _live = false;
            _stream = await OpenCameraAsync(cameraId, mirror, ct, PerfState.Plan);
        }
        catch { await TeardownAsync(); throw; }
    }

    public async Task StopPreviewAsync()
    {
        if (!_previewOnly) return;
        await TeardownAsync();
    }

    /// <summary>
    /// Upload (or reuse) the persona image and join the call. Returns the
    /// reference URL so the caller can cache it — switching persona re-uploads
    /// otherwise, which is noticeably slow.
    /// </summary>
    public async Task<string> ConnectAsync(string apiKey, bool china, string imagePath,
        string? cachedReferenceUrl, string? cameraId, bool mirror,
        TierPlan plan, CancellationToken ct = default)
    {
        CheckKey(apiKey);
        // A running preview owns its own manager. It must be closed first, or the _rt check below
        // would reject the connect.
        if (_previewOnly) await TeardownAsync();
        if (_rt is not null) throw new InvalidOperationException("已经连接了。");
        _live = false;

        try
        {
            await OpenManagerAsync(apiKey, china, plan.SdkAdaptive);
            _stream = await OpenCameraAsync(cameraId, mirror, ct, plan);
            string reference = await ReferenceUrlAsync(imagePath, cachedReferenceUrl, ct);
            // The camera stream is opened before generation starts, and _live is set only after
            // generation has begun. Until then the pump renders the full preview instead of the
            // thumbnail.
            await _rt.StartGenerationAsync(_stream, new AlnoviaGen(Prompt, reference), cancellationToken: ct);
            _live = true;
            await ApplyPlanAsync(plan);
            return reference;
        }
        catch
        {
            // Any failure, opening the manager included, tears everything down, so a later
            // ConnectAsync does not hit the "already connected" check.
            await TeardownAsync();
            throw;
        }
    }

    // --- Adaptive (connected control plane) ----------------------------

    static RealtimeQualityLevel Lv(int n) => n switch
    {
        <= 1 => RealtimeQualityLevel.L1,
        2 => RealtimeQualityLevel.L2,
        3 => RealtimeQualityLevel.L3,
        4 => RealtimeQualityLevel.L4,
        _ => RealtimeQualityLevel.L5,
    };

    /// <summary>
    /// Apply the server-side uplink and downlink quality levels of a connected call.
    /// </summary>
    public async Task ApplyPlanAsync(TierPlan plan)
    {
        var rt = _rt;
        if (rt is null || _previewOnly) return;
        var sw = Stopwatch.StartNew();
        // Each level is applied separately, so a rejected uplink level still lets the downlink
        // level be tried.
        try { await rt.SetUplinkQualityLevelAsync(Lv(plan.UplinkLevel)); }
        catch (Exception e) { PerfLog.Write("uplink-level-fail", e.GetType().Name + " " + e.Message); }
        try { await rt.SetDownlinkQualityLevelAsync(Lv(plan.DownlinkLevel)); }
        catch (Exception e) { PerfLog.Write("downlink-level-fail", e.GetType().Name + " " + e.Message); }
        PerfLog.Write("levels", $"up=L{plan.UplinkLevel} down=L{plan.DownlinkLevel} took={sw.ElapsedMilliseconds}ms");
    }

    // --- Persona switch -------------------------------------------------

    /// <summary>
    /// Switch the persona <b>on the live call</b>. Needs only the reference upload —
    /// never the camera, the manager, or the ticket.
    /// </summary>
    public async Task<string> SwitchPersonaAsync(string imagePath, string? cachedReferenceUrl,
        CancellationToken ct = default)
    {
        if (_rt is null || _previewOnly) throw new InvalidOperationException("还没有连接。");
        string reference = await ReferenceUrlAsync(imagePath, cachedReferenceUrl, ct);
        // This switches the reference on the existing generation. The camera stream and manager
        // stay as they are.
        await _rt.StartGenerationAsync(new AlnoviaGen(Prompt, reference), cancellationToken: ct);
        return reference;
    }

    async Task<string> ReferenceUrlAsync(string imagePath, string? cached, CancellationToken ct)
    {
        // A non-empty cached URL skips the upload completely. A null or empty value triggers a
        // fresh upload.
        if (!string.IsNullOrEmpty(cached)) return cached; // upload is the slow part
        var up = await _client!.CreateStorageManager()
            .UploadImageWithSafetyCheckAsync(imagePath, null, null, ct);
        return up.Url;
    }

    public async Task DisconnectAsync() => await TeardownAsync();

    async Task TeardownAsync()
    {
        _live = false;
        StopPump();
        var rt = _rt; var client = _client;
        // Fields are cleared before the awaits, so a concurrent ApplyPlanAsync or
        // SwitchPersonaAsync sees no manager and returns or throws instead of using one being
        // closed.
        _rt = null; _client = null; _stream = null; _previewOnly = false;
        PerfState.CaptureFpsInUse = 0; _upW = _upH = _upFps = _upKbps = 0;
        // Remote frames are detached before closing, so OnRemoteFrame cannot publish into the hubs
        // after they are cleared below. Each step is wrapped so a failing close still lets the
        // client be disposed and the hubs cleared.
        try { if (rt is not null) { await rt.SetRemoteMediaFrameListenerAsync(null); await rt.CloseAsync(); } } catch { /* ignore */ }
        try { client?.Dispose(); } catch { /* ignore */ }
        Remote.Clear();
        Local.Clear();
    }

    public async ValueTask DisposeAsync() => await TeardownAsync();
}
