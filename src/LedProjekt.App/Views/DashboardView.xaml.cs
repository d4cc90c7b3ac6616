using System.Windows.Controls;

namespace LedProjekt.App.Views;

/// <summary>Overview page — top status bar with CPU / GPU in compact form. Underneath: keyboard render path, discovery banner, + device list + expanded details.</summary>
public partial class DashboardView : UserControl
{
    /// <summary>
    /// Layout and bindings are all in XAML; nothing else to wire here.
    /// </summary>
    public DashboardView() => InitializeComponent();
}
