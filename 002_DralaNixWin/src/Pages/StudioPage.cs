/*
 * Builds, in code, the visuals for a horizontal row of selectable model items. Each item is a
 * 64-pixel column with a name label under a 64×86 image cell. The cell layers a selection ring, a
 * rounded thumbnail and an in-use badge. Every value shown comes from bindings to the item's Name,
 * Image and IsSelected properties.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace DralaNix.Win.Pages;

public partial class StudioPage : UserControl
{
    /// <summary>
    /// Each call creates a new StackPanel, which lays the items out left to right with 10 pixels
    /// between them.
    /// </summary>
    private static readonly FuncTemplate<Panel?> ModelItemsPanel = new(() => new StackPanel
    {
        Orientation = Avalonia.Layout.Orientation.Horizontal,
        Spacing = 10
    });

    /// <summary>
    /// Both lambda arguments are ignored, so every item gets an identical control tree, filled only
    /// through bindings against its data context.
    /// </summary>
    private static readonly FuncDataTemplate<object> ModelItemTemplate = new((_, _) => BuildModelItem());

    private static Control BuildModelItem()
    {
        // Opaque ARGB brush, shared by the selection ring and the badge.
        var accent = new ImmutableSolidColorBrush(0xFFE2C283);

        // A margin of -3 pushes the ring 3 pixels past the cell on every side. Its radius of 17 is
        // the thumbnail's 14 plus those 3, which keeps the two corners concentric.
        var selectionRing = new Border
        {
            Margin = new Thickness(-3),
            CornerRadius = new CornerRadius(17),
            BorderBrush = accent,
            BorderThickness = new Thickness(2),
            [!Visual.IsVisibleProperty] = new Binding("IsSelected"),
            BoxShadow = BoxShadows.Parse("0 5 9 0 #59E2C283")
        };

        // ClipToBounds with a radius of 14 trims the UniformToFill image, which overflows the cell
        // to fill it, to the rounded shape.
        var thumbnail = new Border
        {
            CornerRadius = new CornerRadius(14),
            ClipToBounds = true,
            BorderBrush = new ImmutableSolidColorBrush(0x14FFFFFF),
            BorderThickness = new Thickness(1),
            Child = new Image
            {
                [!Image.SourceProperty] = new Binding("Image"),
                Stretch = Stretch.UniformToFill
            }
        };

        // The badge binds to the same IsSelected as the ring, so both appear and disappear
        // together.
        var inUseBadge = new Border
        {
            [!Visual.IsVisibleProperty] = new Binding("IsSelected"),
            Height = 16,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(6, 0, 6, 0),
            Margin = new Thickness(4),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Background = accent,
            Child = new TextBlock
            {
                Text = "使用中",
                FontSize = 9.5,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFF1A1206),
                VerticalAlignment = VerticalAlignment.Center
            }
        };

        // The fixed width of 64 makes long names trim with an ellipsis instead of widening the
        // column.
        return new StackPanel
        {
            Spacing = 4,
            Width = 64,
            Children =
            {
                new Panel
                {
                    // The Panel draws its children in order, so the ring lies behind the thumbnail
                    // and the badge sits on top.
                    Width = 64,
                    Height = 86,
                    Children = { selectionRing, thumbnail, inUseBadge }
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Name"),
                    FontSize = 11.5,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Classes = { "muted" }
                }
            }
        };
    }
}
