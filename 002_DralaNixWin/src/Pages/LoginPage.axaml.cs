/*
 * Sends the "cmd:dologin" command to the page's MainViewModel when Enter is pressed anywhere
 * inside it.
 */
using Avalonia.Controls;
using Avalonia.Input;
using DralaNix.Win.ViewModels;

namespace DralaNix.Win.Pages;

public partial class LoginPage : UserControl
{
    public LoginPage()
    {
        InitializeComponent();
        // Tunnel routing lets the page see Enter before focused child controls, and marking it
        // handled keeps them from also acting on it.
        AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Enter && DataContext is MainViewModel vm)
            {
                vm.Execute("cmd:dologin");
                e.Handled = true;
            }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }
}
