/*
 * Immutable record holding a turn error's kind, title, body, primary and optional ResetsAt.
 */
namespace Taltedex.Core.Transcripts;

public sealed record TurnErrorCopy(
    TurnErrorKind Kind,
    string Title,
    string Body,
    TurnErrorPrimary Primary,
    double? ResetsAt = null);
