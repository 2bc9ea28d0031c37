/*
 * Copies one native event structure into an immutable managed record, turning numeric type and
 * state codes into enums and native text pointers into managed strings. The reason code and the
 * error details (API code, HTTP status) come from the outer info structure, while the remaining
 * fields come from its nested event.
 */
using System;

using Alnovia.SDK.Interop;

namespace Alnovia.SDK;

/// <summary>
/// Represents a runtime warning, error, lifecycle notification, or
/// statistics sample reported by the native session.
/// </summary>
internal sealed record RealtimeEvent(RealtimeEventType Type, RealtimeConnectionState State, int Code, string? Message, string? SessionId, string? TaskId, int Reason, int ApiCode, int HttpStatus, int Direction, int Width, int Height, int FramesPerSecond, int BitrateKbps, int PacketLossPercent, int Quality, int EndToEndMilliseconds, double SessionMilliseconds, double JoinMilliseconds, double PublishMilliseconds, double FirstFrameMilliseconds, double TotalMilliseconds)
{
    /// <summary>
    /// Numeric fields pass through unchanged, and the enum casts do not validate, so an unknown
    /// native code becomes an unnamed enum value rather than an exception.
    /// </summary>
    internal static unsafe RealtimeEvent From(alnovia_event_info info)
    {
        alnovia_event self = info.@event;
        // When the type code is 1 and the error code is nonzero, the message comes from the error
        // block; otherwise it comes from the event's own message text.
        return new RealtimeEvent(
            (RealtimeEventType)self.type,
            (RealtimeConnectionState)self.state,
            self.code,
            self.type == 1 && info.error.code != 0
                ? NativeError.Text(info.error.message)
                : NativeError.Text(self.message),
            NativeError.Text(self.session_id),
            NativeError.Text(self.task_id),
            info.reason,
            info.error.api_code,
            info.error.http_status,
            self.direction,
            self.width,
            self.height,
            self.fps,
            self.bitrate_kbps,
            self.packet_loss_percent,
            self.quality,
            self.e2e_ms,
            self.session_ms,
            self.rtc_join_ms,
            self.publish_ms,
            self.first_frame_ms,
            self.total_ms);
    }
}
