using Taltedex.Core.Model;
using Taltedex.Core.Transcripts;

namespace IxdaZo.ViewModels;

/// <summary>One transcript row: an observable <see cref="ChatMessage"/>, plus the transcript's
/// presentation of it — <see cref="MessageDisplay"/>. The transcript re-reads its messages on
/// every refresh, so an unchanged item must not look different: <see cref="Update"/> swallows a
/// re-read of an unchanged message outright and raises only when something changed.</summary>
public sealed class MessageItem(ChatMessage m, ChatViewModel? owner = null, MessageDisplay? display = null) : Observable
{
    private ChatMessage _m = m;

    public ChatViewModel? Owner { get; } = owner;

    /// <summary>How this message reads in the transcript — its day, place in the group,
    /// timestamp and runs. <see cref="Update"/> replaces it along with the message.</summary>
    public MessageDisplay Display { get; private set; } = display ?? new(null, default, new(), null);

    public string Id => _m.Id;
    public Role Role => _m.Role;

    /// <summary>Bumped whenever the row must re-shape its view.</summary>
    public int Revision { get; private set; }

    /// <summary>Re-shape the row from the unchanged message.</summary>
    public void Redraw()
    {
        Revision++;
        // Raises only Revision, so bindings to Parts, Text or Footer are not re-read.
        Raise(nameof(Revision));
    }

    public ChatMessage Message => _m;
    public IReadOnlyList<ChatPart> Parts => _m.Parts;
    public string? Text => _m.Text;
    public bool IsStreaming => _m.IsStreaming;
    /// <summary>
    /// The first that applies wins: error, then pending, then interrupted, then the clock.
    /// </summary>
    public string Footer
    {
        get
        {
            // A failure names itself.
            if (_m.Error is { } error)
                return error;
            // Checked after Error, so a failed send shows its error rather than Sending….
            if (_m.IsPending)
                return "Sending…";
            if (_m.Interrupted)
                return "Stopped";
            // A message with no timestamp gets an empty footer.
            return _m.Timestamp is { } stamp ? DayLines.Clock(stamp) : "";
        }
    }

    /// <summary>True when the message carries an error — drives the agent row's retry line.</summary>
    public bool HasError => _m.Error is not null;

    /// <summary>Visible while the agent is still delivering this message and nothing has arrived yet.</summary>
    public Microsoft.UI.Xaml.Visibility StreamingVisibility
        => _m.IsStreaming && _m.Parts.Count == 0
            ? Microsoft.UI.Xaml.Visibility.Visible
            : Microsoft.UI.Xaml.Visibility.Collapsed;

    /// <summary>Applies a replacement for this message and, when given, its display; does
    /// nothing when neither changed.</summary>
    public void Update(ChatMessage m, MessageDisplay? display = null)
    {
        // A null display keeps the current one, so it never counts as a change.
        bool displayChanged = display != null && display != Display;
        // Parts and Reactions compare by reference, so a new list with equal contents still counts
        // as a change. A field not checked here reaches the row only alongside one that is.
        if (m.Revision == _m.Revision
            && ReferenceEquals(m.Parts, _m.Parts)
            && m.IsPending == _m.IsPending
            && m.Error == _m.Error
            && ReferenceEquals(m.Reactions, _m.Reactions)
            && !displayChanged)
        {
            return;
        }

        // Swapped before any raise, so handlers read the new message.
        _m = m;
        if (display != null)
        {
            Display = display;
        }

        // Everything read from the message may have changed, so raise it all here.
        Revision++;
        Raise(nameof(Message));
        Raise(nameof(Parts));
        Raise(nameof(Text));
        Raise(nameof(IsStreaming));
        Raise(nameof(Footer));
        Raise(nameof(HasError));
        Raise(nameof(StreamingVisibility));
        if (displayChanged)
        {
            Raise(nameof(Display));
        }
        // Raised last, so a row that re-shapes on Revision sees every other property already
        // announced.
        Raise(nameof(Revision));
    }
}
