/*
 * Wraps a native realtime session handle as an async controller: most public calls hand a delegate
 * to an OperationTracker, which supplies the native handle, and results are read back from native
 * structs into SDK types. A background pump polls native events every 25 ms, dispatches them to
 * typed listeners and installs queued state-listener registrations between batches. Local media
 * changes (camera and external source) are serialized by localMediaGate and coordinated with close
 * and dispose through externalStartupGate, a close counter and a cancellable startup token. The
 * current local and remote streams are kept per native revision under trackGate, so a repeated
 * call for the current revision returns the same object. Native callbacks reach managed objects
 * through GCHandles whose lifetime is tied either to the native registration or to a single call.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using Alnovia.SDK.Interop;
using Alnovia.SDK.Runtime;

namespace Alnovia.SDK;

internal sealed partial class AlnoviaRealtime : IAlnoviaRealtimeManaging, IAsyncDisposable
{
    /// <summary>
    /// Wraps a beauty-error callback. Each native error is delivered on a captured
    /// SynchronizationContext or on the thread pool, and is dropped if the listener was released or
    /// the beauty configuration changed in between.
    /// </summary>
    private sealed class BeautyListener
    {
        private Action<AlnoviaException> callback;
        private SynchronizationContext context;
        private Action<Exception> failure;
        private Func<long> revision;
        /// <summary>
        /// Holds 1 while native code holds the registration; ReleaseBeautyListener sets it to 0 so
        /// deliveries already queued are skipped. It is read and written with Volatile because the
        /// release may run on another thread.
        /// </summary>
        internal int Active;

        public BeautyListener(Action<AlnoviaException> callback, SynchronizationContext context,
            Action<Exception> failure, Func<long> revision)
        {
            this.callback = callback;
            this.context = context;
            this.failure = failure;
            this.revision = revision;
            Active = 1;
        }

        internal void Notify(AlnoviaException error)
        {
            // The revision is captured when the native error arrives, and Deliver compares it
            // again later. Example: an error captured at revision 3 is posted, new options make
            // the revision 4, and the delivery sees 4 and returns without calling back.
            long current = revision();
            if (context != null)
                context.Post(_ => Deliver(error, current), null);
            else
                ThreadPool.QueueUserWorkItem(_ => Deliver(error, current));
        }

        private void Deliver(AlnoviaException error, long current)
        {
            if (Volatile.Read(in Active) == 0 || current != revision()) return;
            // A throwing callback is handed to the failure delegate instead of escaping onto the
            // context or thread-pool thread.
            try { callback(error); } catch (Exception error1) { failure(error1); }
        }
    }

    private readonly NativeHandle handle;
    /// <summary>
    /// Runs the delegates that need the native handle; DisposeAsync hands it the final close and
    /// the cleanup sequence.
    /// </summary>
    private readonly OperationTracker operations;
    /// <summary>
    /// The event pump started by the constructor; DisposeAsync cancels eventsStop and awaits this
    /// task before closing listeners.
    /// </summary>
    private readonly Task eventsWorker;
    private readonly SynchronizationContext? callbackContext;
    private readonly CancellationTokenSource eventsStop = new();
    /// <summary>
    /// Admits one local-media change at a time. CloseAsync treats a CurrentCount of 0 as a change
    /// already in progress.
    /// </summary>
    private readonly SemaphoreSlim localMediaGate = new(1);
    /// <summary>
    /// Guards externalStartup, externalStartupCancellation, externalCloseCount and
    /// disposingLocalMedia.
    /// </summary>
    private readonly object externalStartupGate = new();
    /// <summary>
    /// Incremented by each SetRemoteVideoBeautyAsync; BeautyListener compares it at delivery to
    /// drop errors from an older configuration.
    /// </summary>
    private long beautyConfigurationRevision;
    /// <summary>
    /// Linked token source of the external startup in progress, or null. It is set and cleared
    /// under externalStartupGate so close and stop can cancel it.
    /// </summary>
    private CancellationTokenSource externalStartup;
    /// <summary>
    /// The CancelAsync task for the current startup. It is created at most once per startup and is
    /// awaited by that startup's own cleanup.
    /// </summary>
    private Task externalStartupCancellation;
    /// <summary>
    /// Number of CloseAsync and DisposeAsync calls in progress. While it is nonzero, new
    /// local-media changes are rejected with OperationCanceledException.
    /// </summary>
    private int externalCloseCount;
    /// <summary>
    /// Set by DisposeAsync and never cleared; from then on, local-media changes throw
    /// ObjectDisposedException.
    /// </summary>
    private bool disposingLocalMedia;
    /// <summary>
    /// The external source currently bound to a native sink. It is written with Volatile because
    /// the event pump reads it.
    /// </summary>
    private ExternalAttachment? externalAttachment;
    private readonly RealtimeListener<RealtimeState> stateListener = new();
    private readonly RealtimeListener<RealtimeLaunchTiming> timingListener = new();
    private readonly RealtimeListener<UplinkVideoStatistics?> uplinkStatisticsListener = new(true);
    private readonly RealtimeListener<DownlinkVideoStatistics?> downlinkStatisticsListener = new(true);
    private readonly RealtimeListener<RealtimeNetworkQuality> networkListener = new(true);
    private readonly RealtimeListener<RealtimePerformanceAlarm> performanceListener = new();
    private readonly RealtimeListener<float?> microphoneListener = new(true, level => level is null);
    /// <summary>
    /// Guards stateRegistrations and stateRegistrationsClosed; the queued registrations are applied
    /// by the pump thread.
    /// </summary>
    private readonly object stateRegistrationGate = new();
    private readonly Queue<StateRegistration> stateRegistrations = new();
    private bool stateRegistrationsClosed;
    /// <summary>
    /// Guards replacement of currentLocalStream and currentRemoteStream, and the interaction submit
    /// that depends on the current remote track.
    /// </summary>
    private readonly object trackGate = new();
    private RealtimeMediaStream currentLocalStream;
    private RealtimeMediaStream currentRemoteStream;

    /// <summary>
    /// Options are validated on the caller's thread before anything is queued. The revision is
    /// bumped inside the operation, just before the native call, so errors captured under the
    /// previous configuration are dropped at delivery.
    /// </summary>
    public Task SetRemoteVideoBeautyAsync(
        RealtimeVideoBeautyOptions? options)
    {
        options?.Validate();
        return operations.Run(value =>
        {
            Interlocked.Increment(ref beautyConfigurationRevision);
            return SetBeauty(value, options);
        });
    }

    private static unsafe int SetBeauty(nint realtime,
        RealtimeVideoBeautyOptions? options)
    {
        // A null options value passes a null pointer; native is filled from the options only when
        // it is not null.
        alnovia_realtime_video_beauty_options native = options?.Native ?? default;
        NativeError.Check(NativeMethods.alnovia_realtime_set_remote_video_beauty(realtime,
            options is null ? null : &native));
        // The 0 only satisfies the result type that operations.Run expects.
        return 0;
    }

    public Task SetRemoteVideoBeautyErrorListenerAsync(
        Action<AlnoviaException>? listener)
    {
        // The listener is built on the calling thread, so CallbackContext captures that caller's
        // SynchronizationContext when none was configured. A null listener clears the
        // registration.
        BeautyListener? context = listener is null ? null : new(listener, CallbackContext,
            NotifyCallbackFault,
            () => Volatile.Read(in beautyConfigurationRevision));
        return operations.Run(value => RegisterBeautyListener(value, context));
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static unsafe void ReleaseBeautyListener(void* data)
    {
        GCHandle handle = GCHandle.FromIntPtr((nint)data);
        if (handle.Target is BeautyListener listener)
            Volatile.Write(ref listener.Active, 0);
        handle.Free();
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static unsafe void NotifyBeautyError(void* data, alnovia_error_info* error)
    {
        // Every exception is swallowed, because one escaping an UnmanagedCallersOnly method cannot
        // be passed back to the native caller. The message text is copied into the
        // AlnoviaException before the callback returns.
        try
        {
            if (GCHandle.FromIntPtr((nint)data).Target is BeautyListener listener)
                listener.Notify(new AlnoviaException(error->code, NativeError.Text(error->message),
                    error->api_code, error->http_status));
        }
        catch { }
    }

    private static unsafe int RegisterBeautyListener(nint realtime, BeautyListener? listener)
    {
        // A null listener passes a null pointer, which clears the registration. Native code owns
        // the GCHandle once the call succeeds and frees it through ReleaseBeautyListener.
        GCHandle data = listener is null ? default : GCHandle.Alloc(listener);
        // user_data is the GCHandle as an integer; when the listener is null no struct is passed
        // at all. on_error and release point at the two UnmanagedCallersOnly methods above.
        var native = new alnovia_video_beauty_error_listener
        {
            struct_size = (uint)sizeof(alnovia_video_beauty_error_listener),
            user_data = (void*)GCHandle.ToIntPtr(data),
            on_error = &NotifyBeautyError,
            release = &ReleaseBeautyListener,
        };
        try
        {
            NativeError.Check(NativeMethods.alnovia_realtime_set_remote_video_beauty_error_listener(
                realtime, listener is null ? null : &native));
        }
        catch
        {
            // If the native call fails, ownership never passed to native code, so the handle is
            // freed here before rethrowing. A null listener allocated nothing.
            if (data.IsAllocated) data.Free();
            throw;
        }
        return 0;
    }

    /// <summary>
    /// Creates camera capture, and optionally microphone capture, under localMediaGate. A null
    /// microphone becomes Disabled, so omitting it means no audio.
    /// </summary>
    public Task<RealtimeMediaStream> CreateLocalCameraStreamAsync(
        VideoFormat videoFormat = default, RealtimeCamera? camera = null,
        RealtimeMicrophone? microphone = null, bool mirror = false,
        CancellationToken cancellationToken = default)
    {
        string? deviceId = camera?.DeviceId;
        microphone ??= RealtimeMicrophone.Disabled;
        return ChangeLocalMediaAsync(
            () =>
            {
                return operations.Run(value =>
                {
                    // NativeCancellation.Run receives the token and a second delegate that calls
                    // alnovia_realtime_close on the same handle, discarding its result. After
                    // creation, CreateLocalStream marks a new stream as a camera preview and
                    // resolves the device.
                    return NativeCancellation.Run(cancellationToken, () =>
                    {
                        CreateCamera(value, videoFormat, deviceId, mirror, microphone);
                        return CreateLocalStream(value, true, deviceId);
                    }, () => { _ = NativeMethods.alnovia_realtime_close(value); });
                }, cancellationToken);
            }, cancellationToken);
    }

    public Task<RealtimeMediaStream> CreateLocalCameraStreamAsync(
        RealtimeCameraPreset preset,
        RealtimeCamera? camera = null, RealtimeMicrophone? microphone = null,
        bool mirror = false, CancellationToken cancellationToken = default) =>
        CreateLocalCameraStreamAsync(CameraPresetFormat(preset), camera, microphone,
            mirror, cancellationToken);

    /// <summary>
    /// Maps the preset to a width and height, then returns the first format in the configured
    /// model's SupportedFormats with exactly those dimensions, so frame rate and encoding come from
    /// the model's entry. Example: Resolution1280x704 gives (1280, 704); if no supported format is
    /// 1280 by 704, an ArgumentException follows. An undefined preset throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private VideoFormat CameraPresetFormat(RealtimeCameraPreset preset)
    {
        (uint width, uint height) = preset switch
        {
            RealtimeCameraPreset.Resolution1920x1080 => (1920u, 1080u),
            RealtimeCameraPreset.Resolution1080x1920 => (1080u, 1920u),
            RealtimeCameraPreset.Resolution1408x1408 => (1408u, 1408u),
            RealtimeCameraPreset.Resolution1152x1536 => (1152u, 1536u),
            RealtimeCameraPreset.Resolution1536x1152 => (1536u, 1152u),
            RealtimeCameraPreset.Resolution704x1280 => (704u, 1280u),
            RealtimeCameraPreset.Resolution1280x704 => (1280u, 704u),
            RealtimeCameraPreset.Resolution960x960 => (960u, 960u),
            RealtimeCameraPreset.Resolution1024x768 => (1024u, 768u),
            RealtimeCameraPreset.Resolution768x1024 => (768u, 1024u),
            _ => throw new ArgumentOutOfRangeException(nameof(preset)),
        };
        foreach (VideoFormat format in AlnoviaClient.GetModelInfo(Configuration.Model)
            .SupportedFormats)
        {
            if (format.Width == width && format.Height == height) return format;
        }
        throw new ArgumentException(
            "The model does not support the camera preset.",
            nameof(preset));
    }

    internal Task CompleteLocalCameraPreviewAsync(ulong revision) =>
        Run(value => NativeError.Check(
            NativeMethods.alnovia_realtime_complete_camera_preview(value, revision)));

    /// <summary>
    /// The native handle value is unused. Routing the call through operations.Run ties the device
    /// snapshot to the controller's operation tracking and the token.
    /// </summary>
    public Task<IReadOnlyList<CameraDevice>> ListCameraDevicesAsync(
        CancellationToken cancellationToken = default) =>
        operations.Run(_ => MediaDevices.ReadCameraSnapshot(), cancellationToken);

    /// <summary>
    /// The native switch runs first, then the local stream is re-read. isCamera makes
    /// CreateLocalStream resolve the device for deviceId, and cameraPreview false keeps a newly
    /// created stream from being flagged as a preview.
    /// </summary>
    public Task<RealtimeMediaStream> SwitchCameraAsync(string deviceId) =>
        ChangeLocalMediaAsync(
            () => operations.Run(value =>
            {
                SwitchCamera(value, deviceId);
                return CreateLocalStream(value, false, deviceId, true);
            }));

    private static unsafe void SwitchCamera(nint value, string deviceId)
    {
        using var nativeDevice = new Utf8(deviceId);
        NativeError.Check(NativeMethods.alnovia_realtime_switch_camera(value,
            nativeDevice.Pointer));
    }

    public Task UpdateCameraFormatAsync(VideoFormat format) =>
        ChangeLocalMediaAsync(() => Run(value =>
        {
            UpdateCameraFormat(value, format);
        }));

    /// <summary>
    /// Both the format and its encoding are sent. The track's format is then re-read from native
    /// code rather than copied from the argument, so it shows what native code reports.
    /// </summary>
    private unsafe void UpdateCameraFormat(nint value, VideoFormat format)
    {
        alnovia_video_format native = format.Native;
        alnovia_encoding_config encoding = format.NativeEncoding;
        NativeError.Check(NativeMethods.alnovia_realtime_update_camera_format_with_encoding(
            value, &native, &encoding));
        RefreshLocalTrackFormat(value);
    }

    public Task UpdateCameraFormatAsync(RealtimeCameraPreset preset) =>
        ChangeLocalMediaAsync(() => Run(value =>
        {
            // The check runs inside the operation, so an undefined preset surfaces as a faulted
            // task. Native preset numbers are the enum value plus one, and ReadCameraPreset
            // subtracts one; for example, enum value 0 is sent as 1.
            if (!Enum.IsDefined(preset)) throw new ArgumentOutOfRangeException(nameof(preset));
            NativeError.Check(NativeMethods.alnovia_realtime_update_camera_preset(value,
                (int)preset + 1));
            RefreshLocalTrackFormat(value);
        }));

    public Task StopLocalCameraStreamAsync() =>
        ChangeLocalMediaAsync(() => Run(value => NativeError.Check(
            NativeMethods.alnovia_realtime_stop_local_camera_stream(value))));

    public Task<VideoFormat?> GetCurrentCameraVideoFormatAsync() =>
        operations.Run(ReadCameraFormat);

    public Task<RealtimeCameraPreset?> GetCurrentCameraPresetAsync() =>
        operations.Run(ReadCameraPreset);

    private static unsafe RealtimeCameraPreset? ReadCameraPreset(nint value)
    {
        alnovia_video_format format;
        int preset;
        NativeError.Check(NativeMethods.alnovia_realtime_get_camera_format(value,
            &format, &preset));
        // A native 0 becomes -1, which is no defined preset, so the result is null; any other
        // undefined number is also null.
        var result = (RealtimeCameraPreset)(preset - 1);
        return Enum.IsDefined(result) ? result : null;
    }

    private static unsafe VideoFormat? ReadCameraFormat(nint value)
    {
        alnovia_video_format native;
        int preset;
        int result = NativeMethods.alnovia_realtime_get_camera_format(value, &native,
            &preset);
        NativeError.Check(result);
        // A status of 1 passes NativeError.Check but yields null, as does a zero width. Otherwise
        // the encoding is read in a second native call and attached.
        return result != 1 && native.width > 0
            ? VideoFormat.From(native).WithEncoding(ReadEncoding(value)) : null;
    }

    private static unsafe void CreateCamera(nint realtime, VideoFormat format,
        string? deviceId, bool mirror,
        RealtimeMicrophone microphone)
    {
        using var nativeDevice = new Utf8(deviceId);
        // Both UTF-8 copies are released when the method returns, after the native call has used
        // them.
        using var microphoneDevice = new Utf8(microphone.DeviceId);
        var options = new alnovia_local_camera_options
        {
            struct_size = (uint)sizeof(alnovia_local_camera_options),
            device_id = nativeDevice.Pointer,
            video_format = format.Native,
            mirror = mirror ? 1 : 0,
            microphone = !microphone.IsEnabled ? 0 : microphone.DeviceId is null ? 1 : 2,
            microphone_device_id = microphoneDevice.Pointer,
        };
        alnovia_encoding_config encoding = format.NativeEncoding;
        NativeError.Check(NativeMethods.alnovia_realtime_create_local_camera_stream_with_encoding(
            realtime, &options, &encoding));
    }

    public Task DisconnectAsync() => Run(value => NativeError.Check(
        NativeMethods.alnovia_realtime_disconnect(value)));

    /// <summary>
    /// A null reason throws before anything is queued. A Failure reason forwards the exception's
    /// result, message, API code and HTTP status; any other reason is reduced to its
    /// DisconnectCode.
    /// </summary>
    public Task DisconnectAsync(RealtimeReason reason)
    {
        ArgumentNullException.ThrowIfNull(reason);
        if (reason is RealtimeReason.Failure failure)
            return Run(value => DisconnectWithFailure(value, failure.Error));
        int code = reason.DisconnectCode;
        return Run(value => NativeError.Check(
            NativeMethods.alnovia_realtime_disconnect_with_reason(value, code)));
    }

    private static unsafe void DisconnectWithFailure(nint value,
        AlnoviaException failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        using var message = new Utf8(failure.Message);
        NativeError.Check(NativeMethods.alnovia_realtime_disconnect_with_error(value,
            failure.Result, message.Pointer, failure.ApiCode, failure.HttpStatus));
    }

    /// <summary>
    /// BeginExternalClose first cancels any external startup and blocks new local-media changes. A
    /// CurrentCount of 0 means a change already held localMediaGate when close began; that change
    /// may reopen media after the native close, so it is checked again afterwards.
    /// </summary>
    public async Task CloseAsync()
    {
        BeginExternalClose();
        var shouldDrainLocalMedia =
            localMediaGate.CurrentCount == 0;
        try
        {
            // Even if the native close throws, FinishExternalCloseAsync waits for the gate, closes
            // again if a late change left the session non-Idle, and detaches the external source.
            try { await Run(CloseNative).ConfigureAwait(false); }
            finally { await FinishExternalCloseAsync(shouldDrainLocalMedia).ConfigureAwait(false); }
        }
        finally
        {
            // The counter is decremented last, so changes stay rejected until the drain has
            // finished.
            lock (externalStartupGate) externalCloseCount--;
        }
    }

    private static void CloseNative(nint value)
    {
        NativeError.Check(NativeMethods.alnovia_realtime_close(value));
    }

    /// <summary>
    /// Prefers the context given at construction; otherwise it reads the current context of
    /// whichever thread evaluates it, so the setters read it on the caller's thread.
    /// </summary>
    private SynchronizationContext? CallbackContext =>
        callbackContext ?? SynchronizationContext.Current;

    internal AlnoviaRealtime(NativeHandle handle, RealtimeConfiguration options,
        SynchronizationContext? callbackContext)
    {
        this.handle = handle;
        Configuration = options;
        this.callbackContext = callbackContext;
        operations = new OperationTracker(handle);
        // Idle is published before the pump starts, so stateListener holds an initial state from
        // the start.
        stateListener.Publish(new RealtimeState(RealtimeConnectionState.Idle));
        eventsWorker = Task.Run(PumpEventsAsync);
    }

    public RealtimeConfiguration Configuration { get; }

    /// <summary>
    /// Adapts an Action to operations.Run, which takes a function with a result; the 0 is
    /// discarded.
    /// </summary>
    private Task Run(Action<nint> action) => operations.Run(value =>
    {
        action(value);
        return 0;
    });

    public Task<RealtimeState> GetStateAsync() => operations.Run(GetState);

    private static unsafe RealtimeState GetState(nint value)
    {
        alnovia_event_info info = new() { struct_size = (uint)sizeof(alnovia_event_info) };
        NativeError.Check(NativeMethods.alnovia_realtime_get_state_info(value, &info));
        return RealtimeState.From(RealtimeEvent.From(info));
    }

    /// <summary>
    /// Each pass drains up to 256 events, dispatches them and then installs queued state
    /// registrations, with a 25 ms delay between passes. Cancelling eventsStop ends the loop
    /// quietly, and any other exception is traced and also ends it. In either case, registrations
    /// still pending are failed.
    /// </summary>
    private async Task PumpEventsAsync()
    {
        try
        {
            while (!eventsStop.IsCancellationRequested)
            {
                foreach (RealtimeEvent event1 in PollEvents())
                {
                    // An Idle state while an external source is attached starts a reconcile
                    // without awaiting it. The reconcile takes localMediaGate and detaches the
                    // source only if its sink stopped requesting frames.
                    if (event1.State == RealtimeConnectionState.Idle &&
                        Volatile.Read(in externalAttachment) is { } attachment)
                    {
                        _ = ReconcileExternalSourceAsync();
                    }
                    try
                    {
                        // A throwing listener is traced, and the rest of the batch is still
                        // dispatched.
                        DispatchTypedEvent(event1);
                    }
                    catch (Exception callbackError) { NotifyCallbackFault(callbackError); }
                }
                ApplyStateRegistrations();
                await Task.Delay(25, eventsStop.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (eventsStop.IsCancellationRequested) { }
        catch (Exception error) { NotifyCallbackFault(error); }
        finally { CloseStateRegistrations(); }
    }

    /// <summary>
    /// One lease of the handle covers the whole batch. Status 1 means the queue is empty, and the
    /// 256 cap bounds how long one pass runs before registrations are applied.
    /// </summary>
    private unsafe List<RealtimeEvent> PollEvents()
    {
        using NativeHandle.Lease lease = handle.Borrow();
        var events = new List<RealtimeEvent>();
        for (int index = 0; index < 256; index++)
        {
            var info = new alnovia_event_info
            {
                struct_size = (uint)sizeof(alnovia_event_info)
            };
            int status = NativeMethods.alnovia_realtime_poll_event_info(lease.Value, &info);
            NativeError.Check(status);
            if (status == 1) break;
            events.Add(RealtimeEvent.From(info));
        }
        return events;
    }

    private static void NotifyCallbackFault(Exception error)
    {
        // Only the exception's type name is traced. A failure in tracing itself is swallowed,
        // because this runs from catch blocks and callbacks.
        try { Trace.TraceError("AlnoviaSDK realtime callback failed: {0}", error.GetType().Name); }
        catch { }
    }

    /// <summary>
    /// The dispose flag is set first, so local-media calls fail from here on. The cleanup passed to
    /// operations.DisposeAsync finishes the external close, then stops and awaits the pump before
    /// listeners are closed and eventsStop is disposed, since the pump reads that token on every
    /// pass.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        BeginExternalClose(true);
        return new ValueTask(operations.DisposeAsync(CloseNative, async () =>
        {
            await FinishExternalCloseAsync().ConfigureAwait(false);
            eventsStop.Cancel();
            await eventsWorker.ConfigureAwait(false);
            ClearTypedListeners();
            eventsStop.Dispose();
        }));
    }

    /// <summary>
    /// The whole startup runs under localMediaGate. It rejects disposing or closing, publishes a
    /// linked token so close or stop can cancel it, binds a native sink, records the attachment,
    /// calls source.StartAsync, then completes sink startup and builds the local stream.
    /// </summary>
    public async Task<RealtimeMediaStream> CreateExternalVideoStreamAsync(
        IRealtimeExternalVideoSource source, VideoFormat? videoFormat = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Captured before the first await, so calls into the source run on the caller's context.
        SynchronizationContext? callbackContext = CallbackContext;
        await localMediaGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var startup = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken);
            lock (externalStartupGate)
            {
                ObjectDisposedException.ThrowIf(disposingLocalMedia, this);
                if (externalCloseCount != 0)
                    throw new OperationCanceledException(
                        "The controller is closing local media.");
                // Published under the same lock that BeginExternalClose and
                // StopExternalVideoStreamAsync use, so a close arriving after this point cancels
                // this startup.
                externalStartup = startup;
            }
            try
            {
                // A previous source whose sink no longer requests frames is released before
                // binding a new one. The new source's VideoFormat and HasAudio are then read on
                // its callback context.
                await DetachInactiveExternalSourceAsync().ConfigureAwait(false);
                (VideoFormat format, bool hasExternalAudio) =
                    await ExternalSourceDispatch.InvokeAsync(callbackContext,
                        () => Task.FromResult((source.VideoFormat,
                            source.HasAudio))).ConfigureAwait(false);
                // Native code returns a sink bound to the source format and to the optional
                // processing format.
                ExternalFrameSink sink = await operations.Run(value =>
                        BindExternalStream(value, format, videoFormat,
                            hasExternalAudio), startup.Token)
                    .ConfigureAwait(false);
                var attachment = new ExternalAttachment(source, sink,
                    callbackContext);
                // Recorded before StartAsync, so DetachExternalSourceAsync can stop the source and
                // dispose the sink, whether from the failure path below or from a later close or
                // reconcile.
                Volatile.Write(ref externalAttachment, attachment);
                try
                {
                    // Cancellation is rechecked around each awaited step, so a cancelled startup
                    // returns no stream even when the last step completed.
                    startup.Token.ThrowIfCancellationRequested();
                    await ExternalSourceDispatch.InvokeAsync(callbackContext,
                        () => source.StartAsync(sink, startup.Token)).ConfigureAwait(false);
                    startup.Token.ThrowIfCancellationRequested();
                    RealtimeMediaStream result = await operations.Run(value =>
                    {
                        // CompleteStartup runs inside the operation, right before the local stream
                        // revision is read.
                        sink.CompleteStartup();
                        return CreateLocalStream(value, false);
                    }, startup.Token).ConfigureAwait(false);
                    startup.Token.ThrowIfCancellationRequested();
                    return result;
                }
                catch
                {
                    // The native external stream is stopped, with ObjectDisposedException ignored
                    // once the controller is being disposed. The source is then detached and the
                    // original exception is rethrown.
                    try { await Run(StopExternalNative).ConfigureAwait(false); }
                    catch (ObjectDisposedException) { }
                    catch (Exception stopError) { NotifyCallbackFault(stopError); }
                    await DetachExternalSourceAsync().ConfigureAwait(false);
                    throw;
                }
            }
            finally
            {
                // externalStartup is cleared under the lock before the linked source is disposed
                // at the end of its using scope, so no later close cancels a disposed source. A
                // cancellation already started is awaited here, so exceptions from its callbacks
                // are traced.
                Task? pendingCancellation;
                lock (externalStartupGate)
                {
                    externalStartup = null;
                    pendingCancellation = externalStartupCancellation;
                    externalStartupCancellation = null;
                }
                if (pendingCancellation != null)
                    await ObserveExternalCancellationAsync(pendingCancellation)
                        .ConfigureAwait(false);
            }
        }
        finally { localMediaGate.Release(); }
    }

    /// <summary>
    /// An in-progress startup is cancelled before waiting for localMediaGate, since that startup
    /// holds the gate and would otherwise run to its end first. The cancel task is stored and
    /// awaited by the startup's cleanup. After the native stop, ChangeLocalMediaAsync detaches the
    /// source once its sink stops requesting frames.
    /// </summary>
    public Task StopExternalVideoStreamAsync()
    {
        lock (externalStartupGate) CancelExternalStartup();
        return ChangeLocalMediaAsync(() => Run(StopExternalNative));
    }

    private static unsafe ExternalFrameSink BindExternalStream(nint realtime,
        VideoFormat format, VideoFormat? videoFormat, bool hasExternalAudio)
    {
        var config = new alnovia_external_media_config
        {
            struct_size = (uint)sizeof(alnovia_external_media_config),
            video_format = format.Native,
            has_audio = hasExternalAudio ? 1 : 0,
        };
        // The processing format is optional (a null pointer when absent); native code writes the
        // format it settled on into resolved.
        alnovia_video_format processing = videoFormat?.Native ?? default;
        alnovia_video_format resolved = default;
        // The encoding comes from the processing format when one is given, else from the source
        // format. Example: with videoFormat null, a null processing pointer and the source's
        // encoding are sent.
        alnovia_encoding_config encoding = (videoFormat ?? format).NativeEncoding;
        nint sink = 0;
        NativeError.Check(NativeMethods.alnovia_realtime_create_external_video_stream_with_encoding(
            realtime, &config, videoFormat is null ? null : &processing, &resolved, &sink,
            &encoding));
        // The sink pointer is wrapped as an ExternalSink handle. The frame sink keeps both the
        // source format and the resolved format carrying the chosen encoding.
        return new ExternalFrameSink(new NativeHandle(sink, HandleKind.ExternalSink), format,
            VideoFormat.From(resolved).WithEncoding(encoding));
    }

    private static void StopExternalNative(nint value)
    {
        NativeError.Check(NativeMethods.alnovia_realtime_stop_external_video_stream(value));
    }

    /// <summary>
    /// Local-media changes run one at a time, are rejected while disposing or closing, and are
    /// always followed by a detach of an external source whose sink stopped requesting frames,
    /// whether the change succeeded or threw. The token given here only cancels the wait for the
    /// gate.
    /// </summary>
    private async Task<T> ChangeLocalMediaAsync<T>(
        Func<Task<T>> change,
        CancellationToken cancellationToken = default)
    {
        await localMediaGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (externalStartupGate)
            {
                ObjectDisposedException.ThrowIf(disposingLocalMedia, this);
                // Reject late admission, but do not revoke existing local
                // media when Dispose merely waits for an older close.
                if (externalCloseCount != 0)
                    throw new OperationCanceledException(
                        "The controller is closing local media.");
            }
            try { return await change().ConfigureAwait(false); }
            finally { await DetachInactiveExternalSourceAsync().ConfigureAwait(false); }
        }
        finally { localMediaGate.Release(); }
    }

    /// <summary>
    /// Adapts a change without a result; the bool is discarded.
    /// </summary>
    private Task ChangeLocalMediaAsync(Func<Task> change) =>
        ChangeLocalMediaAsync(async () =>
        {
            await change().ConfigureAwait(false);
            return true;
        });

    /// <summary>
    /// disposing is or-ed in, so a later CloseAsync cannot clear a dispose. Each call increments
    /// the counter; CloseAsync decrements its own increment, while the one from DisposeAsync stays.
    /// </summary>
    private void BeginExternalClose(bool disposing = false)
    {
        lock (externalStartupGate)
        {
            disposingLocalMedia |= disposing;
            externalCloseCount++;
            _ = CancelExternalStartup();
        }
    }

    /// <summary>
    /// The caller must hold externalStartupGate. With no startup this returns a completed task;
    /// otherwise ??= makes CancelAsync run once per startup, and later callers get the same task.
    /// </summary>
    private Task CancelExternalStartup() =>
        externalStartup is null ? Task.CompletedTask
        : externalStartupCancellation ??= externalStartup.CancelAsync();

    private async Task ObserveExternalCancellationAsync(Task cancellation)
    {
        // Exceptions from cancellation callbacks are traced instead of failing the startup's
        // cleanup.
        try { await cancellation.ConfigureAwait(false); }
        catch (Exception error) { NotifyCallbackFault(error); }
    }

    /// <summary>
    /// Waits for localMediaGate without a token, so it runs after any change already admitted. With
    /// checkLateAdmission it reads the state and closes again unless Idle, ignoring
    /// ObjectDisposedException from a disposed controller. The external source is detached in every
    /// case before the gate is released.
    /// </summary>
    private async Task FinishExternalCloseAsync(
        bool checkLateAdmission = false)
    {
        await localMediaGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (checkLateAdmission)
            {
                await Run(value =>
                {
                    if (GetState(value).ConnectionState != RealtimeConnectionState.Idle)
                        CloseNative(value);
                }).ConfigureAwait(false);
            }
        }
        catch (ObjectDisposedException) { }
        finally
        {
            try { await DetachExternalSourceAsync().ConfigureAwait(false); }
            finally { localMediaGate.Release(); }
        }
    }

    /// <summary>
    /// The pump calls this without awaiting, so every exception is traced here. Taking the gate
    /// keeps it from running alongside a startup or change.
    /// </summary>
    private async Task ReconcileExternalSourceAsync()
    {
        await localMediaGate.WaitAsync().ConfigureAwait(false);
        try { await DetachInactiveExternalSourceAsync().ConfigureAwait(false); }
        catch (Exception error) { NotifyCallbackFault(error); }
        finally { localMediaGate.Release(); }
    }

    private async Task DetachInactiveExternalSourceAsync()
    {
        // Only a sink reporting that it no longer requests frames causes a detach; an active
        // source stays attached.
        if (externalAttachment is { Sink.IsRequestingFrames: false })
        {
            await DetachExternalSourceAsync().ConfigureAwait(false);
        }
    }

    private async Task DetachExternalSourceAsync()
    {
        // The field is cleared before any await, so a second detach finds null and returns. The
        // source's StopAsync runs on its captured context, its exceptions are traced, and the sink
        // is disposed even if StopAsync throws.
        ExternalAttachment? attachment = externalAttachment;
        Volatile.Write(ref externalAttachment, null);
        if (attachment is null) return;
        try
        {
            await ExternalSourceDispatch.InvokeAsync(attachment.Context,
                attachment.Source.StopAsync)
                .ConfigureAwait(false);
        }
        catch (Exception error) { NotifyCallbackFault(error); }
        finally { attachment.Sink.Dispose(); }
    }

    /// <summary>
    /// Accepts an interaction only for the track of the current remote stream. trackGate is held
    /// while submitting, so the stream cannot be replaced between the check and the native call.
    /// InvalidState or a disposed handle yields false instead of an exception.
    /// </summary>
    internal bool TrySubmitInteraction(RealtimeVideoTrack track,
        ReadOnlySpan<TrajectoryPoint> points,
        double width, double height, uint videoWidth, uint videoHeight,
        bool mirrored, VideoContentMode mode)
    {
        lock (trackGate)
        {
            if (!ReferenceEquals(currentRemoteStream?.VideoTrack, track))
                return false;
            try
            {
                SubmitInteractionCore(points, width, height, videoWidth, videoHeight,
                    mirrored, mode, currentRemoteStream.Revision);
                return true;
            }
            catch (AlnoviaException error) when (error.Code == AlnoviaErrorCode.InvalidState)
            {
                return false;
            }
            catch (ObjectDisposedException) { return false; }
        }
    }

    /// <summary>
    /// The remote stream revision is sent with the frame. An empty span pins to a null pointer with
    /// a point count of 0.
    /// </summary>
    private unsafe void SubmitInteractionCore(ReadOnlySpan<TrajectoryPoint> points,
        double width, double height, uint videoWidth, uint videoHeight,
        bool mirrored, VideoContentMode mode, ulong remoteRevision)
    {
        using NativeHandle.Lease lease = handle.Borrow();
        // TrajectoryPoint has the same two-double layout as alnovia_point, so the span is passed
        // in place.
        fixed (TrajectoryPoint* first = points)
        {
            var frame = new alnovia_interaction_frame
            {
                struct_size = (uint)sizeof(alnovia_interaction_frame),
                points = (alnovia_point*)first,
                point_count = (nuint)points.Length,
                view_width = width,
                view_height = height,
                video_width = videoWidth,
                video_height = videoHeight,
                content_mode = (int)mode,
            };
            NativeError.Check(NativeMethods.alnovia_realtime_submit_stream_interaction(
                lease.Value, remoteRevision, &frame, mirrored ? 1 : 0));
        }
    }

    /// <summary>
    /// Keeps the context captured at startup, so StopAsync later runs on the context the source was
    /// started from.
    /// </summary>
    private sealed record ExternalAttachment(
        IRealtimeExternalVideoSource Source,
        ExternalFrameSink Sink, SynchronizationContext? Context);

    /// <summary>
    /// The registration is only queued here: the pump hands it to stateListener.Set on its next
    /// pass, together with the task source whose task is returned. After the pump has stopped, this
    /// throws ObjectDisposedException. An explicit context takes precedence over CallbackContext.
    /// </summary>
    public Task SetStateListenerAsync(Action<RealtimeState>? listener,
        SynchronizationContext? callbackContext = null)
    {
        var ready = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        lock (stateRegistrationGate)
        {
            ObjectDisposedException.ThrowIf(stateRegistrationsClosed, this);
            stateRegistrations.Enqueue(new StateRegistration(listener,
                callbackContext ?? CallbackContext, ready));
        }
        return ready.Task;
    }

    private sealed record StateRegistration(
        Action<RealtimeState>? Listener,
        SynchronizationContext? Context,
        TaskCompletionSource Ready);

    private void ApplyStateRegistrations()
    {
        StateRegistration[] registrations;
        lock (stateRegistrationGate)
        {
            // The queue is copied and cleared under the lock, and each registration is applied
            // outside it. A failing Set faults only that registration's task.
            registrations = [.. stateRegistrations];
            stateRegistrations.Clear();
        }
        foreach (StateRegistration registration in registrations)
        {
            try
            {
                stateListener.Set(registration.Listener,
                    NotifyCallbackFault,
                    true, registration.Context, registration.Ready);
            }
            catch (Exception error) { registration.Ready.TrySetException(error); }
        }
    }

    private void CloseStateRegistrations()
    {
        lock (stateRegistrationGate)
        {
            // Marks the queue closed so later SetStateListenerAsync calls throw, and faults every
            // pending registration with ObjectDisposedException.
            stateRegistrationsClosed = true;
            while (stateRegistrations.TryDequeue(out StateRegistration? registration))
            {
                registration.Ready.TrySetException(
                    new ObjectDisposedException(nameof(AlnoviaRealtime)));
            }
        }
    }

    public Task SetLaunchTimingListenerAsync(
        Action<RealtimeLaunchTiming>? listener)
    {
        // Set directly on the caller's thread, with an already completed task returned.
        // CallbackContext is read here, so the caller's context applies when none was configured;
        // the same holds for the statistics, network and performance setters below.
        timingListener.Set(listener, NotifyCallbackFault, false, CallbackContext);
        return Task.CompletedTask;
    }

    public Task SetUplinkVideoStatisticsListenerAsync(
        Action<UplinkVideoStatistics?>? listener)
    {
        uplinkStatisticsListener.Set(listener, NotifyCallbackFault, false, CallbackContext);
        return Task.CompletedTask;
    }

    public Task SetDownlinkVideoStatisticsListenerAsync(
        Action<DownlinkVideoStatistics?>? listener)
    {
        downlinkStatisticsListener.Set(listener, NotifyCallbackFault, false, CallbackContext);
        return Task.CompletedTask;
    }

    public Task SetNetworkQualityListenerAsync(
        Action<RealtimeNetworkQuality>? listener)
    {
        networkListener.Set(listener, NotifyCallbackFault, false, CallbackContext);
        return Task.CompletedTask;
    }

    public Task SetPerformanceAlarmListenerAsync(
        Action<RealtimePerformanceAlarm>? listener)
    {
        performanceListener.Set(listener, NotifyCallbackFault, false, CallbackContext);
        return Task.CompletedTask;
    }

    public Task SetMicrophoneLevelListenerAsync(
        Action<float?>? listener)
    {
        var ready = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Like the state listener, the returned task comes from the task source passed to Set
        // instead of being complete at once.
        microphoneListener.Set(listener, NotifyCallbackFault, true,
            CallbackContext, ready);
        return ready.Task;
    }

    private void DispatchTypedEvent(RealtimeEvent item)
    {
        // Event types not listed, and Statistics events whose Quality is not negative, fall
        // through without effect. Error events are ignored here.
        switch (item.Type)
        {
            case RealtimeEventType.State:
                stateListener.Publish(RealtimeState.From(item));
                // On Idle or Disconnecting, statistics are reset to null and both network quality
                // fields to Unknown, so listeners keep no readings from the ended session.
                if (item.State is RealtimeConnectionState.Idle
                    or RealtimeConnectionState.Disconnecting)
                {
                    uplinkStatisticsListener.Publish(null);
                    downlinkStatisticsListener.Publish(null);
                    networkListener.Publish(new(RealtimeNetworkQualityLevel.Unknown,
                        RealtimeNetworkQualityLevel.Unknown));
                }
                break;
            case RealtimeEventType.Timing:
                // A negative timing means not available and becomes null.
                timingListener.Publish(new(AvailableMilliseconds(item.SessionMilliseconds),
                    AvailableMilliseconds(item.JoinMilliseconds),
                    AvailableMilliseconds(item.PublishMilliseconds),
                    AvailableMilliseconds(item.FirstFrameMilliseconds),
                    AvailableMilliseconds(item.TotalMilliseconds)));
                break;
            case RealtimeEventType.NetworkQuality:
                // Quality and Code each decode to one level; values outside 0 to 6 become Unknown.
                networkListener.Publish(new(DecodeNetworkQuality(item.Quality),
                    DecodeNetworkQuality(item.Code)));
                break;
            case RealtimeEventType.Quality:
                // Direction 1 with code 0 refreshes the remote track's format. The pump runs
                // outside operations.Run, so it borrows its own lease.
                if (item.Direction == 1 && item.Code == 0)
                {
                    using NativeHandle.Lease lease = handle.Borrow();
                    RefreshResultTrackFormat(lease.Value);
                }
                break;
            // The negative Quality together with the direction selects which statistics are read
            // back from native code: direction 0 for uplink and 1 for downlink.
            case RealtimeEventType.Statistics when item.Quality < 0 && item.Direction == 0:
                uplinkStatisticsListener.Publish(GetUplinkVideoStatistics());
                break;
            case RealtimeEventType.Statistics when item.Quality < 0 && item.Direction == 1:
                DownlinkVideoStatistics? statistics = GetDownlinkVideoStatistics();
                RealtimeVideoTrack? track =
                    Volatile.Read(in currentRemoteStream)?.VideoTrack;
                // With a positive downlink width and height, the remote track records the observed
                // size, plus the decode frame rate only when it is positive. Example: 1280 by 720
                // at 0 fps records the size with no rate. When statistics are unavailable, the
                // observed format is cleared.
                if (track is not null && statistics is
                    { Width: > 0, Height: > 0 } content)
                {
                    track.ObserveFrame((uint)content.Width!.Value,
                        (uint)content.Height!.Value,
                        content.DecodeFrameRate is > 0
                            ? (uint)content.DecodeFrameRate.Value : null);
                }
                else if (statistics is null) track?.ClearObservedFormat();
                downlinkStatisticsListener.Publish(statistics);
                break;
            case RealtimeEventType.Performance:
                // Code 0 means Limited and any other code Recovered. A format is attached only
                // when width, height and frame rate are all positive.
                performanceListener.Publish(new(
                    item.Code == 0 ? RealtimePerformanceStatus.Limited
                        : RealtimePerformanceStatus.Recovered,
                    item.Width > 0 && item.Height > 0 && item.FramesPerSecond > 0
                        ? new VideoFormat((uint)item.Width, (uint)item.Height,
                            (uint)item.FramesPerSecond) : null));
                break;
            case RealtimeEventType.MicrophoneLevel:
                // Non-negative codes are clamped to 0 to 255 and scaled to 0 to 1; for example,
                // 128 gives about 0.502 and 300 gives 1. Negative codes publish null.
                microphoneListener.Publish(item.Code >= 0
                    ? Math.Clamp(item.Code, 0, 255) / 255f : null);
                break;
            case RealtimeEventType.Error:
                break;
        }
    }

    private void ClearTypedListeners()
    {
        // Called during dispose, after the pump has stopped.
        stateListener.Close();
        timingListener.Close();
        uplinkStatisticsListener.Close();
        downlinkStatisticsListener.Close();
        networkListener.Close();
        performanceListener.Close();
        microphoneListener.Close();
    }

    /// <summary>
    /// Example: 3 maps to the level whose value is 3, while 7 or -1 map to Unknown.
    /// </summary>
    private static RealtimeNetworkQualityLevel DecodeNetworkQuality(int value) =>
        value is >= 0 and <= 6 ? (RealtimeNetworkQualityLevel)value
        : RealtimeNetworkQualityLevel.Unknown;

    /// <summary>
    /// Zero counts as available; only negative values become null.
    /// </summary>
    private static double? AvailableMilliseconds(double value) =>
        value >= 0 ? value : null;

    public Task SetRemoteMediaFrameListenerAsync(
        Action<RealtimeMediaFrame>? listener) =>
        operations.Run(value =>
        {
            // RemoteMediaRegistration.Set receives the native handle and uses NotifyCallbackFault
            // for listener exceptions.
            RemoteMediaRegistration.Set(value, listener, NotifyCallbackFault);
            return 0;
        });

    public Task SetRemoteVolumeAsync(float volume) => Run(value =>
        NativeError.Check(NativeMethods.alnovia_realtime_set_remote_volume(value, volume)));

    public Task<float> GetRemoteVolumeAsync() => operations.Run(GetVolume);

    private static unsafe float GetVolume(nint value)
    {
        float result;
        NativeError.Check(NativeMethods.alnovia_realtime_get_remote_volume(value, &result));
        return result;
    }

    public Task<IReadOnlyList<MicrophoneDevice>> ListMicrophoneDevicesAsync(
        CancellationToken cancellationToken = default) =>
        operations.Run(_ => MediaDevices.ReadMicrophoneSnapshot(), cancellationToken);

    public Task SwitchMicrophoneAsync(string deviceId) =>
        Run(value => SwitchMicrophone(value, deviceId));

    public Task SetMicrophoneEnabledAsync(bool enabled) => Run(value =>
        NativeError.Check(NativeMethods.alnovia_realtime_set_microphone_enabled(value,
            enabled ? 1 : 0)));

    public Task<bool> GetMicrophoneEnabledAsync() => operations.Run(ReadMicrophoneEnabled);

    private static unsafe void SwitchMicrophone(nint value, string deviceId)
    {
        using var nativeDevice = new Utf8(deviceId);
        NativeError.Check(NativeMethods.alnovia_realtime_switch_microphone(value,
            nativeDevice.Pointer));
    }

    private static unsafe bool ReadMicrophoneEnabled(nint value)
    {
        int enabled;
        NativeError.Check(NativeMethods.alnovia_realtime_get_microphone_enabled(value,
            &enabled));
        // Any nonzero native value means enabled.
        return enabled != 0;
    }

    public Task SetUplinkQualityLevelAsync(RealtimeQualityLevel level) => Run(value =>
        NativeError.Check(NativeMethods.alnovia_realtime_set_uplink_quality_level(value,
            (int)level)));

    public Task<RealtimeQualityLevel?> GetUplinkQualityLevelAsync() => operations.Run(value =>
    {
        int result = GetQuality(value).uplink_level;
        // A native level of 0 maps to null; other values are cast to the enum without checking.
        return result == 0 ? null : (RealtimeQualityLevel?)result;
    });

    public Task SetDownlinkQualityLevelAsync(RealtimeQualityLevel level) =>
        Run(value =>
        {
            NativeError.Check(NativeMethods.alnovia_realtime_set_downlink_quality_level(value,
                (int)level));
            // The remote track's format is re-read after the level change.
            RefreshResultTrackFormat(value);
        });

    public Task<RealtimeQualityLevel?> GetDownlinkQualityLevelAsync() =>
        operations.Run(value =>
        {
            int result = GetQuality(value).downlink_level;
            return result == 0 ? null : (RealtimeQualityLevel?)result;
        });

    private static unsafe alnovia_quality_status GetQuality(nint value)
    {
        alnovia_quality_status status = new()
        {
            struct_size = (uint)sizeof(alnovia_quality_status)
        };
        NativeError.Check(NativeMethods.alnovia_realtime_get_quality(value, &status));
        return status;
    }

    public Task<RealtimeMediaStream> ConnectAsync(
        RealtimeMediaStream localStream,
        CancellationToken cancellationToken = default)
    {
        // Validated on the caller's thread, so a foreign or remote stream throws before anything
        // is queued. The connect itself uses the stream's native revision.
        ValidateLocalStream(localStream);
        return operations.Run(value =>
            ConnectStream(value, localStream.Revision, cancellationToken),
            cancellationToken);
    }

    /// <summary>
    /// Without a local stream this updates the running generation: RunGenerationUpdate passes local
    /// revision 0, which StartStream sends with the update flag set.
    /// </summary>
    public Task StartGenerationAsync(
        GenerationContext? context = null,
        bool faceRestoration = false,
        CancellationToken cancellationToken = default) =>
        RunGenerationUpdate(context, faceRestoration, cancellationToken);

    private Task RunGenerationUpdate(
        GenerationContext? context, bool faceRestoration,
        CancellationToken cancellationToken) =>
        operations.Run(value =>
        {
            ulong revision = StartStream(value, 0, context, faceRestoration,
                cancellationToken);
            // Resets interaction only on a current remote stream whose revision equals the one
            // returned; for example, an update returning 7 resets the track of stream 7.
            ResetResultInteraction(revision);
            return revision;
        }, cancellationToken);

    public Task<RealtimeMediaStream> StartGenerationAsync(
        RealtimeMediaStream localStream,
        GenerationContext? context = null, bool faceRestoration = false,
        CancellationToken cancellationToken = default)
    {
        // Returns the remote stream for the resulting revision, reusing the current one when the
        // revision is unchanged.
        ValidateLocalStream(localStream);
        return operations.Run(value =>
        {
            ulong revision = StartStream(value, localStream.Revision, context,
                faceRestoration, cancellationToken);
            ResetResultInteraction(revision);
            return CreateRemoteStream(value, revision);
        }, cancellationToken);
    }

    private void ResetResultInteraction(ulong revision)
    {
        // A lock-free read of the current remote stream; nothing is reset when no stream exists.
        RealtimeMediaStream? remote = Volatile.Read(in currentRemoteStream);
        if (remote?.Revision == revision)
            remote.VideoTrack.ResetInteraction();
    }

    private void ValidateLocalStream(RealtimeMediaStream localStream)
    {
        ArgumentNullException.ThrowIfNull(localStream);
        // Requires a stream created by this controller and marked local.
        if (!ReferenceEquals(localStream.Owner, this) || !localStream.IsLocal)
            throw new ArgumentException(
                "A local stream owned by this controller is required.",
                nameof(localStream));
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static int IsRequestCancelled(nint context)
    {
        // Native code polls this during the cancellable connect and start calls. context is the
        // GCHandle of the boxed token allocated by ConnectStream or StartStream, and the method
        // returns 1 once cancellation is requested.
        var token = (CancellationToken)GCHandle.FromIntPtr(context).Target!;
        return token.IsCancellationRequested ? 1 : 0;
    }

    private unsafe RealtimeMediaStream ConnectStream(nint realtime, ulong localRevision,
        CancellationToken cancellationToken)
    {
        ulong remoteRevision = 0;
        // The boxed token stays allocated until the call returns, because native code polls
        // IsRequestCancelled with it.
        GCHandle token = GCHandle.Alloc(cancellationToken);
        try
        {
            NativeError.Check(NativeMethods.alnovia_realtime_connect_stream_cancellable(realtime,
                localRevision, &remoteRevision, &IsRequestCancelled,
                (void*)GCHandle.ToIntPtr(token)));
        }
        finally { token.Free(); }
        // The remote stream is built after the handle is freed, from the revision native code
        // wrote.
        return CreateRemoteStream(realtime, remoteRevision);
    }

    /// <summary>
    /// A local revision of 0 updates the running generation (update_only = 1) instead of starting
    /// one for a local stream. A null context passes a null pointer.
    /// </summary>
    private static unsafe ulong StartStream(nint realtime, ulong localRevision,
        GenerationContext? context, bool faceRestoration,
        CancellationToken cancellationToken)
    {
        // UTF-8 copies of the prompt and reference path stay alive until the method returns.
        using var prompt = new Utf8(context?.Prompt);
        using var referencePath = new Utf8(context?.ReferencePath);
        var native = new alnovia_generation_context
        {
            struct_size = (uint)sizeof(alnovia_generation_context),
            prompt = prompt.Pointer,
            reference_path = referencePath.Pointer,
        };
        ulong remoteRevision = 0;
        GCHandle token = GCHandle.Alloc(cancellationToken);
        try
        {
            NativeError.Check(NativeMethods.alnovia_realtime_start_generation_cancellable(realtime,
                localRevision, context is null ? null : &native, faceRestoration ? 1 : 0,
                &remoteRevision, localRevision == 0 ? 1 : 0, &IsRequestCancelled,
                (void*)GCHandle.ToIntPtr(token)));
        }
        finally { token.Free(); }
        return remoteRevision;
    }

    /// <summary>
    /// Returns null without calling native code once the handle is closed, and null when native
    /// code reports no frame. Otherwise the caller owns the returned frame and its handle.
    /// </summary>
    internal unsafe AlnoviaVideoFrame? AcquireLocalFrame(ulong revision)
    {
        if (handle.IsClosed) return null;
        using NativeHandle.Lease lease = handle.Borrow();
        nint frame = 0;
        NativeError.Check(NativeMethods.alnovia_realtime_acquire_stream_frame(lease.Value, 1,
            revision, &frame));
        return frame == 0 ? null : new AlnoviaVideoFrame(new NativeHandle(frame,
            HandleKind.Frame));
    }

    internal unsafe AlnoviaVideoFrame? AcquireResultFrame(ulong revision,
        out ulong contentRevision)
    {
        // Assigned first, so the closed-handle return still sets the out parameter.
        contentRevision = 0;
        if (handle.IsClosed) return null;
        using NativeHandle.Lease lease = handle.Borrow();
        nint frame = 0;
        ulong nativeContentRevision = 0;
        NativeError.Check(NativeMethods.alnovia_realtime_acquire_result_video_frame(lease.Value,
            revision, &nativeContentRevision, &frame));
        contentRevision = nativeContentRevision;
        return frame == 0 ? null : new AlnoviaVideoFrame(new NativeHandle(frame,
            HandleKind.Frame));
    }

    /// <summary>
    /// The fast path returns the current stream without locking when the revision matches. The
    /// format is read before taking trackGate, and the revision is rechecked in case another thread
    /// created the stream meanwhile. A new stream becomes current only when its revision is higher:
    /// with 5 current, a request for 4 returns a fresh stream for 4 and leaves 5 current.
    /// </summary>
    private RealtimeMediaStream CreateRemoteStream(nint value, ulong revision)
    {
        RealtimeMediaStream? current = Volatile.Read(in currentRemoteStream);
        if (current?.Revision == revision) return current;
        VideoFormat? format = ReadResultTrackFormat(value, revision);
        lock (trackGate)
        {
            if (currentRemoteStream?.Revision == revision) return currentRemoteStream;
            var stream = new RealtimeMediaStream(this, false, revision);
            // The interaction format is copied from the local track's format at creation time.
            stream.VideoTrack.InteractionFormat =
                currentLocalStream?.VideoTrack.VideoFormat;
            stream.VideoTrack.UpdateFormat(format);
            if (currentRemoteStream is null || currentRemoteStream.Revision < revision)
                Volatile.Write(ref currentRemoteStream, stream);
            return stream;
        }
    }

    private static unsafe VideoFormat? ReadResultTrackFormat(nint value, ulong revision)
    {
        alnovia_video_format format;
        alnovia_encoding_config encoding = new()
        {
            struct_size = (uint)sizeof(alnovia_encoding_config)
        };
        int result = NativeMethods.alnovia_realtime_get_video_track_info(value, 0,
            revision, &format, &encoding, null);
        NativeError.Check(result);
        // Status 0 gives a format; any other status that NativeError.Check lets through yields
        // null.
        return result == 0 ? VideoFormat.From(format).WithEncoding(encoding) : null;
    }

    private void RefreshResultTrackFormat(nint value)
    {
        RealtimeMediaStream? current = Volatile.Read(in currentRemoteStream);
        if (current is not null
            && ReadResultTrackFormat(value, current.Revision) is { } format)
        {
            current.VideoTrack.UpdateFormat(format);
        }
    }

    /// <summary>
    /// Reads the native local revision, optionally resolves the camera device, and reads the
    /// format. Under trackGate it then reuses the current stream when the revision is unchanged and
    /// creates a new one otherwise. Format and device are updated on every call, so for a
    /// non-camera stream the device becomes null.
    /// </summary>
    private unsafe RealtimeMediaStream CreateLocalStream(nint value,
        bool cameraPreview = false, string? cameraDeviceId = null,
        bool isCamera = false)
    {
        ulong revision;
        NativeError.Check(NativeMethods.alnovia_realtime_get_local_stream_revision(value,
            &revision));
        CameraDevice? camera = null;
        if ((cameraPreview || isCamera))
        {
            try
            {
                IReadOnlyList<CameraDevice> devices =
                    MediaDevices.ReadCameraSnapshot();
                // With a device id, the exact match or null; without one, the default device, else
                // the first listed, else null. An AlnoviaException from the snapshot leaves the
                // device null.
                camera = !string.IsNullOrEmpty(cameraDeviceId)
                    ? devices.FirstOrDefault(item => item.Id == cameraDeviceId)
                    : devices.FirstOrDefault(item => item.IsDefault) ??
                        devices.FirstOrDefault();
            }
            catch (AlnoviaException) { }
        }
        VideoFormat? format = ReadLocalFormat(value);
        lock (trackGate)
        {
            if (currentLocalStream?.Revision != revision)
            {
                // cameraPreview applies only to a newly created stream; a stream with the same
                // revision keeps its earlier flag.
                currentLocalStream = new RealtimeMediaStream(this, true,
                    revision, cameraPreview);
            }
            currentLocalStream.VideoTrack.UpdateFormat(format);
            currentLocalStream.VideoTrack.UpdateDevice(camera);
            return currentLocalStream;
        }
    }

    private static unsafe VideoFormat? ReadLocalFormat(nint value)
    {
        alnovia_video_format format;
        NativeError.Check(NativeMethods.alnovia_realtime_get_format(value, &format));
        // A width of 0 means there is no local format.
        return format.width != 0 ? VideoFormat.From(format).WithEncoding(ReadEncoding(value))
            : null;
    }

    private static unsafe alnovia_encoding_config ReadEncoding(nint value)
    {
        alnovia_encoding_config encoding = new()
        {
            struct_size = (uint)sizeof(alnovia_encoding_config)
        };
        NativeError.Check(NativeMethods.alnovia_realtime_get_encoding(value, &encoding));
        return encoding;
    }

    private unsafe void RefreshLocalTrackFormat(nint value)
    {
        ulong revision;
        NativeError.Check(NativeMethods.alnovia_realtime_get_local_stream_revision(
            value, &revision));
        VideoFormat? format = ReadLocalFormat(value);
        lock (trackGate)
        {
            // The update happens only if the cached local stream still has the native revision;
            // otherwise the stream is left unchanged.
            if (currentLocalStream?.Revision == revision)
                currentLocalStream.VideoTrack.UpdateFormat(format);
        }
    }

    private UplinkVideoStatistics? GetUplinkVideoStatistics()
    {
        alnovia_video_statistics native = ReadVideoStatistics(0);
        // An available value of 0 gives null. Otherwise dimensions must be positive, rates and
        // bitrate non-negative, and packet loss within 0 to 100, or the field becomes null.
        return native.available != 0 ? new UplinkVideoStatistics(
            PositiveDimension(native.width), PositiveDimension(native.height),
            AvailableMeasurement(native.capture_fps),
            AvailableMeasurement(native.encode_fps), AvailableMeasurement(native.send_fps),
            AvailableMeasurement(native.bitrate_kbps),
            PacketLoss(native.packet_loss_percent)) : null;
    }

    private unsafe DownlinkVideoStatistics? GetDownlinkVideoStatistics()
    {
        alnovia_video_statistics native = ReadVideoStatistics(1);
        // Same screening as uplink, plus the user id text and the end-to-end latency.
        return native.available != 0 ? new DownlinkVideoStatistics(
            NativeError.Text(native.user_id), PositiveDimension(native.width),
            PositiveDimension(native.height), AvailableMeasurement(native.decode_fps),
            AvailableMeasurement(native.render_fps),
            AvailableMeasurement(native.bitrate_kbps),
            PacketLoss(native.packet_loss_percent),
            AvailableMeasurement(native.e2e_ms)) : null;
    }

    private unsafe alnovia_video_statistics ReadVideoStatistics(int direction)
    {
        using NativeHandle.Lease lease = handle.Borrow();
        alnovia_video_statistics native = new()
        {
            struct_size = (uint)sizeof(alnovia_video_statistics)
        };
        NativeError.Check(NativeMethods.alnovia_realtime_get_video_statistics(lease.Value,
            direction, &native));
        return native;
    }

    private static int? PositiveDimension(int value) => value > 0 ? value : null;

    private static int? AvailableMeasurement(int value) =>
        value >= 0 ? value : null;

    /// <summary>
    /// Example: 100 is kept, while 101 and -1 become null.
    /// </summary>
    private static int? PacketLoss(int value) =>
        value is >= 0 and <= 100 ? value : null;
}
