/*
 * Code-behind for the network page; it only loads its XAML.
 */
using System.Windows.Controls;

namespace LedProjekt.App.Views;

public partial class NetworkView : UserControl
{
    public NetworkView()
    {
        InitializeComponent();
    }
}
