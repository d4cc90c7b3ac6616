/*
 * Shows or collapses the sidebar column according to the view model's NavigationStyle,
 * re-subscribing to its PropertyChanged whenever the DataContext changes. After the window loads,
 * it queues a background pass that checks OpenRGB availability and then runs device discovery.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using LedProjekt.App.ViewModels;

namespace LedProjekt.App.Views;

/// <summary>
/// Top-level shell window. Hosts the sidebar, header bar, and a ContentControl that renders the
/// currently-selected view. XAML supplies the controls;
/// this code-behind wires the MainViewModel into the window's DataContext.
/// </summary>
public partial class AppShellWindow : Window
{
    /// <summary>Matches the Sidebar's XAML Width.</summary>
    private const double SidebarWidth = 220;

    /// <summary>
    /// Null whenever the DataContext is not a MainViewModel.
    /// </summary>
    private MainViewModel? _vm;

    public AppShellWindow()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Loaded += OnWindowLoaded;
    }

    private void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        // Background priority lets the first render finish first. Errors from the OpenRGB check
        // are swallowed, so discovery still runs afterwards.
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, new Func<Task>(async () =>
        {
            var vm = _vm;
            if (vm is null) return;
            try { await vm.EnsureOpenRgbAvailableAsync(); } catch { }
            if (vm.DiscoverCommand.CanExecute(null)) vm.DiscoverCommand.Execute(null);
        }));
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unhooking the old view model stops it from changing this window's layout.
        if (e.OldValue is MainViewModel oldVm) oldVm.PropertyChanged -= OnVmPropertyChanged;
        _vm = e.NewValue as MainViewModel;
        if (_vm is not null)
        {
            _vm.PropertyChanged += OnVmPropertyChanged;
            ApplyNavigationStyle(_vm.NavigationStyle);
        }
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.NavigationStyle) && _vm is not null)
            ApplyNavigationStyle(_vm.NavigationStyle);
    }

    private void ApplyNavigationStyle(string style)
    {
        if (SidebarCol is null) return;
        // Any other value, including null, keeps the sidebar at full width. The match ignores
        // case, so "toptabs" also hides it.
        bool isTopTabs = string.Equals(style, "TopTabs", System.StringComparison.OrdinalIgnoreCase);
        SidebarCol.Width = isTopTabs ? new System.Windows.GridLength(0) : new System.Windows.GridLength(SidebarWidth);
    }
}
