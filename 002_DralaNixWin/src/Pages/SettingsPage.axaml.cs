/*
 * Commits the backend URL box to the MainViewModel data context when the box loses focus or Enter
 * is pressed; a null or other data context is ignored.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using DralaNix.Win.ViewModels;

namespace DralaNix.Win.Pages;

public partial class SettingsPage : UserControl
{
    public SettingsPage()
    {
        // Must run before the handlers below, since it loads the BackendBox they attach to.
        InitializeComponent();
        BackendBox.LostFocus += (_, __) =>
            (DataContext as MainViewModel)?.CommitBackendUrl();
        BackendBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
                (DataContext as MainViewModel)?.CommitBackendUrl();
        };
    }
}
