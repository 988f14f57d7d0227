using System.Collections.Generic;
using Taltedex.Core.Model;

namespace Taltedex.Core.Voice;

/// <summary>The decision under the window that watches a conversation, so what it does is testable without
/// rendering the page. What is already there when the conversation is opened is not read; replies that a turn
/// produces afterwards are.</summary>
public sealed class ReadRepliesWatch
{
    private string? _heardId;
    private bool _sawRunning;

    /// <summary>The reply that arrived while another was being read, to be read when that one ends.</summary>
    private string? _nextId;

    /// <summary>Whether a window is currently watching.</summary>
    public bool IsOnScreen { get; private set; }

    /// <summary>Whether a reply that just finished gets read. A voice notice is never read.</summary>
    public static bool ReadsCompletedReply(bool switchOn, bool voiceNotice) => switchOn && !voiceNotice;

    /// <summary>The conversation appeared. Everything already in it counts as heard, so what is spoken is what
    /// arrives after this point.</summary>
    public void Appeared(IReadOnlyList<ChatMessage> messages, bool running)
    {
        IsOnScreen = true;
        MarkHeard(messages, running);
        _sawRunning = running;
    }

    public void Left() { IsOnScreen = false; _nextId = null; }

    private void MarkHeard(IReadOnlyList<ChatMessage> messages, bool running)
    {
        var reply = SpokenReply.Newest(messages);
        // Only a finished reply outside a running turn counts as heard; one still in progress may
        // be read when it completes.
        if (reply is not null && !reply.Pending && !running) _heardId = reply.MessageId;
    }

    /// <summary>The conversation refreshed. Returns the reply to read, when there is one that a turn just produced
    /// and that is not the one already heard.</summary>
    public string? SessionChanged(IReadOnlyList<ChatMessage> messages, bool running, bool switchOn, bool readingHere)
    {
        if (!IsOnScreen) return null;
        // A reply is read only after its turn has been seen running.
        if (running) { _sawRunning = true; return null; }
        var reply = SpokenReply.Newest(messages);
        if (reply is null || reply.Pending || reply.MessageId == _heardId) return null;
        // Marked heard even when it is not read, so a later refresh never reads it.
        _heardId = reply.MessageId;
        // A reply that appeared without a running turn being seen is not read.
        if (!_sawRunning) return null;
        _sawRunning = false;
        if (!switchOn) return null;
        if (!ReadsCompletedReply(switchOn, false)) return null;
        return Next(reply.MessageId, messages, switchOn, readingHere);
    }

    /// <summary>What to read now, if anything. While a reading is going on here the reply is held until that
    /// reading ends; otherwise it is read only if it is still the newest reply.</summary>
    private string? Next(string messageId, IReadOnlyList<ChatMessage> messages, bool switchOn, bool readingHere)
    {
        if (!IsOnScreen || !switchOn) return null;
        // Only one reply is held; a newer one replaces it.
        if (readingHere) { _nextId = messageId; return null; }
        // A reply overtaken by a newer message is dropped.
        return SpokenReply.Newest(messages)?.MessageId != messageId ? null : messageId;
    }

    /// <summary>The reading ended. Returns the reply that arrived while it was being read — if there is one, if the
    /// watch is still open and on, and if it is still the conversation's last answer.</summary>
    public string? ReadingEnded(IReadOnlyList<ChatMessage> messages, bool switchOn)
    {
        var id = _nextId;
        // Cleared first, so a held reply is offered once.
        _nextId = null;
        return id is null ? null : Next(id, messages, switchOn, readingHere: false);
    }

    /// <summary>Something was sent, so the reply still waiting is not read.</summary>
    public void MessageSent() => _nextId = null;

    /// <summary>The switch changed while open. On: only what arrives from now on is new — what is already there
    /// is not read. Off: nothing waiting is read later.</summary>
    public void SwitchChanged(bool on, IReadOnlyList<ChatMessage> messages, bool running)
    {
        // Turning on marks what is there now as heard, so only later replies are read.
        if (on) MarkHeard(messages, running);
        else _nextId = null;
    }
}
