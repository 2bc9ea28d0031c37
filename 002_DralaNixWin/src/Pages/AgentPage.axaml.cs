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
    /// InitializeComponent loads the paired AXAML, which holds the row templates (BindItem, VipItem,
    /// AgentRowTemplate, CommissionRowTemplate); InitializeLayout then builds the page in code and
    /// sets Content, so it must run second.
    /// </summary>
    public AgentPage()
    {
        InitializeComponent();
        InitializeLayout();
    }
}
