using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace LedProjekt.App.Controls;

/// <summary>
/// Segmented button (pill-row variant): a single-select radio group rendered as
/// a row of <see cref="ToggleButton"/> pills styled by "PillRowToggleItemStyle".
///
/// DependencyProperty:
///   <see cref="SelectedItem"/> — the currently-checked item (or null when none).
/// Routed event:
///   <see cref="PillClicked"/> — raised on every pill click; Source is the clicked
///   pill's <see cref="ToggleButton"/>.
///
/// A click writes the pill's <c>Content</c> back to <see cref="SelectedItem"/>;
/// the control enforces single-select after each click.
/// </summary>
public class PillRowToggle : ItemsControl
{
    /// <summary>
    /// Set around every programmatic IsChecked write and SelectedItem update, so
    /// OnSelectedItemChanged does not re-enter SyncChecked while the pills are being changed by the
    /// control itself.
    /// </summary>
    private bool _suppressSync;

    /// <summary>
    /// Two-way by default, so a binding without an explicit Mode still receives the value set by a
    /// pill click.
    /// </summary>
    public static readonly DependencyProperty SelectedItemProperty =
        DependencyProperty.Register(
            nameof(SelectedItem),
            typeof(string),
            typeof(PillRowToggle),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnSelectedItemChanged));

    /// <summary>
    /// Raised on every pill click. <c>RoutedEventArgs.Source</c> is the clicked
    /// pill's <see cref="ToggleButton"/>.
    /// </summary>
    public static readonly RoutedEvent PillClickedEvent =
        EventManager.RegisterRoutedEvent(
            nameof(PillClicked),
            RoutingStrategy.Bubble,
            typeof(RoutedEventHandler),
            typeof(PillRowToggle));

    /// <summary>The currently-checked item (string) or null when none checked.</summary>
    public string? SelectedItem
    {
        get => (string?)GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }

    /// <summary>Routed click event raised on every pill interaction.</summary>
    public event RoutedEventHandler PillClicked
    {
        add => AddHandler(PillClickedEvent, value);
        remove => RemoveHandler(PillClickedEvent, value);
    }

    static PillRowToggle()
    {
        FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
            typeof(PillRowToggle),
            new FrameworkPropertyMetadata(typeof(PillRowToggle)));
    }

    public PillRowToggle()
    {
        EnsureThemeResourcesLoaded();

        // Containers do not exist yet when ItemsSource is assigned, so the checked state is
        // applied again once the generator reports ContainersGenerated.
        ItemContainerGenerator.StatusChanged += OnGeneratorStatusChanged;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Detaches both handlers on the first unload; a control that is unloaded and loaded again no
    /// longer resyncs on generator changes.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        ItemContainerGenerator.StatusChanged -= OnGeneratorStatusChanged;
        Unloaded -= OnUnloaded;
    }

    private void OnGeneratorStatusChanged(object? sender, EventArgs e)
    {
        if (ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
        {
            SyncChecked();
        }
    }

    protected override DependencyObject GetContainerForItemOverride()
    {
        var button = new ToggleButton
        {
            Style = TryFindResource("PillRowToggleItemStyle") as Style
        };
        // Handled in the preview up-event, so the control decides the checked state before
        // ToggleButton's own click toggling runs. A keyboard click (Space or Enter) toggles first
        // and then raises Click, where the same handler sets the checked state again.
        button.PreviewMouseLeftButtonUp += OnItemPreviewClick;
        button.Click += OnItemPreviewClick;
        return button;
    }

    protected override bool IsItemItsOwnContainerOverride(object item) => false;

    protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
    {
        base.PrepareContainerForItemOverride(element, item);

        if (element is ToggleButton pill)
        {
            // Content is the item's string form, and a click writes it back to SelectedItem, so a
            // selection round-trips only for items whose ToString is stable and distinct.
            pill.Content = item?.ToString() ?? string.Empty;

            // A null or empty SelectedItem never checks a pill, even when an item's string form is
            // empty.
            if (!string.IsNullOrEmpty(SelectedItem)
                && string.Equals(item?.ToString(), SelectedItem, StringComparison.Ordinal))
            {
                _suppressSync = true;
                try { pill.IsChecked = true; }
                finally { _suppressSync = false; }
            }
        }
    }

    protected override void ClearContainerForItemOverride(DependencyObject element, object item)
    {
        if (element is ToggleButton pill)
        {
            // Matches the subscription made in GetContainerForItemOverride, so a recycled or
            // removed pill does not keep a handler.
            pill.PreviewMouseLeftButtonUp -= OnItemPreviewClick;
            pill.Click -= OnItemPreviewClick;
        }

        base.ClearContainerForItemOverride(element, item);
    }

    private void OnItemPreviewClick(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton clicked)
        {
            return;
        }

        // A mouse release counts only when the press began on this pill and the pointer is still
        // on it; otherwise ToggleButton's own button-up releases the capture without a click.
        if (e is MouseButtonEventArgs && !clicked.IsPressed)
        {
            return;
        }

        var newValue = clicked.Content as string;
        // A pill whose Content is not a string ends the method here, so it neither changes the
        // selection nor raises PillClicked.
        if (newValue is null)
        {
            return;
        }

        // Reset every pill first so single-select holds before the new state lands.
        _suppressSync = true;
        try
        {
            // Only realized containers are visited; an unrealized pill keeps its old state until
            // PrepareContainerForItemOverride or SyncChecked reaches it.
            for (var i = 0; i < Items.Count; i++)
            {
                if (ItemContainerGenerator.ContainerFromIndex(i) is ToggleButton other)
                {
                    // Clicking the pill that is already checked leaves it checked, so the row
                    // never ends up with no selection through a click.
                    other.IsChecked = ReferenceEquals(other, clicked);
                }
            }

            if (!string.Equals(SelectedItem, newValue, StringComparison.Ordinal))
            {
                // SetCurrentValue keeps any existing binding on SelectedItem, where SetValue would
                // replace it with a local value.
                SetCurrentValue(SelectedItemProperty, newValue);
            }
        }
        finally
        {
            _suppressSync = false;
        }

        RaiseEvent(new RoutedEventArgs(PillClickedEvent, clicked));

        // Marking the up-event handled keeps ToggleButton from finishing the press, so the capture
        // it took on mouse-down has to be released here.
        if (clicked.IsMouseCaptured)
        {
            clicked.ReleaseMouseCapture();
        }

        // Stops ToggleButton from flipping IsChecked again after the explicit assignment above.
        e.Handled = true;
    }

    private static void OnSelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PillRowToggle toggle)
        {
            return;
        }

        if (toggle._suppressSync)
        {
            return;
        }

        toggle.SyncChecked();
    }

    private void SyncChecked()
    {
        var selected = SelectedItem;
        for (var i = 0; i < Items.Count; i++)
        {
            if (ItemContainerGenerator.ContainerFromIndex(i) is not ToggleButton pill)
            {
                continue;
            }
            var content = Items[i]?.ToString();
            // Compares with the item's string form, ordinally, as PrepareContainerForItemOverride
            // does, so a selection that matches no item unchecks every pill.
            var shouldBeChecked = !string.IsNullOrEmpty(selected)
                && string.Equals(content, selected, StringComparison.Ordinal);

            _suppressSync = true;
            try { pill.IsChecked = shouldBeChecked; }
            finally { _suppressSync = false; }
        }
    }

    protected override void OnItemsSourceChanged(System.Collections.IEnumerable? oldValue, System.Collections.IEnumerable? newValue)
    {
        base.OnItemsSourceChanged(oldValue, newValue);
        // Deferred to ContextIdle so that it runs after the new containers have been generated and
        // prepared.
        Dispatcher.BeginInvoke((Action)SyncChecked, System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// Merges the control's resource dictionary into the application resources once, so the item
    /// style lookup in GetContainerForItemOverride succeeds without a manual merge. Any failure is
    /// swallowed, and the pills then get no style.
    /// </summary>
    private static void EnsureThemeResourcesLoaded()
    {
        try
        {
            if (Application.Current is null)
            {
                return;
            }

            var source = new Uri(
                "pack://application:,,,/LedProjekt.App;component/Controls/PillRowToggle.xaml",
                UriKind.Absolute);

            foreach (var dict in Application.Current.Resources.MergedDictionaries)
            {
                // The match is on the file-name suffix, so a dictionary that is already merged
                // under a different URI form still counts as loaded.
                if (dict.Source is not null && dict.Source.OriginalString.EndsWith(
                        "PillRowToggle.xaml", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            var pillDict = new ResourceDictionary { Source = source };
            Application.Current.Resources.MergedDictionaries.Add(pillDict);
        }
        catch
        {
        }
    }
}
