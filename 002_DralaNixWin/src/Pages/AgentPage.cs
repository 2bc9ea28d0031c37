/*
 * Builds a rounded card for one record. The top row holds the time and a coloured status, and the
 * amount and a wrapping note sit below it. Each text field is bound by property name (When,
 * Status, StatusBrush, Amount, Note), so values come from whatever object becomes the card's
 * DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace DralaNix.Win.Pages;

public partial class AgentPage : UserControl
{
    /// <summary>
    /// Each call returns a new control tree, so cards never share visual instances.
    /// </summary>
    private static Control BuildRecordItem()
    {
        return new Border
        {
            CornerRadius = new CornerRadius(14),
            Background = Brush.Parse("#0FFFFFFF"),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 0, 0, 8),
            Child = new StackPanel
            {
                Spacing = 3,
                Children =
                {
                    new Grid
                    {
                        // The star column takes the leftover width and the Auto column fits the
                        // status text, which keeps the status pinned right.
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Children =
                        {
                            new TextBlock
                            {
                                // The ! indexer binds to the named property of the inherited
                                // DataContext.
                                [!TextBlock.TextProperty] = new Binding("When"),
                                Classes = { "muted" },
                                FontSize = 11.5
                            },
                            new TextBlock
                            {
                                [Grid.ColumnProperty] = 1,
                                [!TextBlock.TextProperty] = new Binding("Status"),
                                [!TextBlock.ForegroundProperty] = new Binding("StatusBrush"),
                                FontSize = 12,
                                FontWeight = FontWeight.Bold
                            }
                        }
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Amount"),
                        FontSize = 13,
                        FontWeight = FontWeight.Bold
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Note"),
                        Classes = { "muted" },
                        FontSize = 11.5,
                        TextWrapping = TextWrapping.Wrap
                    }
                }
            }
        };
    }
}
