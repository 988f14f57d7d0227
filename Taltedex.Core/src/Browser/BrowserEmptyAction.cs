namespace Taltedex.Core.Browser;

/// <summary>The button under an empty browser page.</summary>
public enum BrowserEmptyAction { Plugins, Update }
