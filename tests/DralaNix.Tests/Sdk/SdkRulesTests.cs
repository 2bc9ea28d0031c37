/*
 * Checks SDK value rules that need no native library. These cover how VideoFormat writes its
 * bitrate bounds into the native struct and reads them back, how GenerationContext trims its text,
 * and how AlnoviaException maps raw results to codes. They also cover which reasons can be
 * disconnect codes, how native event records become states and failure reasons, and the allowed
 * range of beauty strengths. The native structs are built directly in the tests and fed to the
 * converters.
 */
using System.Text;
using Alnovia.SDK;
using Alnovia.SDK.Interop;
using Xunit;

namespace DralaNix.Tests;

/// <summary>SDK rules that hold without the native library.</summary>
public class SdkRulesTests
{
    [Theory]
    [InlineData(null, null, -1, 0)]
    [InlineData(0, 800, 0, 800)]
    public void NativeEncoding_uses_sentinels_for_missing_bounds_and_WithEncoding_reverses_them(
        int? min, int? max, int nativeMin, int nativeMax)
    {
        // A missing minimum becomes -1 and a missing maximum 0, while an explicit 0 and 800 pass
        // through unchanged; MaintainQuality is written as preference 2.
        var format = new VideoFormat(1280, 720, 30, min, max, EncodingPreference.MaintainQuality);
        var native = format.NativeEncoding;
        Assert.Equal((nativeMin, nativeMax, 2), (native.minimum_bitrate_kbps, native.maximum_bitrate_kbps, native.preference));
        Assert.Equal(format, new VideoFormat(1280, 720).WithEncoding(native));
    }

    /// <summary>
    /// A minimum of -1 or a maximum of 0 is rejected with ArgumentOutOfRangeException.
    /// </summary>
    [Theory]
    [InlineData(-1, null)]
    [InlineData(null, 0)]
    public void NativeEncoding_rejects_negative_minimum_and_non_positive_maximum(int? min, int? max)
        => Assert.Throws<ArgumentOutOfRangeException>(() => new VideoFormat(640, 480, 30, min, max).NativeEncoding);

    /// <summary>
    /// Zero-width spaces are trimmed like whitespace at both ends, including before a trailing
    /// newline. A reference that is blank after trimming becomes null; otherwise it is trimmed.
    /// </summary>
    [Theory]
    [InlineData("\u200B  make it blue \u200B\n", " \u200B\t", "make it blue", null)]
    [InlineData("p", "  /tmp/ref.png\u200B", "p", "/tmp/ref.png")]
    public void GenerationContext_trims_zero_width_space_and_drops_blank_reference(
        string prompt, string reference, string expectedPrompt, string? expectedReference)
    {
        var context = new GenerationContext(prompt, reference);
        Assert.Equal(expectedPrompt, context.Prompt);
        Assert.Equal(expectedReference, context.ReferencePath);
    }

    [Theory]
    [InlineData(-7, AlnoviaErrorCode.Cancelled)]
    [InlineData(-19, AlnoviaErrorCode.DownloadError)]
    [InlineData(-42, AlnoviaErrorCode.InternalError)]
    [InlineData(3, AlnoviaErrorCode.InternalError)]
    public void Exception_maps_known_codes_and_keeps_the_raw_result(int result, AlnoviaErrorCode code)
    {
        // -7 and -19 map to their own codes, and other negative or positive results fall back to
        // InternalError. The raw result, API code and HTTP status are kept unchanged.
        var error = new AlnoviaException(result, "m", 7, 503);
        Assert.Equal((code, result, 7, 503), (error.Code, error.Result, error.ApiCode, error.HttpStatus));
    }

    [Fact]
    public void Only_normal_and_orientation_change_are_disconnect_codes()
    {
        // Only Normal and OrientationChanged convert to a disconnect code; asking a Failure for
        // one throws ArgumentException.
        Assert.Equal(RealtimeReasonCode.Normal, RealtimeReason.Normal.DisconnectCode);
        Assert.Equal(RealtimeReasonCode.OrientationChanged, RealtimeReason.OrientationChanged.DisconnectCode);
        var failure = new RealtimeReason.Failure(new AlnoviaException(AlnoviaErrorCode.RtcError, "x"));
        Assert.Throws<ArgumentException>(() => failure.DisconnectCode);
    }

    [Theory]
    [InlineData(RealtimeReasonCode.Normal, "Normal")]
    [InlineData(RealtimeReasonCode.OrientationChanged, "OrientationChanged")]
    [InlineData(99, null)]
    public void State_event_reason_codes_map_to_reasons(int reason, string? expected)
    {
        // An unknown reason such as 99 yields no reason at all, and a state built from an event
        // alone has no session id.
        var state = RealtimeState.From(RealtimeEvent.From(new alnovia_event_info { reason = reason, @event = { type = 1 } }));
        Assert.Equal(expected switch
        {
            "Normal" => RealtimeReason.Normal,
            "OrientationChanged" => RealtimeReason.OrientationChanged,
            _ => null,
        }, state.Reason);
        Assert.Null(state.SessionId);
    }

    [Theory]
    [InlineData(1, -5, "from error")]   // state event with an error attached: the error text wins
    [InlineData(1, 0, "from event")]
    [InlineData(2, -5, "from event")]
    public unsafe void Failure_state_takes_error_text_only_for_state_events_with_an_error(int type, int errorCode, string expected)
    {
        fixed (byte* eventText = "from event\0"u8)
        {
            // The event message points to a pinned null-terminated UTF-8 buffer, while the error
            // message is a fixed 1024-byte field written in place. Whichever text wins, the
            // failure carries RtcError, API code 40001 and HTTP status 401.
            var info = new alnovia_event_info { reason = RealtimeReasonCode.Failure };
            info.@event = new alnovia_event { type = type, state = 0, code = -5, message = eventText };
            info.error.code = errorCode;
            info.error.api_code = 40001;
            info.error.http_status = 401;
            Encoding.UTF8.GetBytes("from error\0", new Span<byte>(info.error.message, 1024));
            var item = RealtimeEvent.From(info);
            Assert.Equal(expected, item.Message);
            var failure = Assert.IsType<RealtimeReason.Failure>(RealtimeState.From(item).Reason);
            Assert.Equal((AlnoviaErrorCode.RtcError, expected, 40001, 401),
                (failure.Error.Code, failure.Error.Message, failure.Error.ApiCode, failure.Error.HttpStatus));
        }
    }

    [Theory]
    [InlineData(float.NaN)]
    [InlineData(1.01f)]
    [InlineData(-0.01f)]
    public void Beauty_strengths_outside_zero_to_one_are_rejected(float value)
    {
        // NaN is rejected along with values just outside 0 to 1, and each is reported as
        // InvalidConfiguration.
        var error = Assert.Throws<AlnoviaException>(() => new RealtimeVideoBeautyOptions(Redness: value).Validate());
        Assert.Equal(AlnoviaErrorCode.InvalidConfiguration, error.Code);
    }
}
