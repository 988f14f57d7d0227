namespace Taltedex.Core.Browser;

/// <summary>Which slot a page field is typed into.</summary>
public enum BrowserKeyboardSlot { Text, Password, Username, Code }
