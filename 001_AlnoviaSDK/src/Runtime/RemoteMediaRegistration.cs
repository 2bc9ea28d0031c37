using System.Runtime.InteropServices;
using Alnovia.SDK.Interop;

namespace Alnovia.SDK.Runtime;

internal static class RemoteMediaRegistration
{
    /// <summary>
    /// A null listener clears the registration. Once the call succeeds, native code owns the
    /// GCHandle and frees it through Release when the listener is replaced, cleared or destroyed.
    /// </summary>
    internal static unsafe void Set(nint realtime, Action<RealtimeMediaFrame>? listener, Action<Exception> failure)
    {
        GCHandle data = listener is null ? default : GCHandle.Alloc(new Context(listener, failure));
        var native = new alnovia_remote_media_listener
        {
            struct_size = (uint)sizeof(alnovia_remote_media_listener),
            user_data = (void*)GCHandle.ToIntPtr(data),
            on_frame = &Receive,
            release = &Release,
        };
        try { NativeError.Check(NativeMethods.alnovia_realtime_set_remote_media_frame_listener(realtime, listener is null ? null : &native)); }
        catch
        {
            if (data.IsAllocated) data.Free();
            throw;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static unsafe void Receive(void* userData, nint borrowed)
    {
        Context? context = null;
        RealtimeMediaFrame? frame = null;
        try
        {
            // userData is a GCHandle to a Context, freed only by Release.
            context = (Context)GCHandle.FromIntPtr((nint)userData).Target!;
            nint owner = 0;
            // The borrowed frame is valid only during this call, so it is retained to get an owned
            // handle first.
            NativeError.Check(NativeMethods.alnovia_media_frame_retain(borrowed, &owner));
            frame = RealtimeMediaFrame.TakeOwnership(owner);
            context.Receive(frame);
            // Ownership passed to the receiver; clearing frame keeps finally from disposing it.
            frame = null;
        }
        catch (Exception ex)
        {
            // An inbound native callback must not unwind into the media transport. If the failure
            // occurs after ownership transfer, disposing the retained frame keeps finalization deterministic.
            try { context?.Failure(ex); } catch { }
        }
        finally { frame?.Dispose(); }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static unsafe void Release(void* userData)
    {
        // Exceptions are swallowed because none may unwind into native code.
        try { GCHandle.FromIntPtr((nint)userData).Free(); }
        catch { }
    }

    private sealed record Context(Action<RealtimeMediaFrame> Receive, Action<Exception> Failure);
}
