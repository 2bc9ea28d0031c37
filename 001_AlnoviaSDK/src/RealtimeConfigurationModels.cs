using System;

namespace Alnovia.SDK;

/// <summary>
/// Selects a microphone source or omits it from the launch configuration.
/// </summary>
public sealed record RealtimeMicrophone
{
    /// <summary>
    /// The constructor is private, so instances come only from SystemDefault, Disabled or Device,
    /// and a disabled microphone never carries a device identifier.
    /// </summary>
    private RealtimeMicrophone(string? deviceId, bool enabled)
    {
        DeviceId = deviceId;
        IsEnabled = enabled;
    }

    /// <summary>Gets the device identifier, or <see langword="null"/> to use the system default.</summary>
    public string? DeviceId { get; }

    /// <summary>Gets a value indicating whether the microphone is active.</summary>
    public bool IsEnabled { get; }

    /// <summary>Gets the system default microphone.</summary>
    public static RealtimeMicrophone SystemDefault { get; } = new(null, true);

    /// <summary>Gets a microphone configuration with no input device.</summary>
    public static RealtimeMicrophone Disabled { get; } = new(null, false);

    /// <summary>Creates a configuration that uses the specified microphone.</summary>
    /// <param name="deviceId">The device identifier returned by enumeration.</param>
    /// <returns>A new microphone source configuration.</returns>
    public static RealtimeMicrophone Device(string deviceId)
    {
        // Null, empty and whitespace identifiers are rejected, so a null DeviceId on an enabled
        // microphone always means the system default.
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        return new(deviceId, true);
    }
}

/// <summary>
/// Every phase is nullable, so an unreported phase can be told apart from a phase that took zero
/// milliseconds.
/// </summary>
public sealed record RealtimeLaunchTiming(double? SessionMilliseconds, double? RtcJoinMilliseconds, double? PublishMilliseconds, double? FirstFrameMilliseconds, double? TotalMilliseconds);

/// <summary>
/// Uplink and Downlink are reported separately, so one direction can degrade while the other stays
/// good.
/// </summary>
public sealed record RealtimeNetworkQuality(RealtimeNetworkQualityLevel Uplink, RealtimeNetworkQualityLevel Downlink);
