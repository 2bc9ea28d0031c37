/*
 * Avalonia user control whose constructor loads the layout from its paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace DralaNix.Win.Pages;

public partial class ScreenPage : UserControl
{
    public ScreenPage()
    {
        InitializeComponent();
    }
}
