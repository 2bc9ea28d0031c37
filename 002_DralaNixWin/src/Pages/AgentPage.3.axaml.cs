using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DralaNix.Win.Pages;

public partial class AgentPage : UserControl
{
    /// <summary>
    /// Loads the XAML that defines the BindItem and VipItem row templates.
    /// </summary>
    public AgentPage() => InitializeComponent();
}
