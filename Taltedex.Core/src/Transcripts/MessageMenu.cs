using System.Text.RegularExpressions;
using Taltedex.Core.Model;

namespace Taltedex.Core.Transcripts;

/// <summary>The platform-neutral contents of a message's overflow menu.</summary>
public sealed record MessageMenuRow(
    MessageMenuItem Id,
    string Title,
    bool Disabled = false,
    string? Subtitle = null,
    bool Destructive = false);

/// <summary>What decides which rows a message's menu holds.</summary>
public sealed record MessageMenuContext(
    bool Streaming = false,
    bool Running = false,
    bool Offline = false,
    bool CanEdit = false,
    bool Latest = false,
    /// <summary>
    /// For the agent's reply: which step toggle to offer,
    /// true for Show Steps and false for Hide Steps.
    /// </summary>
    bool? ShowSteps = null,
    bool CanRewind = false,
    /// <summary>
    /// For your own message the server never delivered: let the same
    /// message be sent again, or dismissed.
    /// </summary>
    bool Undelivered = false,
    /// <summary>
    /// For the agent's reply while some reply is being read aloud: true names
    /// that reply, false names it as the one playback would start.
    /// </summary>
    bool? Reading = null);

/// <summary>
/// Which overflow row actions apply to a message, independent of the platform
/// menu chrome that presents them.
/// </summary>
public static class MessageMenu
{
    /// <summary>Subtitle of a row that waits for the reply to finish.</summary>
    public const string StillReplying = "Still Replying";

    /// <summary>The Share row's title.</summary>
    public const string ShareWord = "Share…";

    private static MessageMenuRow Row(
        MessageMenuItem id,
        string title,
        MessageMenuContext ctx,
        bool destructive = false,
        bool writes = false,
        bool waitsForTurn = false)
    {
        var row = new MessageMenuRow(id, title, Destructive: destructive);
        // These checks run in order and the first match sets the subtitle, so Still Replying wins
        // over Offline. While streaming, only Copy and Select Text stay enabled.
        if (ctx.Streaming && id is not (MessageMenuItem.Copy or MessageMenuItem.SelectText))
        {
            return row with { Disabled = true, Subtitle = StillReplying };
        }
        // Rows that wait for the turn are disabled while a run is going, even when nothing is
        // streaming.
        if (waitsForTurn && ctx.Running)
        {
            return row with { Disabled = true, Subtitle = StillReplying };
        }
        // Only rows that write are blocked offline. Delete doesn't write, so it stays available
        // offline.
        if (writes && ctx.Offline)
        {
            return row with { Disabled = true, Subtitle = "Offline" };
        }
        return row;
    }

    /// <summary>
    /// The widget's menu: <paramref name="reply"/> for the agent's reply,
    /// otherwise your own message.
    /// </summary>
    public static IReadOnlyList<MessageMenuRow> Tiles(bool reply, MessageMenuContext ctx)
    {
        var copy = Row(MessageMenuItem.Copy, "Copy", ctx);
        // Your own message gets Copy, plus Edit only when CanEdit.
        if (!reply)
        {
            return ctx.CanEdit
                ? [copy, Row(MessageMenuItem.Edit, "Edit", ctx, writes: true)]
                : [copy];
        }

        var tiles = new List<MessageMenuRow> { copy };
        // The read row appears only when Reading is set. True offers Stop Reading.
        if (ctx.Reading is { } reading)
        {
            tiles.Add(Row(MessageMenuItem.ReadAloud,
                reading ? "Stop Reading" : "Read Aloud", ctx));
        }
        tiles.Add(Row(MessageMenuItem.Share, ShareWord, ctx));
        return tiles;
    }

    /// <summary>
    /// The conversation's menu: <paramref name="reply"/> for the agent's reply,
    /// otherwise your own message. Regenerate is offered on the latest reply
    /// only; Branch on every reply.
    /// </summary>
    public static IReadOnlyList<MessageMenuRow> Rows(bool reply, MessageMenuContext ctx)
    {
        // Select Text is always the first row for both kinds of message.
        var rows = new List<MessageMenuRow>
        {
            Row(MessageMenuItem.SelectText, "Select Text", ctx),
        };
        if (reply)
        {
            if (ctx.Latest)
            {
                rows.Add(Row(MessageMenuItem.Regenerate, "Regenerate",
                    ctx, writes: true, waitsForTurn: true));
            }
            rows.Add(Row(MessageMenuItem.Branch, "Branch in New Chat",
                ctx, writes: true, waitsForTurn: true));
            if (ctx.ShowSteps is { } hide)
            {
                // True shows "Show Steps" and false shows "Hide Steps".
                rows.Add(Row(MessageMenuItem.Steps, hide ? "Show Steps" : "Hide Steps", ctx));
            }
        }
        else
        {
            if (ctx.CanRewind)
            {
                // Rewind writes but doesn't wait for the turn, so a running reply alone doesn't
                // disable it.
                rows.Add(Row(MessageMenuItem.Rewind, "Rewind to Here",
                    ctx, destructive: true, writes: true));
            }
            if (ctx.Undelivered)
            {
                rows.Add(Row(MessageMenuItem.Retry, "Send Again",
                    ctx, writes: true));
                rows.Add(Row(MessageMenuItem.Delete, "Delete",
                    ctx, destructive: true));
            }
        }
        return rows;
    }

    /// <summary>The strip's title: who spoke, the model when it differs from the current one, and when.</summary>
    public static string Title(string sender, string model, string currentModel, string when) =>
        string.Join(" · ", new[] { sender, string.IsNullOrEmpty(model) || model == currentModel ? "" : model, when }
            .Where(s => s.Length > 0));

    /// <summary>
    /// The message's visible text: its text parts, split into blocks at tool
    /// steps, with the tool steps left out.
    /// </summary>
    public static string Blocks(ChatMessage message)
    {
        var blocks = new List<string>();
        // Null means no block is open, so a tool part before any text adds no empty block.
        string? open = null;
        foreach (var part in message.Parts)
        {
            if (part is TextPart text)
            {
                // Appending to a null string treats the null as empty, so this also opens a block.
                open += text.Text;
            }
            else if (part is ToolPart && open is not null)
            {
                blocks.Add(open);
                open = null;
            }
        }
        if (open is not null)
        {
            blocks.Add(open);
        }
        // Parts Text "a", Tool, Text "b" give "a\n\nb". Blocks that trim to empty are dropped.
        return string.Join("\n\n", blocks.Select(b => b.Trim()).Where(b => b.Length > 0));
    }

    /// <summary>
    /// The transcript for Share: speakers and visible text only, in the order
    /// the user sees them, with tool receipts left out and runs of blank lines
    /// collapsed.
    /// </summary>
    public static string Transcript(
        IEnumerable<ChatMessage> messages,
        string botName,
        string? title = null)
    {
        var sections = new List<string>();
        var t = title?.Trim();
        if (t is { Length: > 0 })
        {
            // The title is followed by a blank line before the first speaker.
            sections.AddRange([t, ""]);
        }
        var bot = botName.Trim();
        foreach (var m in messages.Where(m => m.Role is Role.User or Role.Assistant))
        {
            // Three or more newlines collapse to a single blank line.
            var text = ManyNewlines.Replace(Blocks(m), "\n\n").Trim();
            // Messages with no visible text get no speaker heading at all.
            if (text.Length == 0)
            {
                continue;
            }
            // A blank bot name falls back to "Taltedex".
            sections.AddRange([$"{(m.Role == Role.User ? "You" : bot.Length == 0 ? "Taltedex" : bot)}:",
                               text, ""]);
        }
        // A title "T" and one user message "hi" give "T\n\nYou:\nhi\n". The result always ends in
        // exactly one newline.
        return string.Join("\n", sections).Trim() + "\n";
    }

    private static readonly Regex ManyNewlines = new(@"\n{3,}");
}
