namespace Taltedex.Core.Attachments;

/// <summary>
/// One item the user selected. A record, so items compare by value — Path, Name and Source.
/// </summary>
public sealed record PickedItem(string Path, string Name, PickSource Source);
