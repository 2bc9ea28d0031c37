/*
 * A value record for video width, height, frame rate, optional bitrate limits and encoder
 * preference, with conversions to and from native structs. NativeEncoding turns null bitrates into
 * sentinel values (-1 for the minimum, 0 for the maximum), and WithEncoding turns those sentinels
 * back into null, so nulls survive a round trip. AlnoviaMediaService passes sizes through native
 * resolve calls that write their result into the same struct they read as input.
 */
using System.Runtime.InteropServices;
using Alnovia.SDK.Interop;

namespace Alnovia.SDK;

/// <summary>Dimensions, frame rate, bitrate, and encoder preference for video.</summary>
public readonly record struct VideoFormat
{
    public uint Width { get; init; }
    public uint Height { get; init; }
    public uint FramesPerSecond { get; init; }
    public int? MinimumBitrateKbps { get; init; }
    public int? MaximumBitrateKbps { get; init; }
    public EncodingPreference EncoderPreference { get; init; } = EncodingPreference.MaintainFramerate;

    public VideoFormat(uint Width, uint Height, uint FramesPerSecond = 30)
    {
        this.Width = Width;
        this.Height = Height;
        this.FramesPerSecond = FramesPerSecond;
        EncoderPreference = EncodingPreference.MaintainFramerate;
    }

    /// <summary>
    /// Chains to the three-argument constructor for dimensions and frame rate, then sets bitrates
    /// and preference.
    /// </summary>
    public VideoFormat(
        uint width,
        uint height,
        uint framesPerSecond,
        int? minimumBitrateKbps,
        int? maximumBitrateKbps,
        EncodingPreference encoderPreference = EncodingPreference.MaintainFramerate) :
        this(width, height, framesPerSecond)
    {
        MinimumBitrateKbps = minimumBitrateKbps;
        MaximumBitrateKbps = maximumBitrateKbps;
        EncoderPreference = encoderPreference;
    }

    internal unsafe alnovia_encoding_config NativeEncoding
    {
        get
        {
            // The `is < 0` pattern is false for null, so a null limit passes. A minimum of 0 is
            // accepted, but the maximum must be positive. Example: Min 0 and Max null give
            // minimum_bitrate_kbps 0 and maximum_bitrate_kbps 0.
            if (MinimumBitrateKbps is < 0)
                throw new ArgumentOutOfRangeException(nameof(MinimumBitrateKbps));
            if (MaximumBitrateKbps is <= 0)
                throw new ArgumentOutOfRangeException(nameof(MaximumBitrateKbps));
            // default(VideoFormat) skips field initializers, so its EncoderPreference is the
            // enum's zero value; the equality test forces MaintainFramerate for that all-default
            // value.
            return new alnovia_encoding_config
            {
                struct_size = (uint)sizeof(alnovia_encoding_config),
                minimum_bitrate_kbps = MinimumBitrateKbps ?? -1,
                maximum_bitrate_kbps = MaximumBitrateKbps ?? 0,
                preference = (int)(this == default(VideoFormat) ? EncodingPreference.MaintainFramerate : EncoderPreference)
            };
        }
    }

    /// <summary>
    /// Inverse of NativeEncoding: config {-1, 0, p} yields both bitrates null and preference p.
    /// Width, height and frame rate are kept from this instance.
    /// </summary>
    internal VideoFormat WithEncoding(alnovia_encoding_config encoding)
    {
        var result = this with
        {
            MinimumBitrateKbps = encoding.minimum_bitrate_kbps < 0 ? null : encoding.minimum_bitrate_kbps,
            MaximumBitrateKbps = encoding.maximum_bitrate_kbps <= 0 ? null : encoding.maximum_bitrate_kbps,
            EncoderPreference = (EncodingPreference)encoding.preference
        };
        return result;
    }

    /// <summary>
    /// Native carries only dimensions and frame rate. From uses the three-argument constructor, so
    /// bitrates come back null and the preference is MaintainFramerate.
    /// </summary>
    internal alnovia_video_format Native => new() { width = Width, height = Height, fps = FramesPerSecond };
    internal static VideoFormat From(alnovia_video_format value) => new(value.width, value.height, value.fps);

    public override string ToString() => $"{Width} × {Height} @ {FramesPerSecond} fps";
}

/// <summary>Resolves media sizes for a realtime model.</summary>
internal sealed class AlnoviaMediaService : IMediaServicing
{
    public AlnoviaMediaService(RealtimeModel model) { Model = model; }

    public RealtimeModel Model { get; }

    /// <summary>
    /// effective is passed as both input and output pointer, so the resolved size overwrites the
    /// copy of the request.
    /// </summary>
    public unsafe MediaSize ResolveMediaSize(MediaSize size, RealtimeMediaSource source)
    {
        // Camera maps to 1; External, Video and Image all map to 0.
        int native = source switch
        {
            RealtimeMediaSource.Camera => 1,
            RealtimeMediaSource.External or RealtimeMediaSource.Video or RealtimeMediaSource.Image => 0,
            _ => throw new ArgumentOutOfRangeException(nameof(source)),
        };
        // The UTF-8 buffer is disposed when the method returns, so its pointer is valid only for
        // the native call.
        using var model = new Utf8(AlnoviaClient.GetModelIdentifier(Model));
        var effective = size.Native;
        NativeError.Check(NativeMethods.alnovia_resolve_media_size(model.Pointer, &effective, native, &effective));
        return MediaSize.From(effective);
    }

    public unsafe MediaSize ResolveGenerationSize(MediaSize size)
    {
        using var model = new Utf8(AlnoviaClient.GetModelIdentifier(Model));
        var effective = size.Native;
        NativeError.Check(NativeMethods.alnovia_resolve_generation_size(model.Pointer, &effective, &effective));
        return MediaSize.From(effective);
    }

    /// <summary>
    /// Needs no model identifier. The maximum is passed alongside the source size, and the result
    /// replaces the source copy.
    /// </summary>
    public unsafe MediaSize ResolveTargetSize(MediaSize source, MediaSize maximumSize)
    {
        var effective = source.Native;
        var maximum = maximumSize.Native;
        NativeError.Check(NativeMethods.alnovia_resolve_target_size(&effective, &maximum, &effective));
        return MediaSize.From(effective);
    }
}
