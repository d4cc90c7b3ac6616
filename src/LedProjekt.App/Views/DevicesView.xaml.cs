using System.Windows.Controls;

namespace LedProjekt.App.Views;

/// <summary>Devices selection workspace: sidebar device list + selected-device control panel + zone/segment lists + discard/apply row.</summary>
public partial class DevicesView : UserControl
{
    /// <summary>
    /// Layout and bindings are all in XAML; nothing else to wire here.
    /// </summary>
    public DevicesView() => InitializeComponent();
}
