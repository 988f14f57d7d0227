namespace Taltedex.Core.Settings;

/// <summary>One line the search can answer.</summary>
public sealed record SettingsSearchEntry(
    string Id, string Label, string Context, string[] Keywords, string Target, bool IsPage = false);
