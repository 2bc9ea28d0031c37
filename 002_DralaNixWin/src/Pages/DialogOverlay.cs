/*
 * Loads the dialog overlay's markup through generated InitializeComponent.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DralaNix.Win.Pages;

public partial class DialogOverlay : UserControl
{
    public DialogOverlay()
    {
        this.InitializeComponent();
    }
}
