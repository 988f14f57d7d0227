namespace Taltedex.Core.Browser;

/// <summary>What a button that needs the viewer does with the one already shown.</summary>
public enum BrowserViewerReopen { Open, Ignore, Replace, Front }
