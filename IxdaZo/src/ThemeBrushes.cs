/*
 * Hands out brushes for resource keys and keeps them in step with the theme. Get checks, in order:
 * a brush painted by ThemeService, then the app resources under system high contrast, then a
 * cached followed brush, then a solid color found in the current theme's dictionaries. Only that
 * last kind is copied into Followed. On ThemeService.Changed, Repaint recolors the cached brushes
 * in place, so holders see the new colors. Res<T> sends brush values through Get and casts other
 * resources directly.
 */
namespace IxdaZo;

using IxdaZo.Features.Settings;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;

/// <summary>
/// The app's one brush source, painted from the theme
/// (<see cref="ThemeService"/>). Brushes handed out before a change follow the
/// change, because everything read through here was painted here.
/// </summary>
public static class ThemeBrushes
{
    /// <summary>
    /// Holds one live brush per key, the same instance for every caller.
    /// </summary>
    private static readonly Dictionary<string, SolidColorBrush> Followed = new();
    /// <summary>
    /// Makes Repaint subscribe to ThemeService.Changed only once, on the first cached brush.
    /// </summary>
    private static bool _watching;

    public static Brush Get(string key)
    {
        if (ThemeService.Painted(key) is { } painted) return painted;
        if (ThemeService.SystemHighContrast)
            return (Brush)Application.Current.Resources[key];
        if (Followed.TryGetValue(key, out var brush)) return brush;
        var fetched = InMode(key, ThemeService.Dark);
        if (fetched is not SolidColorBrush source)
            return fetched as Brush ?? (Brush)Application.Current.Resources[key];
        // A copy is made so that Repaint's changes never alter the brush owned by the theme
        // dictionary.
        var live = new SolidColorBrush(source.Color) { Opacity = source.Opacity };
        Followed[key] = live;
        if (!_watching)
        {
            _watching = true;
            ThemeService.Changed += Repaint;
        }
        return live;
    }

    /// <summary>For non-brush resources (corner radii, thicknesses) — same
    /// keys the dictionaries already carry.</summary>
    public static T Res<T>(string key)
    {
        var value = Application.Current.Resources[key];
        // Brush values go through Get so they follow the theme. A T that does not match the stored
        // value throws InvalidCastException.
        return value is Brush b ? (T)(object)Get(key) : (T)value;
    }

    private static void Repaint()
    {
        foreach (var (key, brush) in Followed)
        {
            // A key whose value is no longer a solid color keeps its old color.
            if (InMode(key, ThemeService.Dark) is not SolidColorBrush c) continue;
            brush.Color = c.Color;
            brush.Opacity = c.Opacity;
        }
    }

    private static object? InMode(string key, bool dark)
    {
        try
        {
            // Theme names are tried in the order ThemeKeys.Dictionaries yields them, and the first
            // match wins. Exceptions are logged and give null.
            foreach (var theme in Taltedex.Core.Settings.ThemeKeys.Dictionaries(dark, false))
            {
                if (Find(Application.Current.Resources, theme, key, 0) is { } found) return found;
            }
        }
        catch (Exception e) { Services.AppLog.Note("settings", $"theme key {key} not read: {e.GetType().Name}"); }
        return null;
    }

    private static object? Find(ResourceDictionary dictionary, string theme, string key, int depth)
    {
        // The depth cap ends the search on very deep or cyclic merge chains.
        if (depth > 8) return null;
        if (dictionary.ThemeDictionaries.TryGetValue(theme, out var entry)
            && entry is ResourceDictionary inTheme)
        {
            if (inTheme.TryGetValue(key, out var value)) return value;
            // Merged dictionaries are searched last to first, so later merges override earlier
            // ones. Inside a theme dictionary only one level of merges is searched.
            for (int i = inTheme.MergedDictionaries.Count - 1; i >= 0; i--)
                if (inTheme.MergedDictionaries[i].TryGetValue(key, out var merged)) return merged;
        }
        for (int i = dictionary.MergedDictionaries.Count - 1; i >= 0; i--)
        {
            if (Find(dictionary.MergedDictionaries[i], theme, key, depth + 1) is { } value) return value;
        }
        return null;
    }
}
