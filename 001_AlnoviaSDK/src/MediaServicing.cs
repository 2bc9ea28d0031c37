using System.Buffers.Binary;
using System.Collections.Concurrent;

namespace Alnovia.SDK;

/// <summary>
/// Resolves media sizes for the selected Model.
/// </summary>
public interface IMediaServicing
{
    RealtimeModel Model { get; }

    MediaSize ResolveMediaSize(MediaSize size, RealtimeMediaSource source);

    MediaSize ResolveGenerationSize(MediaSize size);

    /// <summary>
    /// Fits a source size within maximumSize.
    /// </summary>
    MediaSize ResolveTargetSize(MediaSize source, MediaSize maximumSize);
}

/// <summary>
/// A push target for caller-supplied video and audio; the stride and timestamp rules are in the
/// per-method summaries.
/// </summary>
public interface IRealtimeExternalFrameSink
{
    VideoFormat Format { get; }
    VideoFormat VideoFormat { get; }
    /// <summary>
    /// Callers can check this before converting and pushing frames.
    /// </summary>
    bool IsRequestingFrames { get; }

    /// <summary>Pushes BGRA pixels; <paramref name="stride"/> is bytes per row.</summary>
    void PushBgra(ReadOnlySpan<byte> pixels, int stride, long timestampMicroseconds);

    /// <summary>Pushes NV12; each plane uses its supplied stride.</summary>
    void PushNv12(ReadOnlySpan<byte> y, int yStride, ReadOnlySpan<byte> uv, int uvStride, long timestampMicroseconds);

    /// <summary>Pushes I420; each plane uses its supplied stride.</summary>
    void PushI420(ReadOnlySpan<byte> y, int yStride, ReadOnlySpan<byte> u, int uStride, ReadOnlySpan<byte> v,
        int vStride, long timestampMicroseconds);

    /// <summary>Pushes interleaved signed 16-bit PCM.</summary>
    void PushAudio(ReadOnlySpan<short> samples, uint sampleRate, uint channels, long timestampMicroseconds);

    /// <summary>Pushes interleaved 32-bit float PCM in [-1, 1].</summary>
    void PushAudio(ReadOnlySpan<float> samples, uint sampleRate, uint channels, long timestampMicroseconds);

    /// <summary>Pushes PCM bytes in the given sample format.</summary>
    void PushAudio(ReadOnlySpan<byte> data, ExternalAudioSampleFormat format, uint sampleRate, uint channels,
        long timestampMicroseconds);

    /// <summary>Reports an application error.</summary>
    void ReportError(Exception error);
}

/// <summary>
/// Names without Planar are interleaved; Planar formats keep each channel contiguous.
/// </summary>
public enum ExternalAudioSampleFormat
{
    Pcm16,
    Float32,
    Pcm24,
    Pcm32,
    Float64,
    PlanarPcm16,
    PlanarFloat32,
    PlanarPcm24,
    PlanarPcm32,
    PlanarFloat64
}

public enum VideoPixelFormat { Bgra = 1, Nv12, I420 }
public enum VideoContentMode { Fit, Fill }
public enum EncodingPreference { Automatic, MaintainFramerate, MaintainQuality }
public enum MediaType { Audio = 1, Video }
