/*
 * Immutable description of one camera, whose Position defaults to Unspecified.
 */
using Alnovia.SDK.Interop;

namespace Alnovia.SDK;

public sealed record CameraDevice(
    string Id,
    string Name,
    bool IsDefault)
{
    public CameraPosition Position { get; init; }
        = CameraPosition.Unspecified;
}
