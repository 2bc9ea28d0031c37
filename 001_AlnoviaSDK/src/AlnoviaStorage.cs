/*
 * Implements storage uploads and downloads by sending every public overload through one of two
 * helpers, which run on the thread pool via an OperationTracker bound to the native storage
 * handle. Upload overloads pass a media kind, either a file path or an in-memory buffer, and
 * options carrying the file name, content type and whether to run the image safety check; only the
 * safety-check overloads set that flag. Each transfer wraps the caller's progress sink and token
 * in a record that native code reaches through a GCHandle context pointer, calling back into
 * ReportProgress and IsCancelled. Disposal cancels native storage work, waits for pending
 * transfers, then releases the handle.
 */
using System.Runtime.InteropServices;
using Alnovia.SDK.Interop;
using Alnovia.SDK.Runtime;

namespace Alnovia.SDK;

internal sealed partial class AlnoviaStorage : IAlnoviaStorageManaging
{
    /// <summary>
    /// The tracker owns the storage handle; every transfer borrows it through Run, so disposal can
    /// wait for in-flight calls before the handle is released.
    /// </summary>
    readonly OperationTracker operations;
    internal AlnoviaStorage(NativeHandle handle) => operations = new(handle);
    /// <summary>
    /// alnovia_storage_cancel is the close action the tracker calls repeatedly until all pending
    /// transfers have finished.
    /// </summary>
    public ValueTask DisposeAsync() => new(operations.DisposeAsync(NativeMethods.alnovia_storage_cancel));
    /// <summary>
    /// Media kind values passed straight to the native upload call; downloads take no kind, so the
    /// image and video download methods behave identically.
    /// </summary>
    const int Image = 1, Video = 2;

    public Task<UploadedFile> UploadImageAsync(string path, string? contentType = null, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default)
        => UploadMediaAsync(Image, path, default, new(null, contentType, false), progress, cancellationToken);

    public Task<UploadedFile> UploadImageAsync(ReadOnlyMemory<byte> data, string fileName, string? contentType = null, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default)
        => UploadMediaAsync(Image, null, data, new(fileName, contentType, false), progress, cancellationToken);

    public Task<UploadedFile> UploadImageWithSafetyCheckAsync(string path, string? contentType = null, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default)
        => UploadMediaAsync(Image, path, default, new(null, contentType, true), progress, cancellationToken);

    public Task<UploadedFile> UploadImageWithSafetyCheckAsync(ReadOnlyMemory<byte> data, string fileName, string? contentType = null, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default)
        => UploadMediaAsync(Image, null, data, new(fileName, contentType, true), progress, cancellationToken);

    public Task<UploadedFile> UploadVideoAsync(string path, string? contentType = null, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default)
        => UploadMediaAsync(Video, path, default, new(null, contentType, false), progress, cancellationToken);

    public Task<UploadedFile> UploadVideoAsync(ReadOnlyMemory<byte> data, string fileName, string? contentType = null, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default)
        => UploadMediaAsync(Video, null, data, new(fileName, contentType, false), progress, cancellationToken);

    public Task<DownloadedFile> DownloadImageAsync(string url, string destination, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default)
        => DownloadMediaAsync(url, destination, progress, cancellationToken);

    public Task<DownloadedFile> DownloadVideoAsync(string url, string destination, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default)
        => DownloadMediaAsync(url, destination, progress, cancellationToken);

    /// <summary>
    /// The token is used twice: Run checks it before and as the worker starts, and the callbacks
    /// record lets native code poll it during the transfer.
    /// </summary>
    Task<UploadedFile> UploadMediaAsync(int kind, string? path, ReadOnlyMemory<byte> data, UploadOptions options, IProgress<TransferProgress>? progress, CancellationToken token)
        => operations.Run(value => UploadMedia(value, kind, path, data, options, new(progress, token)), token);

    Task<DownloadedFile> DownloadMediaAsync(string url, string destination, IProgress<TransferProgress>? progress, CancellationToken token)
        => operations.Run(value => DownloadMedia(value, url, destination, new(progress, token)), token);

    /// <summary>
    /// Reaches native code only as an opaque GCHandle pointer; the two static callbacks turn that
    /// pointer back into this record.
    /// </summary>
    sealed record TransferCallbacks(IProgress<TransferProgress>? Progress, CancellationToken Token);

    /// <summary>
    /// Either path or data is given, the other is null or empty. The callbacks handle lives only for
    /// the native call.
    /// </summary>
    static unsafe UploadedFile UploadMedia(nint storage, int kind, string? path, ReadOnlyMemory<byte> data, UploadOptions options, TransferCallbacks callbacks)
    {
        using var nativePath = new Utf8(path);
        using var fileName = new Utf8(options.FileName);
        using var contentType = new Utf8(options.ContentType);
        // Pinning keeps the buffer at a fixed address while native code reads it; when a path is
        // used, the default buffer goes through with length zero.
        using var pinned = data.Pin();
        // struct_size is taken from sizeof, so the native code receives the size of the layout
        // this build uses.
        var native = new alnovia_upload_options
        {
            struct_size = (uint)sizeof(alnovia_upload_options),
            file_name = fileName.Pointer,
            content_type = contentType.Pointer,
            check_image_safety = options.CheckImageSafety ? 1 : 0
        };
        // Out parameter the native upload writes the uploaded-file handle into.
        nint file = 0;
        // A normal GCHandle keeps the callbacks record reachable and gives it a stable pointer
        // that the callbacks can resolve back to the object.
        var context = GCHandle.Alloc(callbacks);
        try
        {
            // Blocks the worker thread for the whole transfer; the function pointers are passed
            // with the context pointer, which both callbacks expect as their first argument.
            NativeError.Check(NativeMethods.alnovia_storage_upload_media(storage, nativePath.Pointer, (byte*)pinned.Pointer, (nuint)data.Length, &native, kind, &file, &ReportProgress, &IsCancelled, (void*)GCHandle.ToIntPtr(context)));
        }
        finally { context.Free(); }
        // The handle owns the file before its info is read, so a failed read still releases it.
        using var handle = new NativeHandle(file, HandleKind.UploadedFile);
        // Setting struct_size before the call gives the native getter the struct size; url, object
        // key and etag come back as native strings converted by NativeError.Text.
        var info = new alnovia_uploaded_file_info { struct_size = (uint)sizeof(alnovia_uploaded_file_info) };
        NativeError.Check(NativeMethods.alnovia_uploaded_file_get_info(file, &info));
        return new UploadedFile(NativeError.Text(info.url), NativeError.Text(info.object_key), NativeError.Text(info.etag));
    }

    /// <summary>
    /// Downloads to a local path; the result reports the destination exactly as given, with the
    /// byte count the native call writes back.
    /// </summary>
    static unsafe DownloadedFile DownloadMedia(nint storage, string url, string destination, TransferCallbacks callbacks)
    {
        using var nativeUrl = new Utf8(url);
        using var nativeDestination = new Utf8(destination);
        // Read for the result only after Check succeeds, so a failed download throws instead of
        // reporting zero bytes.
        ulong bytes = 0;
        var context = GCHandle.Alloc(callbacks);
        try
        {
            NativeError.Check(NativeMethods.alnovia_storage_download_with_progress(storage, nativeUrl.Pointer, nativeDestination.Pointer, &bytes, &ReportProgress, &IsCancelled, (void*)GCHandle.ToIntPtr(context)));
        }
        finally { context.Free(); }
        return new DownloadedFile(destination, bytes);
    }

    /// <summary>
    /// Cdecl entry point that native code calls with the context pointer and the byte counts so
    /// far.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs=[typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    static void ReportProgress(nint context, ulong completed, ulong total)
    {
        var callbacks = (TransferCallbacks)GCHandle.FromIntPtr(context).Target!;
        try
        {
            // Every report uses state 1; exceptions from the caller's handler are swallowed
            // because they must not escape an UnmanagedCallersOnly method, where they would end
            // the process.
            callbacks.Progress?.Report(new TransferProgress(1, completed, total));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Returns 1 once the token is cancelled and 0 otherwise; it only reads the token, so stopping
    /// is left to the native code.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs=[typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    static int IsCancelled(nint context) => ((TransferCallbacks)GCHandle.FromIntPtr(context).Target!).Token.IsCancellationRequested ? 1 : 0;
}
