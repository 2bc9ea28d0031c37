/*
 * Holds a width and height as doubles and converts them field by field to and from the native size
 * struct.
 */
using Alnovia.SDK.Interop;

namespace Alnovia.SDK;

public readonly record struct MediaSize(double Width, double Height)
{
    internal alnovia_media_size Native => new() { width = Width, height = Height };

    internal static MediaSize From(alnovia_media_size value) => new(value.width, value.height);
}
