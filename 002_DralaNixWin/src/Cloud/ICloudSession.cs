/*
 * Declares an asynchronously disposable cloud session contract: local and remote frame hubs,
 * events for state strings, statistics, remote PCM audio and device-limit flags, and async calls
 * for preview, connection, persona switching, tier plans and disconnection.
 */
namespace DralaNix.Win.Cloud;

using System;
using System.Threading;
using System.Threading.Tasks;
using DralaNix.Win.Perf;

/// <summary>
/// 云会话契约 —— 本地/远端帧、状态与统计事件、预览与连接控制。
/// </summary>
public interface ICloudSession : IAsyncDisposable {

    FrameHub Local { get; }
    FrameHub Remote { get; }

    event Action<string>?                                   StateChanged;
    event Action<CloudStats>?                               StatsChanged;
    event Action<ReadOnlyMemory<byte>, int, int>?           RemoteAudio;   // (pcm16, sampleRate, channels)
    event Action<bool>?                                     DeviceLimitedChanged;

    /// <summary>A null or empty cameraId opens the system default camera.</summary>
    Task StartPreviewAsync(string? cameraId, bool mirror, CancellationToken ct);
    Task StopPreviewAsync();
    /// <summary>
    /// ConnectAsync takes the camera and mirror settings again, alongside the credentials,
    /// reference image and tier plan, and returns a string.
    /// </summary>
    Task<string> ConnectAsync(string apiKey, bool china, string imagePath, string? cachedReferenceUrl,
                               string? cameraId, bool mirror, TierPlan plan, CancellationToken ct = default);
    Task<string> SwitchPersonaAsync(string imagePath, string? cachedReferenceUrl, CancellationToken ct = default);
    Task ApplyPlanAsync(TierPlan plan);
    Task DisconnectAsync();
}
