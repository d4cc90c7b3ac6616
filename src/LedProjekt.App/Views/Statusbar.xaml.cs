using System.Windows;
using System.Windows.Controls;

namespace LedProjekt.App.Views
{
    /// <summary>
    /// Interaction logic for Statusbar.xaml
    /// </summary>
    public partial class Statusbar : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML; no handlers here.
        /// </summary>
        public Statusbar()
        {
            InitializeComponent();
        }
    }
}
