/*
 * Builds one tile with a 112-high frame that stacks an upload prompt and an image preview in the
 * same cell, and a name caption below it. All content comes from bindings against whatever data
 * context the tile inherits, so one factory serves both kinds of item. The item's IsUpload and
 * IsNotUpload values decide which layer shows.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using DralaNix.Win.Controls;

namespace DralaNix.Win.Pages;

public partial class OverviewPage : UserControl
{
    static Control BuildUploadSlot()
    {
        var slot = new StackPanel
        {
            Spacing = 5,
            Margin = new Thickness(0, 0, 0, 10),
            HorizontalAlignment = HorizontalAlignment.Center,
            Width = 105,
            Cursor = new Cursor(StandardCursorType.Hand),
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
        };
        // Tag carries the item's ClickTag, so code that gets a pointer event on the tile can tell
        // items apart without holding the item itself.
        slot[!Control.TagProperty] = new Binding("ClickTag");

        // A Panel overlays its children, so the upload layer and the image border take up the same
        // space.
        var frame = new Panel { Height = 112 };
        slot.Children.Add(frame);

        var uploadPanel = new Panel();
        // If IsUpload and IsNotUpload are both true or both false, both layers or neither will
        // show, so the item must keep them opposite.
        uploadPanel[!Visual.IsVisibleProperty] = new Binding("IsUpload");
        frame.Children.Add(uploadPanel);

        uploadPanel.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(14),
            Background = new ImmutableSolidColorBrush(0x0AFFFFFF),
        });

        // Drawn over the filled border as a dashed outline with 5-unit dashes, 5-unit gaps and the
        // same 14 corner radius.
        uploadPanel.Children.Add(new Rectangle
        {
            RadiusX = 14,
            RadiusY = 14,
            Stroke = new ImmutableSolidColorBrush(0x38E2C283),
            StrokeThickness = 1.2,
            StrokeDashArray = new AvaloniaList<double> { 5, 5 },
        });

        var prompt = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 6,
        };
        uploadPanel.Children.Add(prompt);

        prompt.Children.Add(new Border
        {
            Width = 30,
            Height = 30,
            CornerRadius = new CornerRadius(15),
            Background = new ImmutableSolidColorBrush(0x14FFFFFF),
            Child = new Icon
            {
                Name = "plus",
                Width = 14,
                Height = 14,
                Stroke = 2,
                Foreground = new ImmutableSolidColorBrush(0xFFA29887),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        });

        var promptText = new TextBlock
        {
            Text = "上传形象",
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        promptText.Classes.Add("muted");
        prompt.Children.Add(promptText);

        var image = new Image { Stretch = Stretch.UniformToFill };
        image[!Image.SourceProperty] = new Binding("Image");

        // ClipToBounds makes the rounded corners crop the image, which UniformToFill may scale
        // past the frame's edges.
        var imageBorder = new Border
        {
            CornerRadius = new CornerRadius(14),
            ClipToBounds = true,
            BorderBrush = new ImmutableSolidColorBrush(0x1AFFFFFF),
            BorderThickness = new Thickness(1),
            Child = image,
        };
        imageBorder[!Visual.IsVisibleProperty] = new Binding("IsNotUpload");
        frame.Children.Add(imageBorder);

        var caption = new TextBlock
        {
            FontSize = 11.5,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        caption[!TextBlock.TextProperty] = new Binding("Name");
        // The colour also comes from the item, so each caption can be tinted on its own.
        caption[!TextBlock.ForegroundProperty] = new Binding("NameBrush");
        slot.Children.Add(caption);

        return slot;
    }
}
