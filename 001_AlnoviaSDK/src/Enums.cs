/*
 * Public option and status enums for the SDK, plus the internal RealtimeEventType. LogOptions and
 * AlnoviaCapabilities are bit flags meant to be combined with |, while the rest are plain choices.
 * Several of them start at 1, so their default value of 0 matches no named member.
 */
namespace Alnovia.SDK;

public enum LogLanguage { Chinese, English }

[Flags]
public enum LogOptions : uint
{
    None,
    Business = 1 << 0,
    Performance = 1 << 1
}

public enum AlnoviaEnvironment { China, Global }

[Flags]
public enum AlnoviaCapabilities : ulong
{
    /// <summary>
    /// Each capability is a single power of two, so a set such as Rtc | Camera equals 3. Bit 4
    /// (value 16) has no member here.
    /// </summary>
    None = 0,
    Rtc = 1 << 0,
    Camera = 1 << 1,
    NativeWindow = 1 << 2,
    Storage = 1 << 3,
    Trajectory = 1 << 5,
    RemoteMediaOutput = 1 << 6,
    ExternalAudioInput = 1 << 7
}

public enum RealtimeModel { X2_1 = 1, X2_1Flash }
public enum RealtimeQualityLevel { L1 = 1, L2, L3, L4, L5 }
public enum RealtimeNetworkQualityLevel { Unknown, Excellent, Good, Poor, Bad, VeryBad, Down }
public enum RealtimeMediaSource { Camera, External, Video, Image }
public enum RealtimeConnectionState
{
    Idle,
    Ready,
    Connecting,
    Connected,
    Generating,
    Disconnecting,
    Preparing
}

internal enum RealtimeEventType
{
    State = 1,
    Error,
    Statistics,
    Timing,
    Quality,
    Performance,
    MicrophoneLevel,
    NetworkQuality
}

public enum RealtimePerformanceStatus { Limited, Recovered }
public enum RealtimeCameraPreset
{
    Resolution1920x1080,
    Resolution1080x1920,
    Resolution1408x1408,
    Resolution1152x1536,
    Resolution1536x1152,
    Resolution704x1280,
    Resolution1280x704,
    Resolution960x960,
    Resolution1024x768,
    Resolution768x1024
}

public enum CameraPosition { Unspecified, Front, Back }
/// <summary>
/// Every code is negative. This matches NativeError.Check, which treats any negative native result
/// as a failure and passes it on as the exception's code.
/// </summary>
public enum AlnoviaErrorCode
{
    InvalidConfiguration = -1,
    InvalidState = -2,
    NetworkError = -3,
    ApiError = -4,
    RtcError = -5,
    Timeout = -6,
    Cancelled = -7,
    Unsupported = -8,
    InternalError = -9,
    BufferTooSmall = -10,
    MediaError = -11,
    IoError = -12,
    UnsafeImage = -13,
    InvalidApiKey = -14,
    SessionError = -15,
    CameraPermissionDenied = -16,
    MicrophonePermissionDenied = -17,
    UploadError = -18,
    DownloadError = -19
}
