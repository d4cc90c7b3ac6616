using System.Windows;
using System.Windows.Controls;
using LedProjekt.App.ViewModels;

namespace LedProjekt.App.Views;

/// <summary>
/// HomeAssistant settings view. The password box is wired separately via
/// PasswordChanged because PasswordBox is not bindable for security reasons.
/// The view model's password is pushed into the box once on Loaded, and each
/// edit in the box is copied back to the view model.
/// </summary>
public partial class HomeAssistantView : UserControl
{
    /// <summary>
    /// Set while the view writes the box, so the PasswordChanged this raises is not copied back to
    /// the view model.
    /// </summary>
    private bool _syncing;

    public HomeAssistantView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        HaPasswordBox.PasswordChanged += OnPasswordChanged;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Initial push from VM into the password box.
        if (DataContext is HomeAssistantViewModel vm)
        {
            _syncing = true;
            // A null password is shown as an empty box; the finally block clears the flag even if
            // the assignment throws.
            try { HaPasswordBox.Password = vm.Password ?? string.Empty; }
            finally { _syncing = false; }
        }
    }

    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_syncing) return;
        if (DataContext is HomeAssistantViewModel vm)
            vm.Password = HaPasswordBox.Password;
    }
}
