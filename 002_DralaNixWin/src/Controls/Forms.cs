/*
 * Defines four custom-drawn Avalonia controls: a toggle switch and a check box that flip a bound
 * bool on press, a decorator that paints a layered metallic card behind its child, and a ring that
 * shows progress as a clockwise arc with a centred title and caption. Each registers its styled
 * properties with AffectsRender so any change repaints it, and each paints itself in Render rather
 * than through a template. The switch and check box draw at fixed sizes set in their constructors,
 * while the card and ring take their geometry from Bounds.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace DralaNix.Win.Controls;

/// <summary>金色开关。</summary>
public class GoldSwitch : Control
{
    /// <summary>
    /// Binds two-way by default, so a press that flips the value also writes back to a bound
    /// source.
    /// </summary>
    public static readonly StyledProperty<bool> IsOnProperty =
        AvaloniaProperty.Register<GoldSwitch, bool>(nameof(IsOn), false,
            defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    static GoldSwitch()
    {
        // Repaints whenever IsOn changes; without this the state would update but the old picture
        // would stay on screen.
        AffectsRender<GoldSwitch>(IsOnProperty);
    }

    public bool IsOn
    {
        get => GetValue(IsOnProperty);
        set => SetValue(IsOnProperty, value);
    }

    public GoldSwitch()
    {
        // Render draws at fixed coordinates matching this 38 by 22 size, so changing one means
        // changing the other.
        Width = 38; Height = 22;
        Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand);
    }

    protected override void OnPointerPressed(Avalonia.Input.PointerPressedEventArgs e)
    {
        // Any pointer press toggles; marking the event handled stops it bubbling to parent
        // controls.
        IsOn = !IsOn;
        e.Handled = true;
    }

    public override void Render(DrawingContext ctx)
    {
        var rect = new Rect(0, 0, 38, 22);
        // Corner radius 11 is half the 22 height, which turns the rectangle into a pill.
        ctx.DrawRectangle(IsOn ? LJ.Gold : new SolidColorBrush(Colors.White, 0.12), null, rect, 11, 11);
        // The knob has radius 8 and centre knobX + 8: off it sits at x 11, on at x 27, leaving a 3
        // pixel margin at either end (11 - 8 = 3, 38 - 35 = 3), vertically centred at 11.
        double knobX = IsOn ? 19 : 3;
        ctx.DrawEllipse(new SolidColorBrush(IsOn ? Colors.White : LJ.C(0xCFCAD8), 1), null,
            new Point(knobX + 8, 11), 8, 8);
    }
}

/// <summary>蓝色勾选框。</summary>
public class BlueCheck : Control
{
    /// <summary>
    /// Two-way by default like the switch, so toggling by press updates bound data.
    /// </summary>
    public static readonly StyledProperty<bool> IsCheckedProperty =
        AvaloniaProperty.Register<BlueCheck, bool>(nameof(IsChecked), false,
            defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    static BlueCheck()
    {
        AffectsRender<BlueCheck>(IsCheckedProperty);
    }

    public bool IsChecked
    {
        get => GetValue(IsCheckedProperty);
        set => SetValue(IsCheckedProperty, value);
    }

    public BlueCheck()
    {
        Width = 16; Height = 16;
        Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand);
    }

    protected override void OnPointerPressed(Avalonia.Input.PointerPressedEventArgs e)
    {
        IsChecked = !IsChecked;
        e.Handled = true;
    }

    public override void Render(DrawingContext ctx)
    {
        // Checked is the blue 16 by 16 box with a white 11 by 11 check; unchecked an empty outline.
        var rect = new Rect(0, 0, 16, 16);
        if (!IsChecked)
        {
            // Deflating by half the 1 pixel pen keeps the outline stroke inside the 16 by 16
            // bounds.
            ctx.DrawRectangle(new SolidColorBrush(Colors.White, 0.06), new Pen(new SolidColorBrush(Colors.White, 0.3), 1),
                rect.Deflate(0.5), 4, 4);
            return;
        }
        ctx.DrawRectangle(new SolidColorBrush(Color.FromUInt32(0xFF0A84FF)), null, rect, 4, 4);
        // The 2.5 offset centres the glyph area in the box (2.5 + 11 + 2.5 = 16).
        Icon.Draw(ctx, "check", new Rect(2.5, 2.5, 11, 11), Brushes.White, 2.6);
    }
}

/// <summary>镀金卡片容器。</summary>
public class MetalCard : Decorator
{
    /// <summary>
    /// Picks the palette and which detail layers Render adds; Silver is the default.
    /// </summary>
    public static readonly StyledProperty<MetalKind> KindProperty =
        AvaloniaProperty.Register<MetalCard, MetalKind>(nameof(Kind), MetalKind.Silver);
    /// <summary>
    /// Shares Border's corner radius and shadow properties through AddOwner instead of registering
    /// new ones.
    /// </summary>
    public static readonly StyledProperty<CornerRadius> CornerRadiusProperty =
        Avalonia.Controls.Border.CornerRadiusProperty.AddOwner<MetalCard>();
    public static readonly StyledProperty<BoxShadows> BoxShadowProperty =
        Avalonia.Controls.Border.BoxShadowProperty.AddOwner<MetalCard>();

    static MetalCard()
    {
        AffectsRender<MetalCard>(KindProperty, CornerRadiusProperty, BoxShadowProperty);
    }

    public CornerRadius CornerRadius { get => GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
    public BoxShadows BoxShadow { get => GetValue(BoxShadowProperty); set => SetValue(BoxShadowProperty, value); }
    public MetalKind Kind { get => GetValue(KindProperty); set => SetValue(KindProperty, value); }

    /// <summary>
    /// Builds a gradient in coordinates relative to the filled area, 0 to 1 on each axis, so (0,0)
    /// to (1,1) runs corner to corner at any size; each stop tuple carries a color value, an alpha
    /// and an offset.
    /// </summary>
    static LinearGradientBrush Lin(double x0, double y0, double x1, double y1, params (uint c, double a, double o)[] stops)
    {
        var b = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(x0, y0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(x1, y1, RelativeUnit.Relative),
        };
        foreach (var (c, a, o) in stops) b.GradientStops.Add(new GradientStop(LJ.C(c, a), o));
        return b;
    }

    public override void Render(DrawingContext ctx)
    {
        var rect = new Rect(Bounds.Size);
        // Only the top-left radius is read, so the card is always drawn with uniform corners.
        double r = CornerRadius.TopLeft;
        var rrect = new RoundedRect(rect, r);
        // 地层
        IBrush bg, border;
        // The default branch covers every kind other than Silver, Gold and BlackGold, including
        // Private.
        switch (Kind)
        {
            case MetalKind.Silver:
                bg = Lin(0, 0, 1, 1, (0xEEEFF2, 1, 0), (0xC9CBD0, 1, .35), (0xE3E4E8, 1, .55), (0xA8AAB0, 1, 1));
                border = new SolidColorBrush(Colors.White, .65); break;
            case MetalKind.Gold:
                bg = Lin(0, 0, 1, 1, (0xF3D997, 1, 0), (0xD7AB52, 1, .4), (0xEECB7E, 1, .7), (0xB68638, 1, 1));
                border = new SolidColorBrush(LJ.C(0xFFE9B0, .75)); break;
            case MetalKind.BlackGold:
                bg = Lin(0, 0, 1, 1, (0x35291B, 1, 0), (0x1C1611, 1, .5), (0x2D2418, 1, 1));
                border = Lin(0, 0, 1, 1, (0xF6E3B4, .95, 0), (0xA67C3A, .6, .5), (0xE2C283, .95, 1));
                break;
            default:
                bg = Lin(0, 0, 1, 1, (0x23222B, 1, 0), (0x121217, 1, .6), (0x1A1A20, 1, 1));
                border = Lin(0, 0, 1, 1,
                    (0x7FB6FF, .85, 0), (0xC7A0FF, .75, .35), (0xFFA6C8, .7, .65), (0x8FE8C4, .85, 1));
                break;
        }
        // Drawn first with a transparent fill so only the shadow shows, beneath the background.
        ctx.DrawRectangle(Brushes.Transparent, null, rrect, BoxShadow);
        // The detail layers after this are clipped to the rounded rectangle so straight stripes
        // and full-rect fills stop at the corners.
        ctx.DrawRectangle(bg, null, rect, r, r);
        // 内层细节：拉丝亮面 + 斜纹/花纹
        using (ctx.PushClip(rrect))
        {
            if (Kind is MetalKind.Silver or MetalKind.Gold)
            {
                // 顶部亮面（银色更亮）
                var hi = Lin(0, 0, 1, 1,
                    (0xFFFFFF, 0, .3),
                    (0xFFFFFF, Kind == MetalKind.Silver ? .38 : .28, .46),
                    (0xFFFFFF, 0, .62));
                ctx.FillRectangle(hi, rect);
                // 右下压暗
                var dm = Lin(0, 0, 1, 1, (0x000000, 0, .7), (0x000000, .16, 1));
                ctx.FillRectangle(dm, rect);
            }
            // 拉丝
            var rng = new System.Random(Kind.GetHashCode() + 7);
            // One faint stripe every 2.4 pixels from y 3; a 100 pixel tall card gets 41 stripes,
            // from y 3 to y 99.
            for (double y = 3; y < rect.Height; y += 2.4)
            {
                bool light = rng.NextDouble() > .5;
                double a = rng.NextDouble() * ((Kind == MetalKind.Silver || Kind == MetalKind.Gold) ? .035 : .04);
                var c = light ? Colors.White : Colors.Black;
                // Each stripe starts somewhere in the left 30 percent and ends in the right 30
                // percent, so lengths vary from 40 to 100 percent of the width.
                double x0 = rng.NextDouble() * rect.Width * .3;
                double x1 = rect.Width - rng.NextDouble() * rect.Width * .3;
                ctx.DrawLine(new Pen(new SolidColorBrush(c, a), 1), new Point(x0, y), new Point(x1, y));
            }
            if (Kind == MetalKind.BlackGold)
            {
                // 波纹 + 辐射高光
                for (int i = 0; i < 9; i++)
                {
                    var geo = new StreamGeometry();
                    using (var gc = geo.Open())
                    {
                        // Wave i starts at 5 + 7i percent of the height, from 5 percent for i 0 to
                        // 61 percent for i 8.
                        double o = rect.Height * (.05 + i * .07);
                        gc.BeginFigure(new Point(0, o), false);
                        // Sampling every 6 pixels up to width + 6 carries the last point past the
                        // right edge, so the clipped line reaches it.
                        for (double x = 0; x <= rect.Width + 6; x += 6)
                        {
                            // Two sine terms with amplitudes 11 and 3 plus a 0.05 slope make each
                            // wave drift downward left to right; i shifts the phase so the waves
                            // do not coincide.
                            double yy = o + System.Math.Sin(x / 34.0 + i * 0.7) * 11 + System.Math.Sin(x / 17.0 + i) * 3 + x * 0.05;
                            gc.LineTo(new Point(x, yy));
                        }
                        gc.EndFigure(false);
                    }
                    // Alpha falls from .11 for the first wave to .07 for the ninth.
                    ctx.DrawGeometry(null, new Pen(new SolidColorBrush(LJ.C(0xE2C283, .11 - i * .005)), 1), geo);
                }
                ctx.FillRectangle(LJ.Radial(LJ.C(0xE2C283, .16), .2, 0, 220), rect);
            }
            if (Kind == MetalKind.Private)
            {
                ctx.FillRectangle(LJ.Radial(LJ.C(0x8EA2FF, .09), 1, 0, 200), rect);
            }
        }
        // 边框（单线近似渐变边）
        double bw = 1.5;
        // Deflating by half the 1.5 pen width keeps the stroke inside the bounds, and shrinking
        // the radius by the same amount keeps it concentric with the background corners.
        var borderRect = rect.Deflate(bw / 2);
        ctx.DrawRectangle(null, new Pen(border, bw), borderRect, r - bw / 2, r - bw / 2);
        base.Render(ctx);
    }
}

/// <summary>环形进度指示。</summary>
public class RingProgress : Control
{
    /// <summary>
    /// Expected range is 0 to 1, which Render clamps to; the default 1 shows a full ring.
    /// </summary>
    public static readonly StyledProperty<double> ProgressProperty =
        AvaloniaProperty.Register<RingProgress, double>(nameof(Progress), 1);
    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<RingProgress, string>(nameof(Title), "");
    public static readonly StyledProperty<string> CaptionProperty =
        AvaloniaProperty.Register<RingProgress, string>(nameof(Caption), "");
    public static readonly StyledProperty<double> TitleSizeProperty =
        AvaloniaProperty.Register<RingProgress, double>(nameof(TitleSize), 22);
    public static readonly StyledProperty<double> LineWidthProperty =
        AvaloniaProperty.Register<RingProgress, double>(nameof(LineWidth), 9);

    static RingProgress()
    {
        AffectsRender<RingProgress>(ProgressProperty, TitleProperty, CaptionProperty, TitleSizeProperty, LineWidthProperty);
    }

    public double Progress { get => GetValue(ProgressProperty); set => SetValue(ProgressProperty, value); }
    public string Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string Caption { get => GetValue(CaptionProperty); set => SetValue(CaptionProperty, value); }
    public double TitleSize { get => GetValue(TitleSizeProperty); set => SetValue(TitleSizeProperty, value); }
    public double LineWidth { get => GetValue(LineWidthProperty); set => SetValue(LineWidthProperty, value); }

    public override void Render(DrawingContext ctx)
    {
        // The radius fits the smaller side, less half the stroke and a 5.5 margin: a 120 square
        // with line width 9 gives r = (120 - 9) / 2 - 5.5 = 50.
        double size = System.Math.Min(Bounds.Width, Bounds.Height);
        double lw = LineWidth;
        double r = (size - lw) / 2 - 5.5;
        var c = new Point(Bounds.Width / 2, Bounds.Height / 2);
        ctx.DrawEllipse(null, new Pen(new SolidColorBrush(Colors.White, 0.08), lw), c, r, r);
        // The lower bound keeps a tiny arc at zero progress, which the round caps show as a dot.
        double prog = System.Math.Clamp(Progress, 0.001, 1);
        var stroke = new Pen(LJ.Linear(LJ.Acc2, LJ.Acc3, 0, 0, 1, 1), lw, null, PenLineCap.Round);
        // Near-complete progress draws a whole circle, since an arc whose end lands on its start
        // would be degenerate.
        if (prog >= 0.999)
            ctx.DrawEllipse(null, stroke, c, r, r);
        else
        {
            var start = new Point(c.X, c.Y - r);
            // The angle runs clockwise from the top: progress .25 puts the end at (c.X + r, c.Y),
            // the right side.
            double angle = prog * 2 * System.Math.PI;
            var end = new Point(
                c.X + r * System.Math.Sin(angle),
                c.Y - r * System.Math.Cos(angle));
            var geo = new StreamGeometry();
            using (var gc = geo.Open())
            {
                gc.BeginFigure(start, false);
                // The large-arc flag is set past one half so the longer of the two possible arcs
                // is taken; progress .75 sweeps three quarters.
                gc.ArcTo(end, new Size(r, r), 0, prog > 0.5, SweepDirection.Clockwise);
                gc.EndFigure(false);
            }
            ctx.DrawGeometry(null, stroke, geo);
        }
        var tf = new Typeface(new FontFamily(
            "avares://DralaNix/Assets/Fonts#Noto Sans SC Black"));
        var ft = new FormattedText(Title, System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, tf, TitleSize, new SolidColorBrush(LJ.Text));
        var tf2 = new Typeface(new FontFamily(
            "avares://DralaNix/Assets/Fonts#Noto Sans SC"));
        var cf = new FormattedText(Caption, System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, tf2, 11, new SolidColorBrush(LJ.Muted));
        // Title and caption stack with a 2 pixel gap, the pair is centred vertically on the ring's
        // centre, and each line is centred horizontally by its own width.
        double h = ft.Height + 2 + cf.Height;
        double y0 = c.Y - h / 2;
        ctx.DrawText(ft, new Point(c.X - ft.Width / 2, y0));
        ctx.DrawText(cf, new Point(c.X - cf.Width / 2, y0 + ft.Height + 2));
    }
}
