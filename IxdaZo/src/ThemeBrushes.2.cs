using Taltedex.Core.Settings;
using IxdaZo.Features.Settings;
using IxdaZo.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;

namespace IxdaZo
{
    /// <summary>
    /// Resolves brushes from the application's theme dictionaries for the current mode.
    /// </summary>
    public static class ThemeBrushes
    {
        // key → the live copy handed out for a theme SolidColorBrush
        private static readonly Dictionary<string, SolidColorBrush> Followed = new();
        /// <summary>
        /// Changed is subscribed once, on the first copy handed out.
        /// </summary>
        private static bool _watching;

        public static Brush? Get(string key)
        {
            // A painted override wins. A theme SolidColorBrush is handed out as a
            // copy that follows theme changes, so its tint cannot bleed into the
            // theme's own resource.
            if (ThemeService.Painted(key) is { } painted) return painted;
            // High contrast uses the application resource as is; nothing is copied or cached.
            if (ThemeService.SystemHighContrast)
                return (Brush?)Microsoft.UI.Xaml.Application.Current.Resources[key];
            // Each key hands out one instance, so Repaint updates every user of it.
            if (Followed.TryGetValue(key, out var live)) return live;
            var found = InMode(key, ThemeService.Dark);
            if (found is SolidColorBrush theme)
            {
                var copy = new SolidColorBrush(theme.Color) { Opacity = theme.Opacity };
                Followed[key] = copy;
                if (!_watching) { _watching = true; ThemeService.Changed += Repaint; }
                return copy;
            }
            // Other theme brushes are returned as stored and do not follow theme changes.
            return found as Brush
                ?? (Brush?)Microsoft.UI.Xaml.Application.Current.Resources[key];
        }

        public static T? Res<T>(string key)
        {
            var raw = Microsoft.UI.Xaml.Application.Current.Resources[key];
            // Brushes go through Get; other values are cast to T as stored.
            return raw is Brush ? (T?)(object?)Get(key) : (T?)raw;
        }

        private static void Repaint()
        {
            foreach (var (key, live) in Followed)
                if (InMode(key, ThemeService.Dark) is SolidColorBrush theme)
                {
                    live.Color = theme.Color;
                    live.Opacity = theme.Opacity;
                }
        }

        // the mode's value wherever it sits in the theme dictionaries
        private static object? InMode(string key, bool dark)
        {
            try
            {
                foreach (var name in ThemeKeys.Dictionaries(dark, highContrast: false))
                    if (Find(Microsoft.UI.Xaml.Application.Current.Resources, name, key, 0) is { } v)
                        return v;
            }
            catch (Exception ex)
            {
                // A brush quietly keeping the application value looks like a
                // theme that does not apply; say why.
                AppLog.Note("settings", "theme key " + key + " not read: " + ex.GetType().Name);
            }
            return null;
        }

        private static object? Find(ResourceDictionary dictionary, string theme, string key, int depth)
        {
            // Caps recursion through nested merged dictionaries at nine levels, depth 0 through 8.
            if (depth > 8) return null;
            if (dictionary.ThemeDictionaries.TryGetValue(theme, out var raw) && raw is ResourceDictionary inner)
            {
                // Direct keys win over the theme dictionary's merged ones, the last merged first.
                if (inner.TryGetValue(key, out var v)) return v;
                for (var i = inner.MergedDictionaries.Count - 1; i >= 0; i--)
                    if (inner.MergedDictionaries[i].TryGetValue(key, out v)) return v;
            }
            // Outer merged dictionaries are searched after this level's theme dictionary, last
            // merged first.
            for (var i = dictionary.MergedDictionaries.Count - 1; i >= 0; i--)
                if (Find(dictionary.MergedDictionaries[i], theme, key, depth + 1) is { } r)
                    return r;
            return null;
        }
    }
}
