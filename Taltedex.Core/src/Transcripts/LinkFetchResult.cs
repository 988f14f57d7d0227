namespace Taltedex.Core.Transcripts;

/// <summary>One fetched body: the URL it was reached at after redirects, its content type as sent, and its bytes.</summary>
public sealed record LinkFetchResult(Uri Url, string Type, byte[] Data);
