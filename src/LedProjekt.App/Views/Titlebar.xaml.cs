using System.Windows;
using System.Windows.Controls;

namespace LedProjekt.App.Views
{
    public partial class Titlebar : UserControl
    {
        public Titlebar()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Walk to the host Window each call rather than caching — the lookup works
        /// once the visual tree is connected.
        /// </summary>
        private Window? HostWindow => Window.GetWindow(this);

        /// <summary>
        /// Does nothing while the control is not inside a Window.
        /// </summary>
        private void MinBtn_Click(object sender, RoutedEventArgs e)
        {
            if (HostWindow is { } w)
                w.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Any state other than Maximized, including Minimized, switches to Maximized.
        /// </summary>
        private void MaxBtn_Click(object sender, RoutedEventArgs e)
        {
            if (HostWindow is not { } w)
                return;

            w.WindowState = w.WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            HostWindow?.Close();
        }
    }
}
