namespace Taltedex.Core.Browser;

/// <summary>What kind of field the page has focused or under the pointer, in the daemon's vocabulary.</summary>
public enum BrowserFieldKind { Text, Multiline, Password, Username, Code, Email, Tel, Url, Number, Search }
