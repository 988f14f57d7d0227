namespace Taltedex.Core.Browser;

// A tab in the in-memory BrowserTabs list. `Title` is what's actually on
// screen—the strip line, the window titlebar, the sidebar all swap to what
// this holds—so it can't go stale once page content has moved it.
public sealed record BrowserTab(string Id, string Title, string Url);
