/*
 * Models the realtime connection status handed to callers: a closed set of reasons, a state record
 * built from native events, and performance alarms. RealtimeState.From maps an interop event into
 * these public types, while DisconnectCode maps the other way for the two reasons that can be sent
 * outward.
 */
namespace Alnovia.SDK;

public abstract record RealtimeReason {
    /// <summary>
    /// The private constructor means only nested records can derive, so the reason set stays
    /// closed.
    /// </summary>
    private RealtimeReason() {
    }

    public static RealtimeReason Normal { get; } = new NormalReason();
    public static RealtimeReason OrientationChanged { get; } = new OrientationChangedReason();

    /// <summary>
    /// Failure has no outgoing code, so it falls to the throwing arm.
    /// </summary>
    internal int DisconnectCode => this switch {
        NormalReason => (int)Interop.RealtimeReasonCode.Normal,
        OrientationChangedReason => (int)Interop.RealtimeReasonCode.OrientationChanged,
        _ => throw new ArgumentException("A disconnect reason must be normal or an orientation change."),
    };

    public sealed record Failure(AlnoviaException Error) : RealtimeReason;

    private sealed record NormalReason : RealtimeReason;
    private sealed record OrientationChangedReason : RealtimeReason;
}

public sealed record RealtimeState(
    RealtimeConnectionState ConnectionState,
    string? SessionId = null,
    string? TaskId = null,
    RealtimeReason? Reason = null) {
    /// <summary>
    /// Empty ids become null and unknown reason codes give a null Reason; a Failure code wraps the
    /// event's code, message, API code and HTTP status in an exception.
    /// </summary>
    internal static RealtimeState From(RealtimeEvent item) => new(
        item.State,
        item.SessionId.Length == 0 ? null : item.SessionId,
        item.TaskId.Length == 0 ? null : item.TaskId,
        item.Reason switch {
            Interop.RealtimeReasonCode.Normal => RealtimeReason.Normal,
            Interop.RealtimeReasonCode.OrientationChanged => RealtimeReason.OrientationChanged,
            Interop.RealtimeReasonCode.Failure => new RealtimeReason.Failure(new AlnoviaException(item.Code, item.Message, item.ApiCode, item.HttpStatus)),
            _ => null,
        });
}

public sealed record RealtimePerformanceAlarm(
    RealtimePerformanceStatus Status,
    VideoFormat? SuggestedVideoFormat);
