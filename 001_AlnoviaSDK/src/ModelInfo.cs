/*
 * Immutable record of a model's identifiers, supported video formats, default camera format and
 * input pixel bounds and alignment.
 */
namespace Alnovia.SDK;

public sealed record ModelInfo(
    string Identifier,
    string DisplayName,
    IReadOnlyList<VideoFormat> SupportedFormats,
    VideoFormat DefaultCameraFormat,
    uint MinimumInputPixels,
    uint MaximumInputPixels,
    uint InputSizeAlignment);
