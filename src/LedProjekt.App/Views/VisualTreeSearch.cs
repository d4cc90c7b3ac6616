using System.Windows;
using System.Windows.Media;

namespace LedProjekt.App.Views;

/// <summary>
/// Findet das erste Element mit vorgegebenem Typ wenn man ein
/// DependencyObject (typischerweise ein OriginalSource der gerade geklickten
/// Maus) hochwandert. Nutzung: <c>VisualTreeSearch.FindVisualAncestor&lt;Button&gt;(src)</c>.
/// </summary>
internal static class VisualTreeSearch
{
    internal static T? FindVisualAncestor<T>(DependencyObject? from) where T : DependencyObject
    {
        // Falls back to the logical parent when there is no visual parent, so content elements
        // such as a Run inside a TextBlock, which are not visuals, still reach the enclosing control.
        for (var current = from; current != null; current = (current is Visual ? VisualTreeHelper.GetParent(current) : null) ?? LogicalTreeHelper.GetParent(current))
        {
            // The start element itself is tested first, so a source that already is a T is
            // returned as is.
            if (current is T match) return match;
        }
        return null;
    }

    /// <summary>Findet den DataContext, der als T typisiert ist, im Visual-Tree-Pfad nach oben.</summary>
    internal static T? FindAncestorDataContextOfType<T>(DependencyObject? from) where T : class
    {
        for (var current = from; current != null; current = (current is Visual ? VisualTreeHelper.GetParent(current) : null) ?? LogicalTreeHelper.GetParent(current))
        {
            // Elements whose DataContext is null or of another type are skipped; the nearest
            // matching one wins, even if an outer element carries another T.
            if (current is FrameworkElement fe && fe.DataContext is T dc) return dc;
        }
        return null;
    }
}
