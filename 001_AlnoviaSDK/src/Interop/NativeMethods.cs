/*
 * Binds the exported C functions of the native AlnoviaSDK library to static partial methods that
 * the LibraryImport source generator completes with call stubs, each declared with the cdecl
 * calling convention. Every parameter is a primitive, an nint handle, a raw pointer or an
 * unmanaged function pointer, so the stubs pass values through unchanged, and the caller must pin
 * buffers and keep them alive for the call. Most functions return an int status and write their
 * results through caller-supplied pointers. Handles written through out parameters, such as the
 * client and realtime handles, are passed as the first argument of later calls.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Alnovia.SDK.Interop;

internal static partial class NativeMethods
{
    /// <summary>
    /// The LibraryImport attributes below spell the library name as their own literal instead of
    /// referring to this constant, so renaming the library means changing every attribute as well.
    /// The runtime resolves the bare name with the platform's usual probing, such as a .dll on
    /// Windows or a lib-prefixed .so or .dylib elsewhere.
    /// </summary>
    internal const string Library = "AlnoviaSDK";

    /// <summary>
    /// The unsafe modifier is needed because the signature takes raw pointers. Both model and info
    /// go to native code as bare addresses, so model must point to memory that stays fixed for the
    /// call, and info must point to a writable caller struct, typically a local taken with the
    /// address-of operator. Cdecl matters mainly on 32-bit x86, where a mismatch with the export's
    /// convention corrupts the stack.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_model_get_info(byte* model, alnovia_model_info* info);

    /// <summary>
    /// options is read through a pointer and the new handle is written to out_client. The generated
    /// stub copies nothing back, so the caller reads the handle directly from the variable whose
    /// address it passed.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_client_create_with_options(
        alnovia_client_options* options,
        nint* out_client);

    /// <summary>
    /// client is a handle of the kind the client creation functions write out. The config struct
    /// and out_realtime both live in storage that the caller owns.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_create_with_config(
        nint client,
        alnovia_realtime_config* config,
        nint* out_realtime);

    /// <summary>
    /// This has the same client and out_realtime shape as the config variant above and differs only
    /// in the struct it reads. The two struct types are not interchangeable even though both travel
    /// as raw pointers, because the native side reads each by its own layout.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_create_with_options(
        nint client,
        alnovia_realtime_options* options,
        nint* out_realtime);

    /// <summary>
    /// This is the structured counterpart to alnovia_last_error. It fills a caller-owned
    /// alnovia_error_info, so it needs no release call.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_last_error_info(alnovia_error_info* info);

    /// <summary>
    /// This fills an alnovia_event_info, the same struct type that alnovia_realtime_poll_event_info
    /// fills, so one local type can serve both the current-state read and the event reads.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_get_state_info(
        nint realtime,
        alnovia_event_info* info);

    /// <summary>
    /// The signature carries no array or count, so one call yields at most one record in the
    /// caller's struct.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_poll_event_info(
        nint realtime,
        alnovia_event_info* info);

    /// <summary>
    /// reason is a plain int, so any enum a caller uses for it must be cast and must keep the
    /// numeric values the native library expects. No unsafe modifier is needed because nothing here
    /// is a pointer.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial int alnovia_realtime_disconnect_with_reason(
        nint realtime,
        int reason);

    /// <summary>
    /// message is a raw byte pointer passed alongside three int codes. A managed string has to be
    /// encoded to a byte buffer and pinned, for example with fixed over the encoded array, before
    /// its address can be passed.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_disconnect_with_error(
        nint realtime,
        int code,
        byte* message,
        int api_code,
        int http_status);

    /// <summary>
    /// format points at a caller-owned alnovia_video_format. alnovia_realtime_get_camera_format
    /// writes the same struct type, so a value read there can be changed and handed back here.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_update_camera_format(
        nint realtime,
        alnovia_video_format* format);

    /// <summary>
    /// The preset form passes a bare int instead of a format struct.
    /// alnovia_realtime_get_camera_format returns both a format and a preset int, so a caller can
    /// read back either representation.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial int alnovia_realtime_update_camera_preset(
        nint realtime,
        int preset);

    /// <summary>
    /// Two out pointers are filled in one call: format receives the struct and preset receives the
    /// int. Both must point to writable caller storage.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_get_camera_format(
        nint realtime,
        alnovia_video_format* format,
        int* preset);

    /// <summary>
    /// level is an int rather than a typed enum, so the caller chooses the numeric value. The
    /// downlink function below has the identical shape.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial int alnovia_realtime_set_uplink_quality_level(
        nint realtime,
        int level);

    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial int alnovia_realtime_set_downlink_quality_level(
        nint realtime,
        int level);

    /// <summary>
    /// This submits an interaction frame by pointer with no mirroring argument. The view and stream
    /// variants below add a mirrored int, and the stream variant also adds a remote revision.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_submit_interaction(
        nint realtime,
        alnovia_interaction_frame* frame);

    /// <summary>
    /// mirrored is an int rather than a bool so the signature stays blittable. LibraryImport would
    /// otherwise require an explicit marshalling rule for a bool parameter.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_submit_interaction_view(
        nint realtime,
        alnovia_interaction_frame* frame,
        int mirrored);

    /// <summary>
    /// remote_revision is a ulong passed by value. alnovia_realtime_connect_stream and the
    /// generation stream functions each write a ulong remote_revision, which gives a caller a value
    /// of the matching type.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_submit_stream_interaction(
        nint realtime,
        ulong remote_revision,
        alnovia_interaction_frame* frame,
        int mirrored);

    /// <summary>
    /// points and capacity describe a caller buffer, and count is written back. Native code sees
    /// only the pointer and the capacity, so capacity must not exceed the number of alnovia_point
    /// elements actually allocated behind points. Both sizes are nuint, so a managed int length
    /// needs a cast, for example (nuint)buffer.Length.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_get_trajectory(
        nint realtime,
        alnovia_point* points,
        nuint capacity,
        nuint* count);

    /// <summary>
    /// window is a raw pointer, so a window handle held as nint must be cast, as in (void*)handle.
    /// content_mode is a bare int whose values come from the native definitions.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_render_window(
        nint realtime,
        nint frame,
        void* window,
        int content_mode);

    /// <summary>
    /// This returns a raw byte pointer rather than a managed string, so the generated stub does no
    /// conversion and takes no ownership of the bytes.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial byte* alnovia_version();

    /// <summary>
    /// Like alnovia_version, this takes no arguments and returns a raw byte pointer. The
    /// alnovia_last_error_info form above writes into a caller struct instead.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial byte* alnovia_last_error();

    /// <summary>
    /// options is a uint bit set and language is an int. alnovia_logger_get_config reads back the
    /// same pair.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial int alnovia_logger_configure(
        uint options,
        int language);

    /// <summary>
    /// The uint and int locals whose addresses are passed here have the same types that
    /// alnovia_logger_configure takes by value. A value read here can therefore be modified and
    /// passed back.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_logger_get_config(
        uint* options,
        int* language);

    /// <summary>
    /// This fills one caller-owned alnovia_log_record per call, following the same polling shape as
    /// the realtime event functions.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_logger_poll(
        alnovia_log_record* record);

    /// <summary>
    /// config is read through a pointer and the client handle is written through out_client.
    /// alnovia_client_create_with_options above takes an alnovia_client_options struct instead and
    /// writes the same kind of handle.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_client_create(
        alnovia_client_config* config,
        nint* out_client);

    /// <summary>
    /// The handle is passed by value, so the managed variable keeps its old value after this call.
    /// The caller has to clear that variable itself to avoid passing it again. Returning void, the
    /// call reports no status.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial void alnovia_client_destroy(nint client);

    /// <summary>
    /// available is an int out value rather than a bool, which keeps the signature blittable. The
    /// caller reads it from the local whose address it passed.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_client_has_rtc(
        nint client,
        int* available);

    /// <summary>
    /// capabilities points at a caller-owned struct that the call fills.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_client_get_capabilities(
        nint client,
        alnovia_capabilities* capabilities);

    /// <summary>
    /// This writes a list handle through out_list. The count, get, get_position and release
    /// functions below take the same kind of nint as their list argument.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_client_list_cameras(
        nint client,
        nint* out_list);

    /// <summary>
    /// This and the microphone variant take no client or realtime handle, only an out pointer for
    /// the device list.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_media_list_cameras(nint* devices);

    /// <summary>
    /// This has the same shape as alnovia_media_list_cameras. Realtime-scoped camera and microphone
    /// listings appear further down and take a realtime handle first.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_media_list_microphones(
        nint* devices);

    /// <summary>
    /// The count comes back as nuint. Indices passed to alnovia_camera_list_get and get_position
    /// are nuint as well, so casting through int can truncate on very large values.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial nuint alnovia_camera_list_count(nint list);

    /// <summary>
    /// index is nuint, so a managed int loop variable needs a cast for each call. info points at
    /// caller-owned storage that the call fills for that index.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_camera_list_get(
        nint list,
        nuint index,
        alnovia_camera_info* info);

    /// <summary>
    /// The position comes back through an int pointer for the same kind of nuint index that
    /// alnovia_camera_list_get takes.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_camera_list_get_position(
        nint list,
        nuint index,
        int* position);

    /// <summary>
    /// Count, get and get_position all read through the list handle this call ends. Calls to them
    /// must therefore come first, and the handle is not used afterwards.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial void alnovia_camera_list_release(nint list);

    /// <summary>
    /// The minimal creation form takes only the client handle and writes the realtime handle. The
    /// config and options forms above carry extra settings through a struct.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_create(
        nint client,
        nint* out_realtime);

    /// <summary>
    /// Unlike alnovia_realtime_disconnect and alnovia_realtime_close, which return an int status,
    /// this returns void. Nothing tells the caller whether destruction succeeded.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial void alnovia_realtime_destroy(nint realtime);

    /// <summary>
    /// format points at an alnovia_video_format that the caller provides. Unlike the bind_external
    /// and create_external_video_stream functions further down, no sink handle is written here.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_prepare_external(
        nint realtime,
        alnovia_video_format* format);

    /// <summary>
    /// options points at an alnovia_local_camera_options struct. The _with_encoding and _preview
    /// variants further down take the same struct, and the _with_encoding variant adds an encoding
    /// config pointer.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_create_local_camera_stream(
        nint realtime,
        alnovia_local_camera_options* options);

    /// <summary>
    /// device_id is a raw byte pointer. A managed string has to be encoded to bytes and pinned for
    /// the call, and any terminator the native side expects must be present in that buffer.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_switch_camera(
        nint realtime,
        byte* device_id);

    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial int alnovia_realtime_stop_media(nint realtime);

    /// <summary>
    /// use_microphone is an int flag rather than a bool, so no bool marshalling rule is needed.
    /// alnovia_realtime_start takes the same flag together with a generation context.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial int alnovia_realtime_connect(
        nint realtime,
        int use_microphone);

    /// <summary>
    /// context points at an alnovia_generation_context. The same struct type is passed to
    /// alnovia_realtime_start, alnovia_realtime_update and the generation stream functions.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_generate(
        nint realtime,
        alnovia_generation_context* context);

    /// <summary>
    /// This fills an alnovia_event, the struct that alnovia_realtime_poll_event writes.
    /// get_state_info and poll_event_info use alnovia_event_info instead, so the two families need
    /// different locals.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_get_state(
        nint realtime,
        alnovia_event* state);

    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_get_format(
        nint realtime,
        alnovia_video_format* format);

    /// <summary>
    /// The volume comes back as a float through a pointer. alnovia_realtime_set_remote_volume
    /// passes the same float by value.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_get_remote_volume(
        nint realtime,
        float* volume);

    /// <summary>
    /// config points at an alnovia_encoding_config. alnovia_realtime_get_encoding fills the same
    /// struct type, so a value read there can be edited and passed back.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_set_encoding(
        nint realtime,
        alnovia_encoding_config* config);

    /// <summary>
    /// The set and get functions share alnovia_video_mirror_config. The set call takes a filled
    /// struct, and the get call takes a struct to fill.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_set_video_mirror(
        nint realtime,
        alnovia_video_mirror_config* config);

    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_get_video_mirror(
        nint realtime,
        alnovia_video_mirror_config* config);

    /// <summary>
    /// enabled is an int flag for the same blittability reason as the other flags in this class.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial int alnovia_realtime_set_adaptive_quality(
        nint realtime,
        int enabled);

    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_get_quality(
        nint realtime,
        alnovia_quality_status* quality);

    /// <summary>
    /// This combines a generation context and the use_microphone flag in one call.
    /// alnovia_realtime_generate and alnovia_realtime_connect take these two inputs separately.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_start(
        nint realtime,
        alnovia_generation_context* context,
        int use_microphone);

    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_update(
        nint realtime,
        alnovia_generation_context* context);

    /// <summary>
    /// Disconnect and close each take only the handle and return an int status. The _with_reason
    /// and _with_error forms above pass extra detail.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial int alnovia_realtime_disconnect(nint realtime);

    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial int alnovia_realtime_close(nint realtime);

    /// <summary>
    /// requesting is an int out value. alnovia_external_frame_sink_is_requesting_frames has the
    /// same shape for a sink handle.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_is_requesting_frames(
        nint realtime,
        int* requesting);

    /// <summary>
    /// frame points at an alnovia_video_frame that the caller fills. Any pointers the struct holds
    /// must stay valid for the duration of the call, because the stub does not copy what they
    /// reference.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_push_video_frame(
        nint realtime,
        alnovia_video_frame* frame);

    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial int alnovia_realtime_set_remote_volume(
        nint realtime,
        float volume);

    /// <summary>
    /// Events are polled rather than pushed, and each call fills one caller-owned alnovia_event.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_poll_event(
        nint realtime,
        alnovia_event* out_event);

    /// <summary>
    /// This writes a frame handle through out_frame. Its pixel view is read separately with
    /// alnovia_frame_get_view into a caller struct.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_acquire_frame(
        nint realtime,
        nint* out_frame);

    /// <summary>
    /// This writes the local stream revision as a ulong. connect_stream, start_generation_stream
    /// and complete_camera_preview take ulong revisions, so this supplies a value of that type.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int
        alnovia_realtime_get_local_stream_revision(
            nint realtime,
            ulong* revision);

    /// <summary>
    /// The local revision goes in by value and the remote revision comes back through a pointer.
    /// Both are ulong, so a caller can keep them in ulong locals without conversion.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_connect_stream(
        nint realtime,
        ulong local_revision,
        ulong* remote_revision);

    /// <summary>
    /// face_restoration is an int flag. The context pointer and the pair of revisions follow the
    /// same pattern as alnovia_realtime_connect_stream.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_start_generation_stream(
        nint realtime,
        ulong local_revision,
        alnovia_generation_context* context,
        int face_restoration,
        ulong* remote_revision);

    /// <summary>
    /// cancel is an unmanaged cdecl function pointer that takes an nint and returns an int. A
    /// managed callback for it must be a static method marked UnmanagedCallersOnly with
    /// CallConvCdecl, whose address is taken with the &amp; operator. Such a method captures
    /// nothing, so any managed state must reach native code through user_data as a raw pointer, for
    /// example a GCHandle converted to a pointer, and that handle must stay allocated until the
    /// call returns. An exception that escapes the callback terminates the process, so the callback
    /// must catch its own exceptions.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int
        alnovia_realtime_connect_stream_cancellable(
            nint realtime,
            ulong local_revision,
            ulong* remote_revision,
            delegate* unmanaged[Cdecl]<nint, int> cancel,
            void* user_data);

    /// <summary>
    /// update_only is one more int flag on top of the generation stream parameters. The cancel
    /// callback and user_data follow the same rules as in
    /// alnovia_realtime_connect_stream_cancellable.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int
        alnovia_realtime_start_generation_cancellable(
            nint realtime,
            ulong local_revision,
            alnovia_generation_context* context,
            int face_restoration,
            ulong* remote_revision,
            int update_only,
            delegate* unmanaged[Cdecl]<nint, int> cancel,
            void* user_data);

    /// <summary>
    /// This is alnovia_realtime_create_local_camera_stream with an extra alnovia_encoding_config
    /// pointer, the struct that set_encoding and get_encoding also use.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int
        alnovia_realtime_create_local_camera_stream_with_encoding(
            nint realtime,
            alnovia_local_camera_options* options,
            alnovia_encoding_config* encoding);

    /// <summary>
    /// format and encoding are both caller-owned input structs passed by pointer.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int
        alnovia_realtime_update_camera_format_with_encoding(
            nint realtime,
            alnovia_video_format* format,
            alnovia_encoding_config* encoding);

    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_get_encoding(
        nint realtime,
        alnovia_encoding_config* encoding);

    /// <summary>
    /// processing_format is an input and resolved_format is an output. The sink handle written here
    /// is released with alnovia_external_frame_sink_release.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int
        alnovia_realtime_create_external_video_stream_with_encoding(
            nint realtime,
            alnovia_external_media_config* source,
            alnovia_video_format* processing_format,
            alnovia_video_format* resolved_format,
            nint* sink,
            alnovia_encoding_config* encoding);

    /// <summary>
    /// local is an int flag and revision is a ulong passed by value. The frame handle comes back
    /// through the frame pointer.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_acquire_stream_frame(
        nint realtime,
        int local,
        ulong revision,
        nint* frame);

    /// <summary>
    /// track_revision goes in by value. Two outputs come back: content_revision as a ulong and the
    /// frame handle as an nint.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_acquire_result_video_frame(
        nint realtime,
        ulong track_revision,
        ulong* content_revision,
        nint* frame);

    /// <summary>
    /// One call writes three outputs, each through its own caller pointer: a format struct, an
    /// encoding struct and an nint camera value.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_get_video_track_info(
        nint realtime,
        int local,
        ulong revision,
        alnovia_video_format* format,
        alnovia_encoding_config* encoding,
        nint* camera);

    /// <summary>
    /// This has the same shape as alnovia_realtime_acquire_frame and writes a frame handle through
    /// out_frame.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_acquire_local_frame(
        nint realtime,
        nint* out_frame);

    /// <summary>
    /// out_view is a caller-owned alnovia_video_frame. This is the same struct type that the
    /// push_video_frame functions take as input.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_frame_get_view(
        nint frame,
        alnovia_video_frame* out_view);

    /// <summary>
    /// mirrored comes back as an int rather than a bool, written into the caller's local.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_frame_get_mirrored(
        nint frame,
        int* mirrored);

    /// <summary>
    /// This pairs with the acquire_frame, acquire_local_frame, acquire_stream_frame and
    /// acquire_result_video_frame outputs. A frame view read through alnovia_frame_get_view points
    /// into that frame, so read it before releasing the handle.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial void alnovia_frame_release(nint frame);

    /// <summary>
    /// hwnd is typed void*, so a window handle held as nint must be cast to a pointer. content_mode
    /// is the same kind of int as in alnovia_realtime_render_window.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_frame_render_window(
        nint frame,
        void* hwnd,
        int content_mode);

    /// <summary>
    /// This takes a client handle and writes a storage handle, which the storage functions below
    /// take as their first argument.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_storage_create(
        nint client,
        nint* out_storage);

    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial void alnovia_storage_destroy(nint storage);

    /// <summary>
    /// Cancel and destroy both return void, so neither reports a status to the caller.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial void alnovia_storage_cancel(nint storage);

    /// <summary>
    /// progress points at a caller-owned alnovia_transfer_progress that the call fills.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_storage_get_progress(
        nint storage,
        alnovia_transfer_progress* progress);

    /// <summary>
    /// utf8_path is a raw byte pointer, so a managed path must be encoded to UTF-8 bytes and pinned
    /// for the call. The handle written to out_file is the kind that alnovia_uploaded_file_get_info
    /// reads.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_storage_upload_file(
        nint storage,
        byte* utf8_path,
        alnovia_upload_options* options,
        nint* out_file);

    /// <summary>
    /// data and length describe a caller buffer. length is nuint, so an int Length needs a cast,
    /// and the buffer must stay pinned, for example inside a fixed block, for the whole call.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_storage_upload_data(
        nint storage,
        byte* data,
        nuint length,
        alnovia_upload_options* options,
        nint* out_file);

    /// <summary>
    /// url and utf8_destination are separate byte pointers, and each must be pinned on its own.
    /// byte_count is a ulong written through a pointer.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_storage_download(
        nint storage,
        byte* url,
        byte* utf8_destination,
        ulong* byte_count);

    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_storage_upload_media(
        nint storage,
        byte* path,
        byte* data,
        nuint length,
        alnovia_upload_options* options,
        int media_kind,
        nint* @out,
        delegate* unmanaged[Cdecl]<nint, ulong, ulong, void> progress,
        delegate* unmanaged[Cdecl]<nint, int> cancel,
        void* user_data);

    /// <summary>
    /// progress receives an nint and two ulong values and returns nothing. The same callback and
    /// user_data rules as in alnovia_storage_upload_media apply.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_storage_download_with_progress(
        nint storage,
        byte* url,
        byte* destination,
        ulong* bytes,
        delegate* unmanaged[Cdecl]<nint, ulong, ulong, void> progress,
        delegate* unmanaged[Cdecl]<nint, int> cancel,
        void* user_data);

    /// <summary>
    /// info points at a caller-owned alnovia_uploaded_file_info that the call fills from the file
    /// handle.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_uploaded_file_get_info(
        nint file,
        alnovia_uploaded_file_info* info);

    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial void alnovia_uploaded_file_release(nint file);

    /// <summary>
    /// cancellation points at an alnovia_request_cancellation struct rather than a function
    /// pointer, unlike the cancellable storage and stream functions.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_client_get_credit_balance(
        nint client,
        alnovia_credit_balance* balance,
        alnovia_request_cancellation* cancellation);

    /// <summary>
    /// out_json is written as a handle that must be read with alnovia_string_data and freed with
    /// alnovia_string_release. The body argument is a separate byte pointer from method and path.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_client_request_json(
        nint client,
        byte* method,
        byte* path,
        byte* body,
        nint* out_json);

    /// <summary>
    /// The returned pointer belongs to the string handle and is a raw byte pointer, not a managed
    /// string. Copy it, for example with Marshal.PtrToStringUTF8, before calling
    /// alnovia_string_release.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial byte* alnovia_string_data(nint @string);

    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial void alnovia_string_release(nint @string);

    /// <summary>
    /// listener points at an alnovia_remote_media_listener struct passed by pointer. The beauty
    /// error listener below follows the same shape with its own struct type.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int
        alnovia_realtime_set_remote_media_frame_listener(
            nint realtime,
            alnovia_remote_media_listener* listener);

    /// <summary>
    /// options points at a caller-owned alnovia_realtime_video_beauty_options struct.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_set_remote_video_beauty(
        nint realtime,
        alnovia_realtime_video_beauty_options* options);

    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int
        alnovia_realtime_set_remote_video_beauty_error_listener(
            nint realtime,
            alnovia_video_beauty_error_listener* listener);

    /// <summary>
    /// This writes a second handle through out_frame. Each retained handle needs its own
    /// alnovia_media_frame_release, independent of the handle it was retained from.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_media_frame_retain(
        nint frame,
        nint* out_frame);

    /// <summary>
    /// view is an alnovia_media_frame_view, distinct from the alnovia_video_frame that
    /// alnovia_frame_get_view fills. Media frames and realtime frames therefore use separate view
    /// types and separate release functions.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_media_frame_get_view(
        nint frame,
        alnovia_media_frame_view* view);

    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial void alnovia_media_frame_release(nint frame);

    /// <summary>
    /// The sink returned here is used with the external_frame_sink functions below and ends with
    /// alnovia_external_frame_sink_release.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_bind_external_video(
        nint realtime,
        alnovia_video_format* format,
        nint* out_sink);

    /// <summary>
    /// The sink's format comes back in a caller-owned alnovia_video_format.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_external_frame_sink_get_format(
        nint sink,
        alnovia_video_format* format);

    /// <summary>
    /// requesting is an int out value, matching alnovia_realtime_is_requesting_frames but read from
    /// a sink handle.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_external_frame_sink_is_requesting_frames(
        nint sink,
        int* requesting);

    /// <summary>
    /// The sink takes the same alnovia_video_frame input struct as
    /// alnovia_realtime_push_video_frame.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_external_frame_sink_push_video_frame(
        nint sink,
        alnovia_video_frame* frame);

    /// <summary>
    /// The error is passed as a alnovia_error_info pointer, the same structure that
    /// alnovia_last_error_info fills.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_external_frame_sink_report_error(
        nint sink,
        alnovia_error_info* error);

    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial void alnovia_external_frame_sink_release(nint sink);

    /// <summary>
    /// This reads an alnovia_external_media_config and writes a sink handle.
    /// alnovia_realtime_create_external_video_stream takes the same config type as its source
    /// argument.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_bind_external_media(
        nint realtime,
        alnovia_external_media_config* config,
        nint* out_sink);

    /// <summary>
    /// This is the form without encoding. The _with_encoding form above adds an
    /// alnovia_encoding_config pointer after the sink argument.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_create_external_video_stream(
        nint realtime,
        alnovia_external_media_config* source,
        alnovia_video_format* processing_format,
        alnovia_video_format* resolved_format,
        nint* out_sink);

    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial int alnovia_external_frame_sink_complete_startup(
        nint sink);

    /// <summary>
    /// This takes the same alnovia_local_camera_options struct as
    /// alnovia_realtime_create_local_camera_stream.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int
        alnovia_realtime_create_local_camera_preview_stream(
            nint realtime,
            alnovia_local_camera_options* options);

    /// <summary>
    /// revision is a ulong passed by value, the type that
    /// alnovia_realtime_get_local_stream_revision writes.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial int alnovia_realtime_complete_camera_preview(
        nint realtime,
        ulong revision);

    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_list_cameras(
        nint realtime,
        nint* devices);

    /// <summary>
    /// The resolve functions take no client or realtime handle. Each reads a source format or size
    /// and writes a resolved one into separate caller storage, and some also take a model byte
    /// pointer and a camera int.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_resolve_media_format(
        byte* model,
        alnovia_video_format* source,
        int camera,
        alnovia_video_format* resolved);

    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_resolve_generation_format(
        byte* model,
        alnovia_video_format* source,
        alnovia_video_format* resolved);

    /// <summary>
    /// maximum_width and maximum_height are doubles passed by value. alnovia_resolve_target_size
    /// instead takes its maximum as an alnovia_media_size pointer.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_resolve_downlink_format(
        alnovia_video_format* source,
        double maximum_width,
        double maximum_height,
        alnovia_video_format* resolved);

    /// <summary>
    /// This is the size counterpart of alnovia_resolve_media_format, with the same argument order
    /// and alnovia_media_size in place of alnovia_video_format.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_resolve_media_size(
        byte* model,
        alnovia_media_size* source,
        int camera,
        alnovia_media_size* resolved);

    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_resolve_generation_size(
        byte* model,
        alnovia_media_size* source,
        alnovia_media_size* resolved);

    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_resolve_target_size(
        alnovia_media_size* source,
        alnovia_media_size* maximum,
        alnovia_media_size* resolved);

    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_list_microphones(
        nint realtime,
        nint* devices);

    /// <summary>
    /// device_id is a raw byte pointer with the same pinning needs as in
    /// alnovia_realtime_switch_camera.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_switch_microphone(
        nint realtime,
        byte* device_id);

    /// <summary>
    /// enabled is an int flag. alnovia_realtime_get_microphone_enabled reads it back as an int
    /// through a pointer.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial int alnovia_realtime_set_microphone_enabled(
        nint realtime,
        int enabled);

    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_get_microphone_enabled(
        nint realtime,
        int* enabled);

    /// <summary>
    /// The local camera stream and the external video stream each have their own stop call, and
    /// each takes only the realtime handle.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial int alnovia_realtime_stop_local_camera_stream(
        nint realtime);

    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static partial int alnovia_realtime_stop_external_video_stream(
        nint realtime);

    /// <summary>
    /// Audio goes through the same sink handle as video, using an alnovia_external_audio_frame
    /// struct.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_external_frame_sink_push_audio_frame(
        nint sink,
        alnovia_external_audio_frame* frame);

    /// <summary>
    /// direction is a plain int, and statistics points at a caller-owned struct that the call
    /// fills.
    /// </summary>
    [LibraryImport("AlnoviaSDK")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static unsafe partial int alnovia_realtime_get_video_statistics(
        nint realtime,
        int direction,
        alnovia_video_statistics* statistics);
}
