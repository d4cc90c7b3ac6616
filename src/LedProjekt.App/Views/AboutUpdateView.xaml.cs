/*
 * WPF user control whose constructor only loads its XAML-defined layout.
 */
namespace LedProjekt.App.Views;

public partial class AboutUpdateView : System.Windows.Controls.UserControl
{
    public AboutUpdateView()
    {
        InitializeComponent();
    }
}
