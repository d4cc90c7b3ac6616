using System.Windows.Controls;

namespace LedProjekt.App.Views;

/// <summary>CPU hardware monitoring view — shows CPU usage, temperature, clock, package power, and per-core load bars.</summary>
public partial class CpuView : UserControl
{
    /// <summary>
    /// Layout and bindings are all in XAML; nothing else to wire here.
    /// </summary>
    public CpuView() => InitializeComponent();
}
