using Avalonia;
using Avalonia.Media;

namespace DralaNix.Win;

/// <summary>
/// 灵镜 palette for code-drawn controls and row models; the same colours App.axaml uses as literals.
/// </summary>
public static class LJ
{
    public static Color C(uint rgb) => Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    public static Color C(uint rgb, double alpha) =>
        Color.FromArgb((byte)Math.Round(alpha * 255), (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    public static readonly Color Text = C(0xF6F1E7);
    public static readonly Color Muted = C(0xA29887);
    public static readonly Color Dim = C(0x6F6759);
    public static readonly Color Acc = C(0xE2C283);    // gold
    public static readonly Color Acc2 = C(0xF6E3B4);   // light gold
    public static readonly Color Acc3 = C(0xC2A263);   // deep gold (PackagesPage)
    public static readonly Color Warn = C(0xFF8A8A);   // LoginPage error red

    /// <summary>The Border.gold gradient of App.axaml.</summary>
    public static readonly IBrush Gold = Linear(Acc2, Acc, 0, 0, 1, 1);

    /// <summary>Glow of colour c around a relative centre, fading out over radius px.</summary>
    public static IBrush Radial(Color c, double cx, double cy, double radius) => new RadialGradientBrush
    {
        Center = new RelativePoint(cx, cy, RelativeUnit.Relative),
        GradientOrigin = new RelativePoint(cx, cy, RelativeUnit.Relative),
        RadiusX = new RelativeScalar(radius, RelativeUnit.Absolute),
        RadiusY = new RelativeScalar(radius, RelativeUnit.Absolute),
        GradientStops = { new GradientStop(c, 0), new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 1) },
    };

    /// <summary>From a at (x0, y0) to b at (x1, y1), relative to the filled bounds.</summary>
    public static IBrush Linear(Color a, Color b, double x0, double y0, double x1, double y1) => new LinearGradientBrush
    {
        StartPoint = new RelativePoint(x0, y0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(x1, y1, RelativeUnit.Relative),
        GradientStops = { new GradientStop(a, 0), new GradientStop(b, 1) },
    };
}
