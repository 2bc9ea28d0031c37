/*
 * Defines the asynchronous contract for a realtime session. It covers listing cameras and
 * microphones, creating a local camera or external video stream, connecting it and starting
 * generation. It also covers microphone, volume, beauty and quality settings, and event listeners.
 * Stream-producing calls return a RealtimeMediaStream, which the ConnectAsync and
 * StartGenerationAsync overloads accept. Every listener setter takes a nullable delegate, and only
 * the state listener also takes a SynchronizationContext for its callbacks.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Alnovia.SDK.Interop;
using Alnovia.SDK.Rendering;

namespace Alnovia.SDK;

public interface IAlnoviaRealtimeManaging : IAsyncDisposable
{
    RealtimeConfiguration Configuration { get; }

    Task<RealtimeState> GetStateAsync();

    Task<IReadOnlyList<CameraDevice>> ListCameraDevicesAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<MicrophoneDevice>> ListMicrophoneDevicesAsync(CancellationToken cancellationToken = default);

    /// <summary>Creates and starts a Camera input source. A Microphone is optional.</summary>
    Task<RealtimeMediaStream> CreateLocalCameraStreamAsync(VideoFormat videoFormat = default,
        RealtimeCamera? camera = null, RealtimeMicrophone? microphone = null, bool mirror = false,
        CancellationToken cancellationToken = default);

    /// <summary>Creates and starts a Camera input source using the given Camera Preset.</summary>
    Task<RealtimeMediaStream> CreateLocalCameraStreamAsync(RealtimeCameraPreset preset,
        RealtimeCamera? camera = null, RealtimeMicrophone? microphone = null, bool mirror = false,
        CancellationToken cancellationToken = default);

    Task StopLocalCameraStreamAsync();
    Task<RealtimeMediaStream> SwitchCameraAsync(string deviceId);
    /// <summary>
    /// The getters for the current camera format and preset return nullable results, so callers
    /// must handle null as well as a value.
    /// </summary>
    Task<VideoFormat?> GetCurrentCameraVideoFormatAsync();
    Task<RealtimeCameraPreset?> GetCurrentCameraPresetAsync();
    Task UpdateCameraFormatAsync(VideoFormat format);

    /// <summary>Updates Camera capture to the given Camera Preset.</summary>
    Task UpdateCameraFormatAsync(RealtimeCameraPreset preset);

    /// <summary>Creates and starts an External caller-owned frame source.</summary>
    Task<RealtimeMediaStream> CreateExternalVideoStreamAsync(IRealtimeExternalVideoSource source,
        VideoFormat? videoFormat = null, CancellationToken cancellationToken = default);

    Task StopExternalVideoStreamAsync();
    Task<bool> GetMicrophoneEnabledAsync();
    Task SetMicrophoneEnabledAsync(bool enabled);
    Task SwitchMicrophoneAsync(string deviceId);
    Task<float> GetRemoteVolumeAsync();
    Task SetRemoteVolumeAsync(float volume);
    Task SetRemoteVideoBeautyAsync(RealtimeVideoBeautyOptions options);

    /// <summary>
    /// Quality levels run from L1 = 1 to L5 = 5. These getters return nullable values, so a null
    /// result is possible as well as a level.
    /// </summary>
    Task<RealtimeQualityLevel?> GetUplinkQualityLevelAsync();
    Task<RealtimeQualityLevel?> GetDownlinkQualityLevelAsync();
    Task SetUplinkQualityLevelAsync(RealtimeQualityLevel level);
    Task SetDownlinkQualityLevelAsync(RealtimeQualityLevel level);

    Task SetStateListenerAsync(Action<RealtimeState>? listener,
        SynchronizationContext? callbackContext = null);

    Task SetMicrophoneLevelListenerAsync(Action<float?>? listener);
    Task SetLaunchTimingListenerAsync(Action<RealtimeLaunchTiming?>? listener);
    Task SetUplinkVideoStatisticsListenerAsync(Action<UplinkVideoStatistics>? listener);
    Task SetDownlinkVideoStatisticsListenerAsync(Action<DownlinkVideoStatistics>? listener);
    Task SetNetworkQualityListenerAsync(Action<RealtimeNetworkQuality>? listener);
    Task SetPerformanceAlarmListenerAsync(Action<RealtimePerformanceAlarm>? listener);
    Task SetRemoteVideoBeautyErrorListenerAsync(Action<AlnoviaException>? listener);
    Task SetRemoteMediaFrameListenerAsync(Action<RealtimeMediaFrame>? listener);

    /// <summary>
    /// ConnectAsync takes a local stream and hands back a RealtimeMediaStream. The first
    /// StartGenerationAsync overload takes no stream at all, while the second both takes and
    /// returns one.
    /// </summary>
    Task<RealtimeMediaStream> ConnectAsync(RealtimeMediaStream localStream,
        CancellationToken cancellationToken = default);

    Task StartGenerationAsync(GenerationContext? context = null, bool faceRestoration = false,
        CancellationToken cancellationToken = default);

    Task<RealtimeMediaStream> StartGenerationAsync(RealtimeMediaStream localStream,
        GenerationContext? context = null, bool faceRestoration = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// One DisconnectAsync overload takes no argument and the other takes a RealtimeReason.
    /// CloseAsync and the inherited DisposeAsync are separate members, so an implementation decides
    /// how the three relate.
    /// </summary>
    Task DisconnectAsync();
    Task DisconnectAsync(RealtimeReason reason);
    Task CloseAsync();
}
