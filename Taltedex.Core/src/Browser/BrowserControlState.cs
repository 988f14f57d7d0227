namespace Taltedex.Core.Browser;

// Daemon ownership snapshot—the corner card and row collapse from this.
public sealed record BrowserControlState(BrowserControl State, bool Mine, int? Epoch);
