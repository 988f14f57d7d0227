namespace Taltedex.Core.Browser;

/// <summary>The state of the link to the bot's browser.</summary>
public enum BrowserWatchLink { Idle, Connecting, Live, Reconnecting, Stalled }
