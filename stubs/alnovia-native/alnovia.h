/* Stand-in for the engine's native library AlnoviaSDK (not the real engine): the C declarations the
 * C# SDK binds to (copied from 001_AlnoviaSDK/src/Interop/NativeStructs.cs) plus what the stand-in's
 * own files share. */
#ifndef ALNOVIA_STAND_IN_H
#define ALNOVIA_STAND_IN_H
#include <stddef.h>
#include <stdint.h>
#include <pthread.h>
#define API __attribute__((visibility("default")))

typedef struct { uint32_t width; uint32_t height; uint32_t fps; } alnovia_video_format;
typedef struct { double width; double height; } alnovia_media_size;
typedef struct { double x; double y; } alnovia_point;
typedef struct { int64_t value; int32_t timescale; } alnovia_media_time;

typedef struct { uint32_t struct_size; uint32_t abi_version; const char* api_key; int32_t environment;
                 uint32_t logger_options; uint32_t http_timeout_ms; } alnovia_client_options;
typedef struct { uint32_t struct_size; uint32_t abi_version; uint64_t flags; } alnovia_capabilities;
typedef struct { uint32_t struct_size; const char* identifier; const char* display_name;
                 uint32_t format_count; alnovia_video_format supported_formats[5];
                 alnovia_video_format default_camera_format; uint32_t minimum_input_pixels;
                 uint32_t maximum_input_pixels; uint32_t input_size_alignment; } alnovia_model_info;
typedef struct { uint32_t struct_size; const char* model; int32_t adaptive_quality_enabled; } alnovia_realtime_options;
typedef struct { uint32_t struct_size; int32_t level; char category[64]; char message[1024];
                 int64_t timestamp_us; uint64_t sequence; } alnovia_log_record;
typedef struct { uint32_t struct_size; int32_t minimum_bitrate_kbps; int32_t maximum_bitrate_kbps;
                 int32_t preference; } alnovia_encoding_config;
typedef struct { uint32_t struct_size; const char* device_id; alnovia_video_format video_format; int32_t mirror;
                 int32_t microphone; const char* microphone_device_id; } alnovia_local_camera_options;
typedef struct { uint32_t struct_size; int32_t code; int32_t api_code; int32_t http_status;
                 char message[1024]; } alnovia_error_info;
typedef struct { int32_t type; int32_t state; int32_t code; const char* message; const char* session_id;
                 const char* task_id; int32_t direction; int32_t width; int32_t height; int32_t fps;
                 int32_t bitrate_kbps; int32_t packet_loss_percent; int32_t quality; int32_t e2e_ms;
                 double session_ms; double rtc_join_ms; double publish_ms; double first_frame_ms;
                 double total_ms; } alnovia_event;
typedef struct { uint32_t struct_size; alnovia_event event; alnovia_error_info error; int32_t reason; } alnovia_event_info;
typedef struct { uint32_t struct_size; int32_t uplink_level; int32_t downlink_level; } alnovia_quality_status;
typedef struct { uint32_t struct_size; int32_t available; const char* user_id; int32_t width; int32_t height;
                 int32_t capture_fps; int32_t encode_fps; int32_t send_fps; int32_t decode_fps;
                 int32_t render_fps; int32_t bitrate_kbps; int32_t packet_loss_percent;
                 int32_t e2e_ms; } alnovia_video_statistics;
typedef struct { uint32_t struct_size; int32_t pixel_format; uint32_t width; uint32_t height; int64_t timestamp_us;
                 uint8_t* planes[3]; size_t strides[3]; size_t plane_sizes[3]; } alnovia_video_frame;
typedef struct { uint32_t sample_rate; uint32_t channels; uint32_t samples_per_channel; const uint8_t* data;
                 size_t data_size; } alnovia_audio_frame;
typedef struct { uint32_t struct_size; int32_t type; uint64_t stream_id; int32_t is_discontinuous;
                 alnovia_media_time presentation_time; alnovia_media_time duration;
                 alnovia_video_frame video; alnovia_audio_frame audio; } alnovia_media_frame_view;
typedef struct { uint32_t struct_size; int32_t sample_format; uint32_t sample_rate; uint32_t channels;
                 uint32_t samples_per_channel; int64_t timestamp_us; const uint8_t* data;
                 size_t data_size; } alnovia_external_audio_frame;
typedef struct { uint32_t struct_size; float smoothness; float lightening; float sharpness;
                 float redness; } alnovia_realtime_video_beauty_options;
typedef struct { uint32_t struct_size; const char* id; const char* name; int32_t is_default; } alnovia_camera_info;
typedef struct { uint32_t struct_size; int32_t (*is_cancelled)(void* context); void* context; } alnovia_request_cancellation;
typedef struct { uint32_t struct_size; double current_balance; } alnovia_credit_balance;
typedef struct { uint32_t struct_size; void* user_data; void (*on_frame)(void* user_data, intptr_t borrowed_frame);
                 void (*release)(void* user_data); } alnovia_remote_media_listener;
typedef struct { uint32_t struct_size; void* user_data;
                 void (*on_error)(void* user_data, const alnovia_error_info* error);
                 void (*release)(void* user_data); } alnovia_video_beauty_error_listener;
typedef struct { uint32_t struct_size; const char* file_name; const char* content_type;
                 int32_t check_image_safety; } alnovia_upload_options;
typedef struct { uint32_t struct_size; const char* url; const char* object_key; const char* etag; } alnovia_uploaded_file_info;
typedef struct { uint32_t struct_size; const char* prompt; const char* reference_path; } alnovia_generation_context;
typedef struct { uint32_t struct_size; alnovia_video_format video_format; int32_t has_audio; } alnovia_external_media_config;
typedef struct { uint32_t struct_size; const alnovia_point* points; size_t point_count; double view_width;
                 double view_height; uint32_t video_width; uint32_t video_height;
                 int32_t content_mode; } alnovia_interaction_frame;


enum { ALNOVIA_REASON_NORMAL = 0, ALNOVIA_REASON_ORIENTATION_CHANGED = 1, ALNOVIA_REASON_FAILURE = 2 };
enum { E_CONFIG = -1, E_STATE = -2, E_API = -4, E_CANCELLED = -7, E_UNSUPPORTED = -8, E_BUFFER = -10,
       E_MEDIA = -11, E_IO = -12, E_UNSAFE = -13, E_API_KEY = -14, E_DOWNLOAD = -19 };
enum { PIX_BGRA = 1, PIX_NV12 = 2, PIX_I420 = 3 };
enum { LOG_BUSINESS = 1, LOG_PERFORMANCE = 2 };

/* A model the stand-in knows: its formats, limits and alignment. */
typedef struct { const char *id, *name; alnovia_video_format formats[5], camera; uint32_t min_px, max_px, align; } model_t;
const model_t *model_find(const char *id);

/* A refcounted frame: video (any pixel format) or PCM16 audio; one object behind frame and media frame handles. */
typedef struct frame {
    uint32_t magic; int refs; int type; int mirrored; int discontinuous; uint64_t stream_id;
    alnovia_video_frame v; alnovia_audio_frame a; alnovia_media_time pts, dur; int64_t at; uint8_t data[];
} frame_t;
frame_t *frame_new(int pixel_format, uint32_t w, uint32_t h);
frame_t *audio_new(uint32_t rate, uint32_t channels, uint32_t samples);
frame_t *frame_ref(frame_t *f);
void frame_unref(frame_t *f);
/* Fills a video frame from an RGB source function, converting to its pixel format. */
typedef void (*rgb_fn)(void *ctx, uint32_t x, uint32_t y, uint8_t rgb[3]);
void frame_fill(frame_t *f, rgb_fn fn, void *ctx);
void frame_rgb(const frame_t *f, uint32_t x, uint32_t y, uint8_t rgb[3]);

/* Stand-in devices: cameras deliver their own pixel format, microphones a tone of their own. */
typedef struct { const char *id, *name; int position, pixel_format, tone_hz; double gain; } device_t;
extern const device_t cameras[3], microphones[2];
int device_index(int microphone, const char *id); /* NULL = the default device; -1 when unknown */
void gen_size(const model_t *m, double *w, double *h);
int client_valid(intptr_t client);

void *handle_of(intptr_t h, uint32_t magic); /* the object behind a handle whose first field is magic, or NULL */
int fail(int code, int http_status, const char *fmt, ...);
void logf_(int category, int level, const char *fmt, ...);
int64_t now_us(void);
uint64_t fnv(const void *data, size_t n, uint64_t h);
int image_kind(const uint8_t *d, size_t n); /* 0 when not PNG/JPEG/BMP/WebP */
int object_lookup(const char *url_or_key, uint8_t **data, size_t *n); /* copy of a stored upload */
#define NEED(p) if (!(p)) return fail(E_CONFIG, 0, #p " is null")
#define FNV0 1469598103934665603ULL
#define CHECK_SIZE(p) do { if (!(p)) return fail(E_CONFIG, 0, "%s is null", #p); \
    if ((p)->struct_size < sizeof(*(p))) return fail(E_BUFFER, 0, "%s.struct_size %u is below %zu", #p, (p)->struct_size, sizeof(*(p))); } while (0)
#endif
