namespace Taltedex.Core.Settings;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Routes that open Settings on the About page or its Licenses page.</summary>
public static class SettingsAboutRoute
{
    /// <summary>
    /// The "category:" prefix is 9 characters, and Title strips it with key[9..], so both must
    /// change together. BackLabel reads pages[^2], so a Licenses stack gets "‹ About" and an About
    /// stack gets the About category's title.
    /// </summary>
    public static string CategoryKey(SettingsCategory c) => "category:" + SettingsCategories.Key(c);

    /// <summary>The page stack a route opens: About beneath its category, Licenses one deeper.
    /// Null for a route without About in it.</summary>
    public static IReadOnlyList<string>? Pages(string target) => target switch
    {
        "about" or "about:detailed-log" or "about:perf-log" or "about:mark" =>
            [CategoryKey(SettingsCategory.About), "about"],
        "licenses" => [CategoryKey(SettingsCategory.About), "about", "licenses"],
        _ => null,
    };

    /// <summary>The element a log route scrolls to; null for plain opens.</summary>
    public static string? Reveal(string target) => target switch
    {
        "about:detailed-log" => "about.detailed-log",
        "about:perf-log" => "about.perf-log",
        "about:mark" => "about.mark",
        _ => null,
    };

    /// <summary>The title of the page a stack key names.</summary>
    public static string Title(string key) => key switch
    {
        "about" => "About",
        "licenses" => "Open-Source Licenses",
        _ when key.StartsWith("category:", StringComparison.Ordinal) => SettingsCategories.Title(SettingsCategories.All
            .FirstOrDefault(c => SettingsCategories.Key(c) == key[9..])),
        _ => key,
    };
    /// <summary>The back button's label: "‹ " and the previous page's title; null at the root.</summary>
    public static string? BackLabel(IReadOnlyList<string> pages)
        => pages.Count <= 1 ? null : "‹ " + Title(pages[^2]);
}
