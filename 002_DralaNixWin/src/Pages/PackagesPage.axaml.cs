/*
 * Avalonia page control whose constructor only loads its XAML-declared layout.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace DralaNix.Win.Pages;

public partial class PackagesPage : UserControl
{
    public PackagesPage()
    {
        InitializeComponent();
    }
}
