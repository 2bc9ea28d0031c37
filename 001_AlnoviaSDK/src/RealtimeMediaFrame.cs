/*
 * Wraps a native media frame pointer in a NativeHandle, reads its view struct, and picks the audio
 * or video subclass from the view's type field. The base class copies the stream id, discontinuity
 * flag, presentation time and duration out of that view once, at construction. Subclasses call
 * ReadView again under a borrowed lease whenever they need pointers into the frame's data.
 */
using System.Runtime.InteropServices;
using Alnovia.SDK.Interop;

namespace Alnovia.SDK;

/// <summary>Shared descriptor of a decoded remote media frame.</summary>
public abstract class RealtimeMediaFrame : IDisposable
{
    private protected NativeHandle Handle { get; }

    /// <summary>Gets the remote track identifier.</summary>
    public ulong StreamId { get; }

    /// <summary>Indicates that media before this frame was discarded.</summary>
    public bool IsDiscontinuous { get; }
    public MediaTime PresentationTime { get; }
    public MediaTime Duration { get; }

    private protected RealtimeMediaFrame(NativeHandle handle, alnovia_media_frame_view view)
    {
        Handle = handle;
        StreamId = view.stream_id;
        IsDiscontinuous = view.is_discontinuous != 0;
        PresentationTime = new MediaTime(view.presentation_time.value, view.presentation_time.timescale);
        Duration = new MediaTime(view.duration.value, view.duration.timescale);
    }

    /// <summary>
    /// The handle takes ownership of the pointer at once. If reading the view fails or the type is
    /// unknown, the handle is disposed before rethrowing, so the native frame is released on every
    /// failure path.
    /// </summary>
    internal static unsafe RealtimeMediaFrame TakeOwnership(IntPtr value)
    {
        var handle = new NativeHandle(value, HandleKind.MediaFrame);
        try
        {
            var view = ReadView(value);
            return (MediaType)view.type switch
            {
                MediaType.Audio => new RealtimeAudioFrame(handle, view),
                MediaType.Video => new RealtimeVideoFrame(handle, view),
                _ => throw new NotSupportedException("The SDK returned an unknown remote media frame type.")
            };
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    private protected static unsafe alnovia_media_frame_view ReadView(IntPtr value)
    {
        // struct_size must be set before the native call; every other field of the view starts
        // zeroed and is filled in by the call.
        var view = new alnovia_media_frame_view { struct_size = (uint)sizeof(alnovia_media_frame_view) };
        NativeError.Check(NativeMethods.alnovia_media_frame_get_view(value, &view));
        return view;
    }

    /// <summary>Releases the native handle.</summary>
    public void Dispose() => Handle.Dispose();
}
