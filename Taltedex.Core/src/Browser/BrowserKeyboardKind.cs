namespace Taltedex.Core.Browser;

/// <summary>The on-screen keyboard a page field calls for.</summary>
public enum BrowserKeyboardKind { Text, Email, Tel, Url, Decimal, Search }
