namespace Taltedex.Core.Transcripts;

/// <summary>A fetch that failed for now (a timeout, the network); a later try may work.</summary>
public sealed class LinkFetchTransientException(string reason) : Exception(reason);
