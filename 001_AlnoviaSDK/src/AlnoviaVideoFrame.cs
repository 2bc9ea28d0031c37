using System.Runtime.InteropServices;
using Alnovia.SDK.Interop;

namespace Alnovia.SDK;

/// <summary>
/// Realtime video frame
/// </summary>
public sealed class AlnoviaVideoFrame : IDisposable
{
    private readonly NativeHandle handle;

    internal unsafe AlnoviaVideoFrame(NativeHandle handle)
    {
        this.handle = handle;
        try
        {
            // The view and mirrored flag are read once, so the properties stay fixed for the
            // frame's lifetime.
            using var lease = handle.Borrow();
            var view = new alnovia_video_frame { struct_size = (uint)sizeof(alnovia_video_frame) };
            NativeError.Check(NativeMethods.alnovia_frame_get_view(lease.Value, &view));
            int mirrored = 0;
            NativeError.Check(NativeMethods.alnovia_frame_get_mirrored(lease.Value, &mirrored));
            Width = view.width;
            Height = view.height;
            TimestampMicroseconds = view.timestamp_us;
            PixelFormat = (VideoPixelFormat)view.pixel_format;
            Mirrored = mirrored != 0;
        }
        catch
        {
            // Disposed only on failure, because no frame object exists to own the handle.
            handle.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Frame width
    /// </summary>
    public uint Width { get; }

    /// <summary>
    /// Frame height
    /// </summary>
    public uint Height { get; }
    public long TimestampMicroseconds { get; }
    public VideoPixelFormat PixelFormat { get; }
    public bool Mirrored { get; }

    /// <summary>
    /// Invokes <paramref name="reader"/> with a pointer, stride and size of
    /// the BGRA video plane for the duration of the call.
    /// </summary>
    /// <exception cref="NotSupportedException">
    /// Thrown when the pixel format is not <see cref="VideoPixelFormat.Bgra"/>.
    /// </exception>
    public unsafe void ReadBgra(Action<IntPtr, int, int> reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // Borrowing the handle keeps the plane memory valid while the reader runs.
        using var lease = handle.Borrow();
        var view = new alnovia_video_frame { struct_size = (uint)sizeof(alnovia_video_frame) };
        NativeError.Check(NativeMethods.alnovia_frame_get_view(lease.Value, &view));
        // Checks the live view's format rather than the cached PixelFormat.
        if ((VideoPixelFormat)view.pixel_format != VideoPixelFormat.Bgra)
            throw new NotSupportedException("Frame is not BGRA; use ReadPlane for planar pixels.");
        reader((IntPtr)view.planes_0, checked((int)view.strides_0), checked((int)view.plane_sizes_0));
    }

    /// <summary>Deep-copies the BGRA video plane into managed memory.</summary>
    /// <exception cref="NotSupportedException">
    /// Thrown when the pixel format is not <see cref="VideoPixelFormat.Bgra"/>.
    /// </exception>
    public byte[] CopyBgra()
    {
        // ReadBgra throws before invoking the callback when the format is wrong, so the result is
        // set whenever this returns.
        byte[]? result = null;
        ReadBgra((pointer, _, size) =>
        {
            result = new byte[size];
            Marshal.Copy(pointer, result, 0, size);
        });
        return result!;
    }

    /// <summary>
    /// Invokes <paramref name="reader"/> with a pointer, stride and size of
    /// the video plane for the duration of the call.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// Thrown when <paramref name="index"/> is not a plane of the pixel format.
    /// </exception>
    public unsafe void ReadPlane(int index, Action<IntPtr, int, int> reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // BGRA has one plane and NV12 two; any other format is assumed to have three.
        int planeCount = PixelFormat switch
        {
            VideoPixelFormat.Bgra => 1,
            VideoPixelFormat.Nv12 => 2,
            _ => 3,
        };
        if (index < 0 || index >= planeCount)
            throw new ArgumentOutOfRangeException(nameof(index));
        using var lease = handle.Borrow();
        var view = new alnovia_video_frame { struct_size = (uint)sizeof(alnovia_video_frame) };
        NativeError.Check(NativeMethods.alnovia_frame_get_view(lease.Value, &view));
        // The plane fields are treated as consecutive arrays, so index must stay below planeCount.
        byte** planes = &view.planes_0; nuint* strides = &view.strides_0; nuint* sizes = &view.plane_sizes_0;
        reader((nint)planes[index], checked((int)strides[index]), checked((int)sizes[index]));
    }

    /// <summary>Releases the native frame handle.</summary>
    public void Dispose() => handle.Dispose();
}
