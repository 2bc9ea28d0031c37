using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace DralaNix.Win.Pages;

public partial class AgentPage : UserControl
{
    /// <summary>
    /// InitializeComponent loads the paired AXAML layout; without it the page stays empty.
    /// </summary>
    public AgentPage() => InitializeComponent();
}
