/*
 * Code-behind for the top-tabs navigation; it only loads its XAML.
 */
using System.Windows.Controls;

namespace LedProjekt.App.Views;

public partial class NavTopTabs : UserControl
{
    public NavTopTabs()
    {
        InitializeComponent();
    }
}
