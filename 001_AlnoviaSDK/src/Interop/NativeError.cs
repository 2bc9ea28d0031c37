/*
 * Connects managed code to the native AlnoviaSDK library. Check turns a negative return code into
 * an AlnoviaException built from the library's last-error record, and Utf8 hands strings over as
 * native UTF-8 buffers. NativeHandle owns a native object and frees it with the release call its
 * HandleKind picks, while a Lease keeps it alive during use. NativeLibraryLoader registers its
 * resolver in the static constructor, which runs on first use of Initialize or Configure.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Alnovia.SDK.Interop;

internal static unsafe class NativeError
{
    internal static string Text(byte* value)
    {
        // A null pointer yields null from PtrToStringUTF8, which becomes an empty string here.
        return Marshal.PtrToStringUTF8((nint)value) ?? "";
    }

    internal static void Check(int result)
    {
        if (result >= 0)
        {
            return;
        }

        // struct_size is set before the call so the native side is given the size of the structure
        // it fills. Its message, api_code and http_status then feed the exception.
        var info = new alnovia_error_info { struct_size = (uint)sizeof(alnovia_error_info) };
        NativeMethods.alnovia_last_error_info(&info);
        throw new AlnoviaException(result, Text(info.message), info.api_code, info.http_status);
    }
}

internal sealed unsafe class Utf8 : IDisposable
{
    internal byte* Pointer { get; private set; }

    internal Utf8(string value)
    {
        // A null string becomes a null pointer. Otherwise the UTF-8 copy stays in CoTaskMem until
        // Dispose frees it.
        Pointer = (byte*)(value is null ? 0 : Marshal.StringToCoTaskMemUTF8(value));
    }

    public void Dispose()
    {
        Marshal.FreeCoTaskMem((nint)Pointer);
        Pointer = null;
    }
}

internal sealed class NativeHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    private readonly HandleKind kind;

    /// <summary>
    /// ownsHandle is true, so ReleaseHandle runs once when the handle is disposed or finalized.
    /// Zero and -1 count as invalid, and ReleaseHandle is not called for them.
    /// </summary>
    internal NativeHandle(nint value, HandleKind kind) : base(true)
    {
        this.kind = kind;
        SetHandle(value);
    }

    protected override bool ReleaseHandle()
    {
        switch (kind)
        {
            case HandleKind.Client: NativeMethods.alnovia_client_destroy(handle); break;
            case HandleKind.Realtime: NativeMethods.alnovia_realtime_destroy(handle); break;
            case HandleKind.Storage: NativeMethods.alnovia_storage_destroy(handle); break;
            case HandleKind.Frame: NativeMethods.alnovia_frame_release(handle); break;
            case HandleKind.CameraList: NativeMethods.alnovia_camera_list_release(handle); break;
            case HandleKind.UploadedFile: NativeMethods.alnovia_uploaded_file_release(handle); break;
            case HandleKind.String: NativeMethods.alnovia_string_release(handle); break;
            case HandleKind.ExternalSink: NativeMethods.alnovia_external_frame_sink_release(handle); break;
            case HandleKind.MediaFrame: NativeMethods.alnovia_media_frame_release(handle); break;
        }

        return true;
    }

    internal Lease Borrow() => new(this);

    internal sealed class Lease : IDisposable
    {
        private NativeHandle? owner;

        internal nint Value { get; }

        internal Lease(NativeHandle handle)
        {
            var added = false;
            // DangerousAddRef raises the reference count, so ReleaseHandle cannot run while the
            // lease is held. It throws if the handle is already closed.
            handle.DangerousAddRef(ref added);
            owner = handle;
            Value = handle.DangerousGetHandle();
        }

        public void Dispose()
        {
            // Exchange clears owner atomically, so repeated or concurrent Dispose calls release
            // the reference only once.
            Interlocked.Exchange(ref owner, null)?.DangerousRelease();
        }
    }
}

internal static class NativeLibraryLoader
{
    private static string? directory;

    static NativeLibraryLoader()
    {
        // A resolver can be set only once per assembly. The static constructor runs once, which
        // keeps that rule.
        NativeLibrary.SetDllImportResolver(typeof(NativeMethods).Assembly, Resolve);
    }

    internal static void Initialize()
    {
        if (OperatingSystem.IsWindows() && RuntimeInformation.ProcessArchitecture != Architecture.X64)
        {
            throw new PlatformNotSupportedException("AlnoviaSDK for Windows requires an x64 process. Set PlatformTarget=x64.");
        }
    }

    internal static void Configure(string path)
    {
        if (!Directory.Exists(path))
        {
            throw new DirectoryNotFoundException(path);
        }

        directory = Path.GetFullPath(path);
    }

    /// <summary>
    /// Returning 0 passes the name on to the default probing; only "AlnoviaSDK" is resolved here.
    /// </summary>
    private static nint Resolve(string name, Assembly assembly, DllImportSearchPath? searchPath)
    {
        if (name != "AlnoviaSDK")
        {
            return 0;
        }

        var fileName = OperatingSystem.IsWindows() ? "AlnoviaSDK.dll" : "libAlnoviaSDK.dylib";
        // Search order: the configured directory, ALNOVIA_NATIVE_DIR, the win-x64 runtimes folder,
        // then the app base directory.
        string?[] candidates =
        [
            directory,
            Environment.GetEnvironmentVariable("ALNOVIA_NATIVE_DIR"),
            Path.Combine(AppContext.BaseDirectory, "runtimes", "win-x64", "native"),
            AppContext.BaseDirectory
        ];

        foreach (var candidate in candidates)
        {
            if (candidate is null)
            {
                continue;
            }

            var path = Path.Combine(candidate, fileName);
            if (!File.Exists(path))
            {
                continue;
            }

            // The first candidate whose file exists is loaded, and a load failure there throws
            // instead of trying later candidates. If no candidate file exists, Resolve returns 0
            // so default probing takes over.
            var handle = OperatingSystem.IsWindows()
                ? LoadLibraryEx(path, 0, 0x00000100 | 0x00001000)
                : NativeLibrary.Load(path);
            // LoadLibraryEx returns 0 on failure, and that is turned into DllNotFoundException
            // carrying the error code that SetLastError = true preserves.
            return handle != 0 ? handle : throw new DllNotFoundException(
                $"Cannot load {path} and its native dependencies (Win32 {Marshal.GetLastPInvokeError()}).");
        }

        return 0;
    }

    [DllImport("kernel32", EntryPoint = "LoadLibraryExW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint LoadLibraryEx(string path, nint file, uint flags);
}

internal enum HandleKind
{
    Client,
    Realtime,
    Storage,
    Frame,
    CameraList,
    UploadedFile,
    String,
    ExternalSink,
    MediaFrame
}
