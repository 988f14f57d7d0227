using System.Collections.Generic;
using Taltedex.Core.Model;

namespace Taltedex.Core.Chat;

/// A message waiting behind a busy send: its id, the typed text, its display text, its attachments, and whether it is hidden.
public sealed record QueuedBusySend(
    string Id, string Text, string? Display = null,
    IReadOnlyList<ChatPart>? Attachments = null,
    bool Hidden = false);

/// A send held back while the thread is busy: the text and display, the attachments, the local id, the wait reason, and whether it is proactive.
public sealed record BusyThreadPayload(
    string Text, string? Display = null,
    IReadOnlyList<ChatPart>? Attachments = null,
    string? LocalId = null,
    OwnerWait? Reason = null,
    bool Proactive = false);
