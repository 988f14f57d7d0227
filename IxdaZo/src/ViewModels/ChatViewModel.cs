using System.Collections.ObjectModel;
using Taltedex.Core.Chat;
using Taltedex.Core.Model;
using Taltedex.Core.Transcripts;
using Microsoft.UI.Dispatching;

namespace IxdaZo.ViewModels;

/// <summary>The open chat's transcript as rows: one <see cref="MessageItem"/> per message of the
/// <see cref="ChatSession"/>, re-read on the UI thread whenever the session changes, with each row's
/// day line, run and reply context worked out here.</summary>
public sealed class ChatViewModel : IDisposable
{
    /// <summary>Seconds each reasoning block of a message took, as the transcript feature timed
    /// them; null when it has none.</summary>
    public static Func<ChatSession, ChatMessage, IReadOnlyDictionary<int, double>?>? ReasoningSeconds { get; set; }

    private readonly DispatcherQueue _ui;
    private readonly string _botName;
    // Replies whose hidden steps the reader opened; kept for the life of the chat page.
    private readonly HashSet<string> _revealed = new(StringComparer.Ordinal);
    private bool _queued, _disposed;

    public ChatSession Session { get; }

    /// <summary>The rows the transcript list shows, oldest first.</summary>
    public ObservableCollection<MessageItem> Items { get; } = new();

    /// <summary>Raised after the rows were re-read.</summary>
    public event Action? ItemsChanged;

    public bool Busy => Session.Busy;

    public ChatViewModel(ChatSession session, DispatcherQueue ui, string botName)
    {
        Session = session;
        _ui = ui;
        _botName = botName;
        session.Changed += OnChanged;
        ChatDisplaySettings.Changed += OnChanged;
        Sync();
    }

    // Session changes arrive from any thread; one re-read is queued at a time.
    private void OnChanged()
    {
        if (_queued || _disposed) return;
        _queued = true;
        _ui.TryEnqueue(() => { _queued = false; if (!_disposed) Sync(); });
    }

    /// <summary>Brings the rows in line with the session's messages, keeping the items of
    /// messages that stay so their views are reused.</summary>
    public void Sync()
    {
        var messages = Session.Messages;
        var fewer = ChatDisplaySettings.FewerTimestamps;
        var now = DateTimeOffset.Now;
        var busy = Session.Busy;
        var lastReply = ChatActionRules.LatestReplyId(messages);
        DateTimeOffset? lastShown = null;
        string? prompt = null;
        var byId = Items.ToDictionary(i => i.Id, StringComparer.Ordinal);
        var rows = new List<MessageItem>(messages.Count);
        for (var i = 0; i < messages.Count; i++)
        {
            var m = messages[i];
            var shown = m.Parts.Count > 0 || m.Error != null;
            var day = m.Timestamp is { } at && shown && DayLines.NeedsBreak(lastShown, at, fewer) ? DayLines.Label(at, now) : null;
            if (m.Timestamp is { } stamp && shown) lastShown = stamp;
            if (m.Role == Role.User) prompt = m.Text;
            // A failed reply can be asked for again with the prompt it answered.
            var retry = m.Role == Role.Assistant && m.Error != null ? prompt : null;
            var tail = busy && m.Id == lastReply && i == messages.Count - 1;
            var context = new ReplyContext
            {
                Style = ChatDisplaySettings.Style,
                HideSteps = ChatDisplaySettings.HidesSteps,
                Revealed = _revealed.Contains(m.Id),
                Working = tail,
                RunningTail = tail && !m.IsStreaming,
                ExternalTail = Session.ExternalWorking && i == messages.Count - 1,
                TurnSeconds = i > 0 && messages[i - 1].Role == Role.User ? Session.TurnSeconds(messages[i - 1]) : null,
                ReasoningSeconds = ReasoningSeconds?.Invoke(Session, m),
                BotName = m.Sender?.Name ?? _botName,
                CanRetry = retry != null,
            };
            var display = new MessageDisplay(day, MessageRuns.At(messages, i, fewer, day != null), context, retry);
            if (byId.TryGetValue(m.Id, out var item)) item.Update(m, display);
            else item = new MessageItem(m, this, display);
            rows.Add(item);
        }

        // The list is edited in place, so the transcript keeps its containers and scroll position.
        for (var i = 0; i < rows.Count; i++)
        {
            if (i < Items.Count && ReferenceEquals(Items[i], rows[i])) continue;
            var at = Items.IndexOf(rows[i]);
            if (at > i) Items.Move(at, i);
            else Items.Insert(i, rows[i]);
        }
        while (Items.Count > rows.Count) Items.RemoveAt(Items.Count - 1);
        ItemsChanged?.Invoke();
    }

    /// <summary>Whether the reader opened this reply's hidden steps.</summary>
    public bool Revealed(string messageId) => _revealed.Contains(messageId);

    /// <summary>Shows or hides a reply's steps again and redraws it.</summary>
    public void ToggleSteps(string messageId)
    {
        if (!_revealed.Remove(messageId)) _revealed.Add(messageId);
        Sync();
    }

    /// <summary>Asks again with the prompt a failed reply answered.</summary>
    public void Retry(string prompt) => _ = Session.SendAsync(prompt);

    public void Dispose()
    {
        _disposed = true;
        Session.Changed -= OnChanged;
        ChatDisplaySettings.Changed -= OnChanged;
    }
}
