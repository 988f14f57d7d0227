namespace Taltedex.Core.Browser;

/// <summary>Who holds the bot's browser: the bot, a person being handed it, or a person using it.</summary>
public enum BrowserControl { Bot, Waiting, Person }
