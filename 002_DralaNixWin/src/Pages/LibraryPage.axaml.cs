/*
 * Defines a user control whose layout comes entirely from its paired markup.
 */
using Avalonia.Controls;
using DralaNix.Win.Controls;

namespace DralaNix.Win.Pages;

public partial class LibraryPage : UserControl
{
    public LibraryPage() => InitializeComponent();
}
