/*
 * Record equality compares Members by list reference; Fingerprint defaults to 0.
 */
namespace Taltedex.Core.Transcripts;

public sealed record UpdatesOpened(
    string Title, string Subtitle, IReadOnlyList<UpdateMemberRow> Members, int Fingerprint = 0);
