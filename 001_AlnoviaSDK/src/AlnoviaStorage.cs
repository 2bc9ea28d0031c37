using System.Runtime.InteropServices;
using Alnovia.SDK.Interop;
using Alnovia.SDK.Runtime;

namespace Alnovia.SDK;

internal sealed partial class AlnoviaStorage : IAlnoviaStorageManaging
{
    /// <summary>
    /// Every public transfer goes through this tracker, so disposal can cancel and wait for all
    /// transfers before the native handle is released.
    /// </summary>
    readonly OperationTracker operations;
    internal AlnoviaStorage(NativeHandle handle) => operations = new(handle);
    /// <summary>
    /// Disposal passes the native cancel entry point, which is called repeatedly until every
    /// running transfer has returned.
    /// </summary>
    public ValueTask DisposeAsync() => new(operations.DisposeAsync(NativeMethods.alnovia_storage_cancel));
    /// <summary>
    /// Media kind values handed to the native upload, so they must stay in step with the native
    /// side.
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
    /// The callbacks record is built per call, so progress and cancellation of one upload never
    /// leak into another.
    /// </summary>
    Task<UploadedFile> UploadMediaAsync(int kind, string? path, ReadOnlyMemory<byte> data, UploadOptions options, IProgress<TransferProgress>? progress, CancellationToken token)
        => operations.Run(value => UploadMedia(value, kind, path, data, options, new(progress, token)), token);

    Task<DownloadedFile> DownloadMediaAsync(string url, string destination, IProgress<TransferProgress>? progress, CancellationToken token)
        => operations.Run(value => DownloadMedia(value, url, destination, new(progress, token)), token);

    sealed record TransferCallbacks(IProgress<TransferProgress>? Progress, CancellationToken Token);

    /// <summary>
    /// Called from native code during a transfer; context is a GCHandle to the TransferCallbacks of
    /// that call, so it must stay allocated until the native call returns.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs=[typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    static void ReportProgress(nint context, ulong completed, ulong total)
    {
        var callbacks = (TransferCallbacks)GCHandle.FromIntPtr(context).Target!;
        // An exception must not cross back into native code from an UnmanagedCallersOnly method,
        // so failures from the user's progress handler are swallowed.
        try
        {
            callbacks.Progress?.Report(new TransferProgress(1, completed, total));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Polled by native code; returns 1 to ask the transfer to stop, 0 to continue.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs=[typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    static int IsCancelled(nint context) => ((TransferCallbacks)GCHandle.FromIntPtr(context).Target!).Token.IsCancellationRequested ? 1 : 0;
}
