/*
 * Audio frame whose rate, channel count and samples per channel are copied from the native view at
 * construction. The sample data stays in native memory and is reached only through ReadPcm16.
 */
using Alnovia.SDK.Interop;

namespace Alnovia.SDK;

public sealed class RealtimeAudioFrame : RealtimeMediaFrame
{
    public uint SampleRate { get; }
    public uint Channels { get; }
    public uint SamplesPerChannel { get; }

    internal RealtimeAudioFrame(NativeHandle handle, alnovia_media_frame_view view)
        : base(handle, view)
    {
        SampleRate = view.audio.sample_rate;
        Channels = view.audio.channels;
        SamplesPerChannel = view.audio.samples_per_channel;
    }

    public unsafe void ReadPcm16(Action<nint, int> reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        using NativeHandle.Lease lease = Handle.Borrow();
        alnovia_audio_frame audio = ReadView(lease.Value).audio;
        // checked throws OverflowException when the native size exceeds int.MaxValue instead of
        // passing a wrapped length.
        reader((nint)audio.data, checked((int)audio.data_size));
    }
}
