namespace Taltedex.Core.Asks;

/// <summary>
/// A file handed to an Ask, with a display name and an optional note.
/// </summary>
public sealed record AskAttachment(string Name, string Note);
