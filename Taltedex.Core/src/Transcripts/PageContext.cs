namespace Taltedex.Core.Transcripts;

/// The account and profile a page belongs to.
public readonly record struct PageContext(
  string AccountId,
  string Profile);
