using Avalonia.Controls;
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
    }
}
