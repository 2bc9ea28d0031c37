/*
 * Result and option records for storage transfers; UploadOptions defaults to running the image
 * safety check when the flag is omitted.
 */
namespace Alnovia.SDK;

public sealed record DownloadedFile(string Path, ulong Bytes);

public sealed record TransferProgress(int State, ulong Completed, ulong Total);

public sealed record UploadedFile(string Url, string ObjectKey, string ETag);

internal sealed record UploadOptions(string? FileName = null, string? ContentType = null, bool CheckImageSafety = true);
