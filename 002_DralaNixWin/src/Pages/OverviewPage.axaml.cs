using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using DralaNix.Win.Services;

namespace DralaNix.Win.Pages;

public partial class OverviewPage : UserControl
{
    /// <summary>
    /// Code-behind for the overview page; the layout lives in the matching XAML.
    /// </summary>
    public OverviewPage()
    {
        // Must run first: it builds the XAML tree the page depends on.
        InitializeComponent();
        // The list templates are built in code (OverviewPage.2/.3); the lists named in the XAML take them.
        WeekBars.ItemsPanel = BarPanel;
        WeekBars.ItemTemplate = BarItem;
        WeekLabels.ItemsPanel = LabelPanel;
        WeekLabels.ItemTemplate = LabelItem;
        History.ItemTemplate = HistoryRow;
        Tiles.ItemsPanel = ThreeColumnPanel;
        Tiles.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildUploadSlot());
    }
}
