namespace Taltedex.Core.Browser;

/// <summary>The feedback the viewer asks the device to give.</summary>
public enum BrowserHaptic { Selection, Success, Warning }
