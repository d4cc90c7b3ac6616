using System.Windows.Controls;

namespace LedProjekt.App.Views;

/// <summary>Placeholder rendered when the selected nav item has no view wired yet.</summary>
public partial class EmptyViewPlaceholder : UserControl
{
    /// <summary>
    /// Layout is all in XAML; nothing else to wire here.
    /// </summary>
    public EmptyViewPlaceholder() => InitializeComponent();
}
