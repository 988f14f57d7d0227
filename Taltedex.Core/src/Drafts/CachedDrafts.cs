/*
 * Defines immutable records for a cleaned draft, holding its address and source fields, and the
 * thread messages shown beside it.
 */
using System.Collections.Generic;

namespace Taltedex.Core.Drafts;

/// <summary>Immutable cleaned draft plus display-ready thread context.</summary>
public sealed record Draft(
    string Id, string App, string To, string Cc, string Bcc,
    string Subject, string Body, string From, string AppName, string Via,
    IReadOnlyList<DraftThreadMessage> Thread);

public sealed record DraftThreadMessage(string From, string When, string Text);
