namespace Taltedex.Core.Browser;

/// <summary>What an add-on behind the wanted version needs: to wait for its drift to be fixed, or an update.</summary>
public enum BrowserAddOnNeed { Drift, Off }
