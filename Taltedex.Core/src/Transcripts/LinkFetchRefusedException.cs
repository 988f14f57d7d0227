namespace Taltedex.Core.Transcripts;

/// <summary>A fetch that will not work however often it is tried: not public, refused, too large.</summary>
public sealed class LinkFetchRefusedException(string reason) : Exception(reason);
