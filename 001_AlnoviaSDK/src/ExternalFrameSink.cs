/*
 * Feeds externally produced video and audio into a native frame sink held through a NativeHandle.
 * Each push borrows a lease through TryBorrow, pins the caller's buffers with fixed, and fills a
 * native frame struct with pointers, strides and byte sizes. It then hands that struct to the
 * native push call while both the pins and the lease are held. When the handle is closed, or
 * Borrow reports it disposed, the push and report methods return without doing anything and
 * IsRequestingFrames returns false.
 */
using System.Runtime.InteropServices;
using Alnovia.SDK.Interop;

namespace Alnovia.SDK;

internal sealed class ExternalFrameSink : IRealtimeExternalFrameSink
{
    private readonly NativeHandle handle;
    public VideoFormat Format { get; }
    public VideoFormat VideoFormat { get; }

    internal ExternalFrameSink(NativeHandle handle, VideoFormat format, VideoFormat? processingFormat = null)
    {
        this.handle   = handle;
        Format        = format;
        // VideoFormat falls back to format when no processing format is given; the video push
        // methods always take width and height from Format, not from this value.
        VideoFormat   = processingFormat ?? format;
    }

    /// <summary>
    /// Unlike the other members this borrows directly instead of through TryBorrow, so a closed
    /// handle is not skipped here and surfaces from Borrow instead.
    /// </summary>
    internal void CompleteStartup()
    {
        using NativeHandle.Lease lease = handle.Borrow();
        NativeError.Check(NativeMethods.alnovia_external_frame_sink_complete_startup(lease.Value));
    }

    /// <summary>
    /// Returns null instead of throwing when the handle is already closed, and also when Borrow
    /// throws ObjectDisposedException after the IsClosed check has passed.
    /// </summary>
    private NativeHandle.Lease? TryBorrow()
    {
        if (handle.IsClosed)
            return null;
        try { return handle.Borrow(); }
        catch (ObjectDisposedException) { return null; }
    }

    public unsafe bool IsRequestingFrames
    {
        get
        {
            using NativeHandle.Lease? lease = TryBorrow();
            if (lease is null)
                return false;
            int value = 0;
            NativeError.Check(NativeMethods.alnovia_external_frame_sink_is_requesting_frames(lease.Value, &value));
            // Any nonzero value the native call writes counts as true.
            return value != 0;
        }
    }

    public unsafe void PushBgra(ReadOnlySpan<byte> pixels, int stride, long timestampMicroseconds)
    {
        using NativeHandle.Lease? lease = TryBorrow();
        if (lease is null)
            return;
        // Pinning keeps the span's memory from moving while native code reads through the pointer,
        // so the push must happen inside this block; an empty span pins to a null pointer with a
        // plane size of 0.
        fixed (byte* data = &pixels.GetPinnableReference())
        {
            // Only plane 0 is set for this single-plane layout; a negative stride is clamped to 0
            // first, because casting a negative int to nuint would wrap to a huge value.
            var frame = new alnovia_video_frame
            {
                struct_size    = (uint)sizeof(alnovia_video_frame),
                pixel_format   = 1,
                width          = Format.Width,
                height         = Format.Height,
                timestamp_us   = timestampMicroseconds,
                planes_0       = data,
                strides_0      = (nuint)Math.Max(stride, 0),
                plane_sizes_0  = (nuint)pixels.Length
            };
            NativeError.Check(NativeMethods.alnovia_external_frame_sink_push_video_frame(lease.Value, &frame));
        }
    }

    public void PushAudio(ReadOnlySpan<short> samples, uint sampleRate, uint channels, long timestampMicroseconds)
    {
        // AsBytes reinterprets the 16-bit samples as their raw bytes without copying, so the byte
        // overload sees two bytes per sample.
        PushAudio(MemoryMarshal.AsBytes(samples), ExternalAudioSampleFormat.Pcm16, sampleRate, channels, timestampMicroseconds);
    }

    public unsafe void PushNv12(
        ReadOnlySpan<byte> y,
        int yStride,
        ReadOnlySpan<byte> uv,
        int uvStride,
        long timestampMicroseconds)
    {
        using NativeHandle.Lease? lease = TryBorrow();
        if (lease is null)
            return;
        // Both planes are pinned in one fixed statement so neither can move during the call; y
        // goes to plane slot 0 and uv to slot 1, each with its own stride and length.
        fixed (byte* yData = &y.GetPinnableReference(), uvData = &uv.GetPinnableReference())
        {
            var frame = new alnovia_video_frame
            {
                struct_size   = (uint)sizeof(alnovia_video_frame),
                pixel_format  = 2,
                width         = Format.Width,
                height        = Format.Height,
                timestamp_us  = timestampMicroseconds,
                planes_0      = yData,
                strides_0     = (nuint)Math.Max(yStride, 0),
                plane_sizes_0 = (nuint)y.Length,
                planes_1      = uvData,
                strides_1     = (nuint)Math.Max(uvStride, 0),
                plane_sizes_1 = (nuint)uv.Length
            };
            NativeError.Check(NativeMethods.alnovia_external_frame_sink_push_video_frame(lease.Value, &frame));
        }
    }

    public unsafe void PushI420(
        ReadOnlySpan<byte> y,
        int yStride,
        ReadOnlySpan<byte> u,
        int uStride,
        ReadOnlySpan<byte> v,
        int vStride,
        long timestampMicroseconds)
    {
        using NativeHandle.Lease? lease = TryBorrow();
        if (lease is null)
            return;
        // The three planes are pinned together and mapped in order y, u, v to slots 0, 1 and 2,
        // each with its own clamped stride and byte length.
        fixed (byte* yData = &y.GetPinnableReference(), uData = &u.GetPinnableReference(), vData = &v.GetPinnableReference())
        {
            var frame = new alnovia_video_frame
            {
                struct_size   = (uint)sizeof(alnovia_video_frame),
                pixel_format  = 3,
                width         = Format.Width,
                height        = Format.Height,
                timestamp_us  = timestampMicroseconds,
                planes_0      = yData,
                strides_0     = (nuint)Math.Max(yStride, 0),
                plane_sizes_0 = (nuint)y.Length,
                planes_1      = uData,
                strides_1     = (nuint)Math.Max(uStride, 0),
                plane_sizes_1 = (nuint)u.Length,
                planes_2      = vData,
                strides_2     = (nuint)Math.Max(vStride, 0),
                plane_sizes_2 = (nuint)v.Length
            };
            NativeError.Check(NativeMethods.alnovia_external_frame_sink_push_video_frame(lease.Value, &frame));
        }
    }

    public void PushAudio(ReadOnlySpan<float> samples, uint sampleRate, uint channels, long timestampMicroseconds)
    {
        // Same reinterpretation as the Pcm16 overload, here four bytes per float sample.
        PushAudio(MemoryMarshal.AsBytes(samples), ExternalAudioSampleFormat.Float32, sampleRate, channels, timestampMicroseconds);
    }

    public unsafe void PushAudio(
        ReadOnlySpan<byte> data,
        ExternalAudioSampleFormat format,
        uint sampleRate,
        uint channels,
        long timestampMicroseconds)
    {
        using NativeHandle.Lease? lease = TryBorrow();
        if (lease is null)
            return;
        // Bytes per sample; planar and interleaved variants of the same width share a size, and an
        // unrecognized format gives 0.
        int sampleSize = format switch
        {
            ExternalAudioSampleFormat.Pcm16 or ExternalAudioSampleFormat.PlanarPcm16 => 2,
            ExternalAudioSampleFormat.Pcm24 or ExternalAudioSampleFormat.PlanarPcm24 => 3,
            ExternalAudioSampleFormat.Pcm32 or ExternalAudioSampleFormat.Float32 or
            ExternalAudioSampleFormat.PlanarPcm32 or ExternalAudioSampleFormat.PlanarFloat32 => 4,
            ExternalAudioSampleFormat.Float64 or ExternalAudioSampleFormat.PlanarFloat64 => 8,
            _ => 0
        };
        // Total samples divided by channels, e.g. Float32 stereo in 3840 bytes gives 3840 / 4 =
        // 960 samples and 960 / 2 = 480 per channel; integer division drops a trailing partial
        // sample, and a sample size of 0 or a channel count outside 1 to 8 sends 0 instead of
        // dividing.
        uint samplesPerChannel = sampleSize > 0 && channels is > 0 and <= 8
            ? (uint)(data.Length / sampleSize) / channels
            : 0;

        fixed (byte* buffer = &data.GetPinnableReference())
        {
            var nativeFrame = new alnovia_external_audio_frame
            {
                struct_size          = (uint)sizeof(alnovia_external_audio_frame),
                sample_format        = (int)format,
                sample_rate          = sampleRate,
                channels             = channels,
                samples_per_channel  = samplesPerChannel,
                timestamp_us         = timestampMicroseconds,
                data                 = buffer,
                data_size            = (nuint)data.Length
            };
            NativeError.Check(NativeMethods.alnovia_external_frame_sink_push_audio_frame(lease.Value, &nativeFrame));
        }
    }

    public unsafe void ReportError(Exception error)
    {
        // The null check comes before borrowing, so a null error throws even when the handle is
        // closed.
        ArgumentNullException.ThrowIfNull(error);
        using NativeHandle.Lease? lease = TryBorrow();
        if (lease is null)
            return;
        // Created with new, so the fixed 1024-byte message buffer starts out all zero.
        var nativeError = new alnovia_error_info
        {
            struct_size = (uint)sizeof(alnovia_error_info),
            code = -11
        };
        byte[] messageBytes = System.Text.Encoding.UTF8.GetBytes(error.Message);
        // At most 1023 bytes are copied, so the buffer's last byte stays zero and terminates the
        // string.
        int copyLength = Math.Min(messageBytes.Length, 1023);
        // If the cut lands on a UTF-8 continuation byte (10xxxxxx), step back to a character start
        // so no multi-byte character is split; e.g. a three-byte character at indexes 1022 to 1024
        // moves copyLength from 1023 to 1022.
        while (copyLength < messageBytes.Length && copyLength > 0 &&
               (messageBytes[copyLength] & 0b1100_0000) == 0b1000_0000)
            copyLength--;
        messageBytes.AsSpan(0, copyLength).CopyTo(new Span<byte>(nativeError.message, 1024));
        NativeError.Check(NativeMethods.alnovia_external_frame_sink_report_error(lease.Value, &nativeError));
    }

    /// <summary>
    /// Releases the native handle that every member borrows from.
    /// </summary>
    internal void Dispose() => handle.Dispose();
}
