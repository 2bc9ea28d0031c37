/*
 * Loads the studio page's markup, then sets the fill of its TimeGlow element in code.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Markup.Xaml;
using DralaNix.Win.Controls;

namespace DralaNix.Win.Pages;

public partial class StudioPage : UserControl
{
    public StudioPage()
    {
        // Must run first, because TimeGlow is only bound once the markup has loaded.
        InitializeComponent();
        TimeGlow.Fill = LJ.Radial(LJ.C(0xE2C283, 0.30), 0.5, 0.5, 158);
    }
}
