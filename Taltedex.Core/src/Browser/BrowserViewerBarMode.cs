namespace Taltedex.Core.Browser;

/// <summary>What the viewer's bar offers.</summary>
public enum BrowserViewerBarMode { None, LastPage, Mine, Waiting, SomeoneElse, Watch }
