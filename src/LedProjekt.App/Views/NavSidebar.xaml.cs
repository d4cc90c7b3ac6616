/*
 * Code-behind for the navigation sidebar; it only loads its XAML.
 */
using System.Windows.Controls;

namespace LedProjekt.App.Views;

public partial class NavSidebar : UserControl
{
    public NavSidebar()
    {
        InitializeComponent();
    }
}
