using System.Runtime.InteropServices;
using Alnovia.SDK.Interop;

namespace Alnovia.SDK;

/// <summary>Decoded video frame received from a realtime remote stream.</summary>
public sealed class RealtimeVideoFrame : RealtimeMediaFrame
{
    /// <summary>
    /// Gets the frame width in pixels.
    /// </summary>
    public uint Width { get; }

    /// <summary>
    /// Gets the frame height in pixels.
    /// </summary>
    public uint Height { get; }

    internal RealtimeVideoFrame(NativeHandle handle, alnovia_media_frame_view view)
        : base(handle, view)
    {
        Width = view.video.width;
        Height = view.video.height;
    }

    /// <summary>
    /// Invokes <paramref name="reader"/>
    /// with a memory view of a frame packet containing BGRA video,
    /// valid only within the invocation.
    /// </summary>
    /// <exception cref="NotSupportedException">
    ///Thrown when the packet does not contain BGRA video.
    /// </exception>
    public unsafe void ReadBgra(Action<nint, int, int> reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // The lease keeps the native frame alive while the reader runs, so the pointer is valid
        // only inside the callback.
        using var lease = Handle.Borrow();
        // The view is read again rather than cached so the pointer comes from the borrowed handle.
        var view = ReadView(lease.Value);
        if ((VideoPixelFormat)view.video.pixel_format != VideoPixelFormat.Bgra)
            throw new NotSupportedException("Packet does not contain BGRA video.");
        reader(
            (nint)view.video.planes_0,
            checked((int)view.video.strides_0),
            checked((int)view.video.plane_sizes_0));
    }
}

/// <summary>Realtime video track shared by local capture and remote playback.</summary>
public sealed class RealtimeVideoTrack
{
    private readonly AlnoviaRealtime owner;
    private readonly ulong revision;
    private readonly bool cameraPreview;
    private VideoFormat? format;
    private VideoFormat? observedFormat;
    private CameraDevice? device;
    /// <summary>
    /// Guards format, observedFormat and device, which are written and read from different threads.
    /// </summary>
    private readonly object metadata = new();
    /// <summary>
    /// Changed only through Interlocked so readers see a whole 64-bit value on any platform.
    /// </summary>
    private long interactionRevision;

    internal VideoFormat? InteractionFormat { get; set; }
    internal long InteractionRevision => Interlocked.Read(ref interactionRevision);
    internal void ResetInteraction() => Interlocked.Increment(ref interactionRevision);

    internal RealtimeVideoTrack(
        AlnoviaRealtime owner,
        string id,
        bool remote,
        ulong revision,
        bool cameraPreview)
    {
        this.owner = owner;
        this.revision = revision;
        this.cameraPreview = cameraPreview;
        Id = id;
        IsRemote = remote;
    }

    /// <summary>Gets the track identifier.</summary>
    public string Id { get; }

    /// <summary>Gets a value indicating whether the track originates from a remote session.</summary>
    public bool IsRemote { get; }

    /// <summary>Gets the SDK-resolved local capture format.</summary>
    public VideoFormat? VideoFormat
    {
        get { lock (metadata) return format; }
    }

    /// <summary>Gets the format observed by the decoder for remote video.</summary>
    public VideoFormat? ObservedVideoFormat
    {
        get { lock (metadata) return observedFormat; }
    }

    /// <summary>Gets the capture device selected for local video.</summary>
    public CameraDevice? Device
    {
        get { lock (metadata) return device; }
    }

    /// <summary>Gets the camera position, or <see langword="null"/> when non-camera video is used.</summary>
    public CameraPosition? Position
    {
        // Reads Device through its locked getter; null when no camera is selected.
        get { return Device?.Position; }
    }

    internal void UpdateFormat(VideoFormat? value)
    {
        lock (metadata)
        {
            format = value;
        }
    }

    internal void UpdateDevice(CameraDevice? value)
    {
        lock (metadata)
        {
            device = value;
        }
    }

    /// <summary>Acquires the latest local or remote frame, or null when unavailable.</summary>
    public AlnoviaVideoFrame? TryAcquireFrame() => TryAcquireFrame(out _);

    internal AlnoviaVideoFrame? TryAcquireFrame(out ulong contentRevision)
    {
        contentRevision = 0;
        // Local tracks report no content revision, so callers always see 0 for them.
        if (!IsRemote) return owner.AcquireLocalFrame(revision);
        var frame = owner.AcquireResultFrame(revision, out contentRevision);
        // Only frames that were acquired update the observed size; a null result leaves the last
        // observed format.
        if (frame != null) ObserveFrame(frame.Width, frame.Height);
        return frame;
    }

    /// <summary>Reports that a local camera renderer became visible.</summary>
    public Task NotifyPreviewAttachedAsync() =>
        cameraPreview ? owner.CompleteLocalCameraPreviewAsync(revision) : Task.CompletedTask;

    internal void ObserveFrame(uint width, uint height, uint? framesPerSecond = null)
    {
        lock (metadata)
            observedFormat = new VideoFormat(width, height, framesPerSecond ?? observedFormat?.FramesPerSecond ?? 0);
    }

    internal void ClearObservedFormat()
    {
        lock (metadata) observedFormat = null;
    }

    internal bool TrySubmitInteraction(
        ReadOnlySpan<TrajectoryPoint> points,
        double viewportWidth,
        double viewportHeight,
        uint videoWidth,
        uint videoHeight,
        bool mirrored,
        VideoContentMode mode = VideoContentMode.Fit)
    {
        // Local tracks never forward interaction and always return false.
        return IsRemote && owner.TrySubmitInteraction(this, points, viewportWidth, viewportHeight, videoWidth, videoHeight, mirrored, mode);
    }
}
