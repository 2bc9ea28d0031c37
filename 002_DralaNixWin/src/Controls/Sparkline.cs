/*
 * Draws a series as a smoothed line with a gradient-filled area beneath it and a marker on the
 * last point, redrawing whenever Values changes. Fewer than two values draw nothing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace DralaNix.Win.Controls;

/// <summary>折线趋势图：描边 + 下方渐变填充 + 末端心跳圈。</summary>
public class Sparkline : Control
{
    public static readonly StyledProperty<double[]?> ValuesProperty =
        AvaloniaProperty.Register<Sparkline, double[]?>(nameof(Values));

    static Sparkline()
    {
        AffectsRender<Sparkline>(ValuesProperty);
    }

    public double[]? Values
    {
        get => GetValue(ValuesProperty);
        set => SetValue(ValuesProperty, value);
    }

    public override void Render(DrawingContext ctx)
    {
        var v = Values;
        if (v == null || v.Length < 2) return;
        var w = Bounds.Width;
        var h = Bounds.Height;
        const double pad = 6;
        // The floor avoids dividing by zero when every value is zero. Values are scaled against
        // the maximum, so the largest value meets the top padding and zero sits on the bottom
        // padding.
        var max = Math.Max(v.Max(), 0.0001);

        Point P(int i) => new(
            pad + (w - 2 * pad) * i / (v.Length - 1),
            pad + (h - 2 * pad) * (1 - v[i] / max));

        var line = new StreamGeometry();
        var area = new StreamGeometry();
        using (var lc = line.Open())
        using (var ac = area.Open())
        {
            lc.BeginFigure(P(0), false);
            // The area starts on the bottom edge under the first point, follows the same curve as
            // the line, drops to the bottom under the last point and closes.
            ac.BeginFigure(new Point(P(0).X, h), true);
            ac.LineTo(P(0));
            for (int i = 1; i < v.Length; i++)
            {
                var a = P(i - 1);
                var b = P(i);
                var cx = (a.X + b.X) / 2;
                // Both control points sit at the horizontal midpoint, each at the height of its
                // nearer end. Each segment therefore leaves and enters its points flat and stays
                // between their two heights.
                lc.CubicBezierTo(new Point(cx, a.Y), new Point(cx, b.Y), b);
                ac.CubicBezierTo(new Point(cx, a.Y), new Point(cx, b.Y), b);
            }
            ac.LineTo(new Point(P(v.Length - 1).X, h));
            ac.EndFigure(true);
            lc.EndFigure(false);
        }

        ctx.DrawGeometry(new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(LJ.C(0xE2C283, 0.30), 0),
                new GradientStop(LJ.C(0xE2C283, 0), 1),
            },
        }, null, area);
        ctx.DrawGeometry(null, new Pen(LJ.Gold, 2, null, PenLineCap.Round, PenLineJoin.Round), line);

        var end = P(v.Length - 1);
        ctx.DrawEllipse(new SolidColorBrush(LJ.C(0xE2C283, 0.3)), null, end, 8, 8);
        ctx.DrawEllipse(Brushes.White, new Pen(new SolidColorBrush(LJ.Acc), 2), end, 4.5, 4.5);
    }
}
