namespace Taltedex.Core.Transcripts;

/// <summary>One emoji's chip under a message: how many reacted with it and whether you did.</summary>
public sealed record ReactionChip(string Emoji, int Count, bool Mine);
