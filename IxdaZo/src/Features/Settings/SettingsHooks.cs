/*
 * Holds three static lists of delegates that each build a FrameworkElement. Only the field
 * references are readonly, so any code can still add or remove entries.
 */
#nullable enable
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Settings;

/// <summary>Hook slots that other features contribute UI into.</summary>
public static class SettingsHooks
{
    /// <summary>
    /// Each entry is a factory rather than an element, so each call can produce a new element.
    /// </summary>
    public static readonly List<Func<FrameworkElement>> Notifications = new();
    public static readonly List<Func<FrameworkElement>> Voice = new();
    public static readonly List<Func<FrameworkElement>> Sidebar = new();
}
