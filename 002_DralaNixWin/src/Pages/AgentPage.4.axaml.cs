using Avalonia.Controls;

namespace DralaNix.Win.Pages;

public partial class AgentPage : UserControl
{
}
