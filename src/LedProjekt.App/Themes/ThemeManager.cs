using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace LedProjekt.App.Themes;

/// <summary>
/// Runtime theme switcher. Maintains a single canonical resource dictionary
/// inside <c>Application.Current.Resources.MergedDictionaries</c> and swaps
/// it out when the user picks a different theme.
///
/// Pack URIs are resolved at runtime; names match the XAML in Themes/*.xaml
/// compiled into the LedProjekt.App assembly.
/// </summary>
public static class ThemeManager
{
    /// <summary>Canonical name applied when no theme has been chosen yet.</summary>
    public const string DefaultTheme = "DarkPro";

    /// <summary>
    /// Guards _activeTheme, which ActiveTheme may read from any thread while the swap runs on the
    /// UI thread.
    /// </summary>
    private static readonly object SyncRoot = new();
    private static string _activeTheme = DefaultTheme;

    /// <summary>Name of the theme currently applied, or <see cref="DefaultTheme"/> before the first call.</summary>
    public static string ActiveTheme
    {
        get { lock (SyncRoot) return _activeTheme; }
    }

    /// <summary>
    /// Event raised on the UI thread after a theme has been re-applied
    /// (i.e. the resource dictionary has been replaced). Subscribers that
    /// cache things like <c>Geometry</c> or <c>Brush</c> references can use
    /// this to re-resolve from <c>FindResource</c>.
    /// </summary>
    public static event EventHandler? ThemeChanged;

    /// <summary>
    /// Apply the theme by name on the UI thread. Unknown names fall back to
    /// <see cref="DefaultTheme"/> silently. Safe to call multiple times.
    /// </summary>
    public static void ApplyTheme(string? name)
    {
        Application app = Application.Current
            ?? throw new InvalidOperationException(
                "ThemeManager.ApplyTheme requires Application.Current to be initialized.");

        (string canonicalName, Uri uri) = ResolveTheme(name);

        // Force the swap onto the UI thread — ResourceDictionary mutations
        // from other threads throw or silently corrupt state.
        var dispatcher = app.Dispatcher;
        // Invoke blocks, so a background caller returns only after the swap and any ThemeChanged
        // handlers have run on the UI thread.
        if (!dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => ApplySwap(app, uri, canonicalName));
            return;
        }
        ApplySwap(app, uri, canonicalName);
    }

    private static void ApplySwap(Application app, Uri uri, string canonicalName)
    {
        // Setting Source loads the XAML at once. If that throws, the merged list is left
        // untouched.
        var newDict = new ResourceDictionary { Source = uri };

        // Replace any existing theme dictionary (identified by Source) with
        // the new one; on first apply there is none yet, so it is added.
        Collection<ResourceDictionary> merged = app.Resources.MergedDictionaries;
        int replaceIdx = -1;
        for (int i = 0; i < merged.Count; i++)
        {
            var src = merged[i].Source;
            // Theme dictionaries are recognised only by these three pack URIs. A new theme must be
            // listed here as well as in ResolveTheme, or each apply would append another
            // dictionary.
            if (src == PackUriFor(DefaultTheme) || src == PackUriFor("Glass") || src == PackUriFor("Gaming"))
            {
                replaceIdx = i;
                break;
            }
        }
        // Replacing in place keeps the theme at its position in the merge order, so dictionaries
        // merged after it still override its keys.
        if (replaceIdx < 0) merged.Add(newDict);
        else merged[replaceIdx] = newDict;

        bool themeActuallyChanged;
        lock (SyncRoot)
        {
            // Re-applying the current theme still reloads the dictionary but raises no event. The
            // first apply of DefaultTheme raises none either, since _activeTheme starts there.
            themeActuallyChanged = !string.Equals(_activeTheme, canonicalName, StringComparison.Ordinal);
            _activeTheme = canonicalName;
        }

        // Only fire ThemeChanged when the theme really changed.
        if (themeActuallyChanged)
        {
            ThemeChanged?.Invoke(null, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Matching ignores case but always returns the canonical spelling, e.g. "glass" gives "Glass".
    /// Unknown names map to DefaultTheme.
    /// </summary>
    private static (string CanonicalName, Uri Uri) ResolveTheme(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return (DefaultTheme, PackUriFor(DefaultTheme));
        if (string.Equals(name, DefaultTheme, StringComparison.OrdinalIgnoreCase))
            return (DefaultTheme, PackUriFor(DefaultTheme));
        if (string.Equals(name, "Glass", StringComparison.OrdinalIgnoreCase))
            return ("Glass", PackUriFor("Glass"));
        if (string.Equals(name, "Gaming", StringComparison.OrdinalIgnoreCase))
            return ("Gaming", PackUriFor("Gaming"));
        return (DefaultTheme, PackUriFor(DefaultTheme));
    }

    private static Uri PackUriFor(string canonicalName) =>
        new($"pack://application:,,,/LedProjekt.App;component/Themes/{canonicalName}.xaml", UriKind.Absolute);
}
