/*
 * Avalonia user control whose constructor just loads its markup-defined visual tree.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using DralaNix.Win;
using DralaNix.Win.Controls;

namespace DralaNix.Win.Pages;

public partial class AccountMenu : UserControl
{
    public AccountMenu()
    {
        InitializeComponent();
    }
}
