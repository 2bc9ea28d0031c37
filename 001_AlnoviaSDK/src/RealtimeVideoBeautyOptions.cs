/*
 * Holds four beauty-filter strengths, checks their range, and copies them into the native options
 * struct; Native does no checking itself, so Validate comes first.
 */
namespace Alnovia.SDK;

public sealed record RealtimeVideoBeautyOptions(
    float Smoothness = 0.0f,
    float Lightening = 0.0f,
    float Sharpness = 0.0f,
    float Redness = 0.0f) {
    public void Validate() {
        // For example, 0 and 1 pass, while 1.5, -0.1 or NaN throw.
        foreach (var value in new[] { Smoothness, Lightening, Sharpness, Redness })
            if (!float.IsFinite(value) || value < 0.0f || value > 1.0f)
                throw new AlnoviaException(AlnoviaErrorCode.InvalidConfiguration, "Beauty strengths must be finite numbers from 0 to 1", 0, 0);
    }

    internal unsafe Interop.alnovia_realtime_video_beauty_options Native => new() {
        struct_size = (uint)sizeof(Interop.alnovia_realtime_video_beauty_options),
        smoothness = Smoothness,
        lightening = Lightening,
        sharpness = Sharpness,
        redness = Redness,
    };
}
