/*
 * Native layouts, field for field (C11, <stdint.h>/<stddef.h>). Every struct below is the same
 * sequential layout with natural alignment; the C# declarations in this file follow this order.
 *
 * typedef struct { uint32_t width; uint32_t height; uint32_t fps; } alnovia_video_format;
 * typedef struct { double width; double height; } alnovia_media_size;
 * typedef struct { double x; double y; } alnovia_point;
 * typedef struct { int64_t value; int32_t timescale; } alnovia_media_time;
 *
 * typedef struct { uint32_t struct_size; uint32_t abi_version; const char* api_key; int32_t environment;
 *                  uint32_t logger_options; uint32_t http_timeout_ms; } alnovia_client_options;
 * typedef struct { uint32_t struct_size; } alnovia_client_config;            (fields not used by the SDK)
 * typedef struct { uint32_t struct_size; } alnovia_realtime_config;          (fields not used by the SDK)
 * typedef struct { uint32_t struct_size; } alnovia_video_mirror_config;      (fields not used by the SDK)
 * typedef struct { uint32_t struct_size; uint32_t abi_version; uint64_t flags; } alnovia_capabilities;
 * typedef struct { uint32_t struct_size; const char* identifier; const char* display_name;
 *                  uint32_t format_count; alnovia_video_format supported_formats[5];
 *                  alnovia_video_format default_camera_format; uint32_t minimum_input_pixels;
 *                  uint32_t maximum_input_pixels; uint32_t input_size_alignment; } alnovia_model_info;
 * typedef struct { uint32_t struct_size; const char* model; int32_t adaptive_quality_enabled; } alnovia_realtime_options;
 * typedef struct { uint32_t struct_size; int32_t level; char category[64]; char message[1024];
 *                  int64_t timestamp_us; uint64_t sequence; } alnovia_log_record;
 * typedef struct { uint32_t struct_size; int32_t minimum_bitrate_kbps; int32_t maximum_bitrate_kbps;
 *                  int32_t preference; } alnovia_encoding_config;
 * typedef struct { uint32_t struct_size; const char* device_id; alnovia_video_format video_format; int32_t mirror;
 *                  int32_t microphone; const char* microphone_device_id; } alnovia_local_camera_options;
 * typedef struct { uint32_t struct_size; int32_t code; int32_t api_code; int32_t http_status;
 *                  char message[1024]; } alnovia_error_info;
 * typedef struct { int32_t type; int32_t state; int32_t code; const char* message; const char* session_id;
 *                  const char* task_id; int32_t direction; int32_t width; int32_t height; int32_t fps;
 *                  int32_t bitrate_kbps; int32_t packet_loss_percent; int32_t quality; int32_t e2e_ms;
 *                  double session_ms; double rtc_join_ms; double publish_ms; double first_frame_ms;
 *                  double total_ms; } alnovia_event;
 * typedef struct { uint32_t struct_size; alnovia_event event; alnovia_error_info error; int32_t reason; } alnovia_event_info;
 * typedef struct { uint32_t struct_size; int32_t uplink_level; int32_t downlink_level; } alnovia_quality_status;
 * typedef struct { uint32_t struct_size; int32_t available; const char* user_id; int32_t width; int32_t height;
 *                  int32_t capture_fps; int32_t encode_fps; int32_t send_fps; int32_t decode_fps;
 *                  int32_t render_fps; int32_t bitrate_kbps; int32_t packet_loss_percent;
 *                  int32_t e2e_ms; } alnovia_video_statistics;
 * typedef struct { uint32_t struct_size; int32_t pixel_format; uint32_t width; uint32_t height; int64_t timestamp_us;
 *                  uint8_t* planes[3]; size_t strides[3]; size_t plane_sizes[3]; } alnovia_video_frame;
 * typedef struct { uint32_t sample_rate; uint32_t channels; uint32_t samples_per_channel; const uint8_t* data;
 *                  size_t data_size; } alnovia_audio_frame;
 * typedef struct { uint32_t struct_size; int32_t type; uint64_t stream_id; int32_t is_discontinuous;
 *                  alnovia_media_time presentation_time; alnovia_media_time duration;
 *                  alnovia_video_frame video; alnovia_audio_frame audio; } alnovia_media_frame_view;
 * typedef struct { uint32_t struct_size; int32_t sample_format; uint32_t sample_rate; uint32_t channels;
 *                  uint32_t samples_per_channel; int64_t timestamp_us; const uint8_t* data;
 *                  size_t data_size; } alnovia_external_audio_frame;
 * typedef struct { uint32_t struct_size; float smoothness; float lightening; float sharpness;
 *                  float redness; } alnovia_realtime_video_beauty_options;
 * typedef struct { uint32_t struct_size; const char* id; const char* name; int32_t is_default; } alnovia_camera_info;
 * typedef struct { uint32_t struct_size; int32_t (*is_cancelled)(void* context); void* context; } alnovia_request_cancellation;
 * typedef struct { uint32_t struct_size; double current_balance; } alnovia_credit_balance;
 * typedef struct { uint32_t struct_size; void* user_data; void (*on_frame)(void* user_data, intptr_t borrowed_frame);
 *                  void (*release)(void* user_data); } alnovia_remote_media_listener;
 * typedef struct { uint32_t struct_size; void* user_data;
 *                  void (*on_error)(void* user_data, const alnovia_error_info* error);
 *                  void (*release)(void* user_data); } alnovia_video_beauty_error_listener;
 * typedef struct { uint32_t struct_size; const char* file_name; const char* content_type;
 *                  int32_t check_image_safety; } alnovia_upload_options;
 * typedef struct { uint32_t struct_size; const char* url; const char* object_key; const char* etag; } alnovia_uploaded_file_info;
 * typedef struct { uint32_t struct_size; int32_t state; uint64_t completed; uint64_t total; } alnovia_transfer_progress;
 * typedef struct { uint32_t struct_size; const char* prompt; const char* reference_path; } alnovia_generation_context;
 * typedef struct { uint32_t struct_size; alnovia_video_format video_format; int32_t has_audio; } alnovia_external_media_config;
 * typedef struct { uint32_t struct_size; const alnovia_point* points; size_t point_count; double view_width;
 *                  double view_height; uint32_t video_width; uint32_t video_height;
 *                  int32_t content_mode; } alnovia_interaction_frame;   (content_mode: 0 Fit, 1 Fill)
 *
 * Disconnect / event reason codes (alnovia_event_info.reason, alnovia_realtime_disconnect_with_reason):
 * enum { ALNOVIA_REASON_NORMAL = 0, ALNOVIA_REASON_ORIENTATION_CHANGED = 1, ALNOVIA_REASON_FAILURE = 2 };
 *
 * All callbacks are cdecl. sizeof on x64: error_info 1040, event 112, event_info 1168, log_record 1112,
 * media_frame_view 184, model_info 112, video_frame 96, video_statistics 56, interaction_frame 56.
 */
using System.Runtime.CompilerServices;

namespace Alnovia.SDK.Interop;

internal unsafe struct alnovia_video_format { public uint width, height, fps; }

internal unsafe struct alnovia_media_size { public double width, height; }

internal unsafe struct alnovia_point { public double x, y; }

internal unsafe struct alnovia_media_time { public long value; public int timescale; }

internal unsafe struct alnovia_client_options
{
    public uint struct_size, abi_version;
    public byte* api_key;
    public int environment;
    public uint logger_options, http_timeout_ms;
}

internal unsafe struct alnovia_client_config { public uint struct_size; }

internal unsafe struct alnovia_realtime_config { public uint struct_size; }

internal unsafe struct alnovia_video_mirror_config { public uint struct_size; }

internal unsafe struct alnovia_capabilities
{
    public uint struct_size, abi_version;
    public ulong flags;
}

internal unsafe struct alnovia_model_info
{
    public uint struct_size;
    public byte* identifier, display_name;
    public uint format_count;
    public alnovia_video_format supported_formats_0, supported_formats_1, supported_formats_2,
        supported_formats_3, supported_formats_4;
    public alnovia_video_format default_camera_format;
    public uint minimum_input_pixels, maximum_input_pixels, input_size_alignment;
}

internal unsafe struct alnovia_realtime_options
{
    public uint struct_size;
    public byte* model;
    public int adaptive_quality_enabled;
}

internal unsafe struct alnovia_log_record
{
    public uint struct_size;
    public int level;
    public CategoryBuffer category;
    public MessageBuffer message;
    public long timestamp_us;
    public ulong sequence;

    [InlineArray(64)]
    public struct CategoryBuffer { public byte FixedElementField; }

    [InlineArray(1024)]
    public struct MessageBuffer { public byte FixedElementField; }
}

internal unsafe struct alnovia_encoding_config
{
    public uint struct_size;
    public int minimum_bitrate_kbps, maximum_bitrate_kbps, preference;
}

internal unsafe struct alnovia_local_camera_options
{
    public uint struct_size;
    public byte* device_id;
    public alnovia_video_format video_format;
    public int mirror, microphone;
    public byte* microphone_device_id;
}

internal unsafe struct alnovia_error_info
{
    public uint struct_size;
    public int code, api_code, http_status;
    public fixed byte message[1024];
}

internal unsafe struct alnovia_event
{
    public int type, state, code;
    public byte* message, session_id, task_id;
    public int direction, width, height, fps, bitrate_kbps, packet_loss_percent, quality, e2e_ms;
    public double session_ms, rtc_join_ms, publish_ms, first_frame_ms, total_ms;
}

internal unsafe struct alnovia_event_info
{
    public uint struct_size;
    public alnovia_event @event;
    public alnovia_error_info error;
    public int reason;
}

internal unsafe struct alnovia_quality_status
{
    public uint struct_size;
    public int uplink_level, downlink_level;
}

internal unsafe struct alnovia_video_statistics
{
    public uint struct_size;
    public int available;
    public byte* user_id;
    public int width, height, capture_fps, encode_fps, send_fps, decode_fps, render_fps,
        bitrate_kbps, packet_loss_percent, e2e_ms;
}

internal unsafe struct alnovia_video_frame
{
    public uint struct_size;
    public int pixel_format;
    public uint width, height;
    public long timestamp_us;
    public byte* planes_0, planes_1, planes_2;
    public nuint strides_0, strides_1, strides_2;
    public nuint plane_sizes_0, plane_sizes_1, plane_sizes_2;
}

internal unsafe struct alnovia_audio_frame
{
    public uint sample_rate, channels, samples_per_channel;
    public byte* data;
    public nuint data_size;
}

internal unsafe struct alnovia_media_frame_view
{
    public uint struct_size;
    public int type;
    public ulong stream_id;
    public int is_discontinuous;
    public alnovia_media_time presentation_time, duration;
    public alnovia_video_frame video;
    public alnovia_audio_frame audio;
}

internal unsafe struct alnovia_external_audio_frame
{
    public uint struct_size;
    public int sample_format;
    public uint sample_rate, channels, samples_per_channel;
    public long timestamp_us;
    public byte* data;
    public nuint data_size;
}

internal unsafe struct alnovia_realtime_video_beauty_options
{
    public uint struct_size;
    public float smoothness, lightening, sharpness, redness;
}

internal unsafe struct alnovia_camera_info
{
    public uint struct_size;
    public byte* id, name;
    public int is_default;
}

internal unsafe struct alnovia_request_cancellation
{
    public uint struct_size;
    public delegate* unmanaged[Cdecl]<void*, int> is_cancelled;
    public void* context;
}

internal unsafe struct alnovia_credit_balance
{
    public uint struct_size;
    public double current_balance;
}

internal unsafe struct alnovia_remote_media_listener
{
    public uint struct_size;
    public void* user_data;
    public delegate* unmanaged[Cdecl]<void*, nint, void> on_frame;
    public delegate* unmanaged[Cdecl]<void*, void> release;
}

internal unsafe struct alnovia_video_beauty_error_listener
{
    public uint struct_size;
    public void* user_data;
    public delegate* unmanaged[Cdecl]<void*, alnovia_error_info*, void> on_error;
    public delegate* unmanaged[Cdecl]<void*, void> release;
}

internal unsafe struct alnovia_upload_options
{
    public uint struct_size;
    public byte* file_name, content_type;
    public int check_image_safety;
}

internal unsafe struct alnovia_uploaded_file_info
{
    public uint struct_size;
    public byte* url, object_key, etag;
}

internal unsafe struct alnovia_transfer_progress
{
    public uint struct_size;
    public int state;
    public ulong completed, total;
}

internal unsafe struct alnovia_generation_context
{
    public uint struct_size;
    public byte* prompt, reference_path;
}

internal unsafe struct alnovia_external_media_config
{
    public uint struct_size;
    public alnovia_video_format video_format;
    public int has_audio;
}

internal unsafe struct alnovia_interaction_frame
{
    public uint struct_size;
    public alnovia_point* points;
    public nuint point_count;
    public double view_width, view_height;
    public uint video_width, video_height;
    public int content_mode;
}

/// <summary>
/// Reason codes shared by alnovia_event_info.reason and alnovia_realtime_disconnect_with_reason.
/// They are int constants, not an enum, because they are matched directly against the int field.
/// </summary>
internal static class RealtimeReasonCode
{
    public const int Normal = 0, OrientationChanged = 1, Failure = 2;
}
