/*
 * Maps view coordinates onto a video picture that is either letterboxed to fit the view (Fit) or
 * cropped to cover it (Fill).
 */
namespace Alnovia.SDK.Rendering;

internal readonly record struct VideoViewport(
    double Width,
    double Height,
    uint VideoWidth,
    uint VideoHeight,
    bool Mirrored,
    VideoContentMode Mode)
{
    internal bool IsValid => Width > 0 && Height > 0 && VideoWidth > 0 && VideoHeight > 0;

    private (double X, double Y) Inset
    {
        get
        {
            if (Mode == VideoContentMode.Fill)
            {
                return (0, 0);
            }

            // Fit example: a 200x100 view with 100x100 video gives scale 1 and inset (50, 0), so
            // the picture spans x 50 to 150.
            var scale = Math.Min(Width / VideoWidth, Height / VideoHeight);
            return ((Width - VideoWidth * scale) / 2, (Height - VideoHeight * scale) / 2);
        }
    }

    internal bool Contains(TrajectoryPoint point)
    {
        if (!IsValid)
        {
            return false;
        }

        var (x, y) = Inset;
        return point.X >= x && point.X <= Width - x && point.Y >= y && point.Y <= Height - y;
    }

    internal TrajectoryPoint Normalize(TrajectoryPoint point)
    {
        var wide = Width / VideoWidth;
        var tall = Height / VideoHeight;
        // Results run 0..1 across the rendered picture. In Fill the same view and video give scale
        // 2 and a 200x200 picture offset by -50 in y, so view point (100, 50) maps to (0.5, 0.5),
        // as it also does in Fit.
        var scale = Mode == VideoContentMode.Fill ? Math.Max(wide, tall) : Math.Min(wide, tall);
        var renderedWidth = VideoWidth * scale;
        var renderedHeight = VideoHeight * scale;
        return new((point.X - (Width - renderedWidth) / 2) / renderedWidth,
            (point.Y - (Height - renderedHeight) / 2) / renderedHeight);
    }

    internal TrajectoryPoint Clamp(TrajectoryPoint point)
    {
        var (insetX, insetY) = Inset;
        return new(Math.Clamp(point.X, insetX, Width - insetX), Math.Clamp(point.Y, insetY, Height - insetY));
    }
}
