/*
 * Converts a navigation-style string into a Visibility. Each of the two shared instances keeps a
 * fixed value to match, and the private constructor means no other instances can be created.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LedProjekt.App.Views;

public sealed class NavStyleToVisibility : IValueConverter
{
    public static NavStyleToVisibility Sidebar { get; } = new("Sidebar");
    public static NavStyleToVisibility TopTabs { get; } = new("TopTabs");

    private readonly string _matchValue;

    private NavStyleToVisibility(string matchValue)
    {
        _matchValue = matchValue;
    }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The comparison ignores case. Null, a non-string value or any other text collapses the
        // element.
        if (value is string s && string.Equals(s, _matchValue, StringComparison.OrdinalIgnoreCase))
            return Visibility.Visible;

        return Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException("NavStyleToVisibility is a one-way converter.");
}
