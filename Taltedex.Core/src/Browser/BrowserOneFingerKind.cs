namespace Taltedex.Core.Browser;

/// <summary>How a one-finger press drives the page: directly under the finger, or as a trackpad pointer.</summary>
public enum BrowserOneFingerKind { Direct, Pointer }
