/*
 * Declares asynchronous uploads of images and videos, each from a file path or from in-memory
 * bytes, and downloads of images and videos from a URL to a destination. Every upload takes an
 * optional content type. Every method takes an optional IProgress<TransferProgress> and a
 * CancellationToken, and returns an UploadedFile or DownloadedFile.
 */
namespace Alnovia.SDK;

public interface IAlnoviaStorageManaging : IAsyncDisposable
{
    Task<UploadedFile> UploadImageAsync(string path, string? contentType = null,
        IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Byte-based overloads take a required fileName where the path-based ones take a path.
    /// </summary>
    Task<UploadedFile> UploadImageAsync(ReadOnlyMemory<byte> data, string fileName, string? contentType = null,
        IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Safety-check variants exist only for images; the video uploads have no such overload.
    /// </summary>
    Task<UploadedFile> UploadImageWithSafetyCheckAsync(string path, string? contentType = null,
        IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default);

    Task<UploadedFile> UploadImageWithSafetyCheckAsync(ReadOnlyMemory<byte> data, string fileName,
        string? contentType = null, IProgress<TransferProgress>? progress = null,
        CancellationToken cancellationToken = default);

    Task<UploadedFile> UploadVideoAsync(string path, string? contentType = null,
        IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default);

    Task<UploadedFile> UploadVideoAsync(ReadOnlyMemory<byte> data, string fileName, string? contentType = null,
        IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default);

    Task<DownloadedFile> DownloadImageAsync(string url, string destination,
        IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default);

    Task<DownloadedFile> DownloadVideoAsync(string url, string destination,
        IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default);
}
