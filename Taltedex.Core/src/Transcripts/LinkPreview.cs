namespace Taltedex.Core.Transcripts;

/// <summary>What a link card shows: the page's title (empty when it has none) and its icon's bytes.</summary>
public sealed record LinkPreview(string Title, byte[]? Icon);
