/*
 * Lists cameras and microphones from the native media layer as read-only snapshots. The async
 * methods run the synchronous readers on the thread pool, and each reader goes through
 * ReadSnapshot. ReadSnapshot initializes the native library before any native call and turns
 * permission, unsupported and media errors into an empty list. Each reader gets a native list
 * handle, wraps it in a NativeHandle so it is released on exit, and copies each entry into a
 * managed record.
 */
using Alnovia.SDK.Interop;

namespace Alnovia.SDK;

public static class MediaDevices
{
    public static Task<IReadOnlyList<CameraDevice>> ListCameraDevicesAsync(
        CancellationToken cancellationToken = default)
    {
        // The token only prevents the work if it is cancelled before the task starts; an
        // enumeration already running is not interrupted.
        return Task.Run(ReadCameraSnapshot, cancellationToken);
    }

    public static Task<IReadOnlyList<MicrophoneDevice>> ListMicrophoneDevicesAsync(
        CancellationToken cancellationToken = default)
    {
        return Task.Run(ReadMicrophoneSnapshot, cancellationToken);
    }

    internal static IReadOnlyList<CameraDevice> ReadCameraSnapshot()
    {
        return ReadSnapshot(ReadCameras);
    }

    internal static IReadOnlyList<MicrophoneDevice> ReadMicrophoneSnapshot()
    {
        return ReadSnapshot(ReadMicrophones);
    }

    private static IReadOnlyList<T> ReadSnapshot<T>(Func<IReadOnlyList<T>> read)
    {
        NativeLibraryLoader.Initialize();

        try
        {
            return read();
        }
        catch (AlnoviaException error) when (error.Code is
            AlnoviaErrorCode.CameraPermissionDenied or AlnoviaErrorCode.MicrophonePermissionDenied or
            AlnoviaErrorCode.Unsupported or
            AlnoviaErrorCode.MediaError)
        {
            // Device absence is a valid empty snapshot.
            return [];
        }
    }

    private static unsafe IReadOnlyList<CameraDevice> ReadCameras()
    {
        nint handle = 0;
        NativeError.Check(NativeMethods.alnovia_media_list_cameras(&handle));

        return ReadCameraList(handle);
    }

    private static unsafe IReadOnlyList<CameraDevice> ReadCameraList(nint value)
    {
        // The using wrapper releases the native list when the method exits, including when a get
        // call throws partway through.
        using var handle = new NativeHandle(value, HandleKind.CameraList);
        nuint count = NativeMethods.alnovia_camera_list_count(value);
        var cameras = new List<CameraDevice>();
        for (nuint index = 0; index < count; index++)
        {
            var info = new alnovia_camera_info { struct_size = (uint)sizeof(alnovia_camera_info) };
            NativeError.Check(NativeMethods.alnovia_camera_list_get(value, index, &info));
            int position;
            // Position comes from a separate native call per entry and is cast directly to
            // CameraPosition.
            NativeError.Check(NativeMethods.alnovia_camera_list_get_position(value, index, &position));
            cameras.Add(new CameraDevice(
                NativeError.Text(info.id),
                NativeError.Text(info.name),
                info.is_default != 0)
            { Position = (CameraPosition)position });
        }

        // Cameras keep the order of the native list.
        return cameras.AsReadOnly();
    }

    private static unsafe IReadOnlyList<MicrophoneDevice> ReadMicrophones()
    {
        nint handle = 0;
        NativeError.Check(NativeMethods.alnovia_media_list_microphones(&handle));

        // The microphone list is owned and read with the camera-list handle kind, accessors and
        // info struct, and no position is read for it.
        using var owner = new NativeHandle(handle, HandleKind.CameraList);
        nuint count = NativeMethods.alnovia_camera_list_count(handle);
        var microphones = new List<MicrophoneDevice>();
        for (nuint index = 0; index < count; index++)
        {
            var info = new alnovia_camera_info { struct_size = (uint)sizeof(alnovia_camera_info) };
            NativeError.Check(NativeMethods.alnovia_camera_list_get(handle, index, &info));
            microphones.Add(new MicrophoneDevice(
                NativeError.Text(info.id),
                NativeError.Text(info.name),
                info.is_default != 0));
        }

        // Sorted by name, case-insensitively in the current culture; OrderBy is stable, so equal
        // names keep their native order.
        MicrophoneDevice[] ordered = [.. microphones.OrderBy(
            static device => device.Name,
            StringComparer.CurrentCultureIgnoreCase)];
        return Array.AsReadOnly(ordered);
    }
}
