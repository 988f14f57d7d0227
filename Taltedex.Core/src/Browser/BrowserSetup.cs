namespace Taltedex.Core.Browser;

/// <summary>What the browser add-on's health says about watching a bot's browser.</summary>
public enum BrowserSetup { Missing, Update, Drift, Ready }
