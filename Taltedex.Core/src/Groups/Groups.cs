using System.Text.Json;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Groups;

/// <summary>
/// The @-mention drawer. Its rows are recomputed from the text before the caret
/// whenever that text changes.
/// </summary>
public sealed class GroupMentionList
{
    public const string ListId = "room.mentions";
    public const string EveryoneTag = "everyone";
    public const string EveryoneName = "@everyone";
    public const string EveryoneDetail = "Every bot in this group chat";

    public sealed record Row(string Tag, string Name, string Detail, ChatSender? Sender)
    {
        public string AutomationId => "room.mention." + Tag;
        public string Spoken => Name + ", " + Detail;
    }

    public enum DrawerKey
    {
        Down,
        Up,
        Tab
    }

    public IReadOnlyList<Row> Rows { get; private set; } = [];
    public int? Marked { get; private set; }
    public bool IsOpen => Rows.Count > 0;

    private string? _closedFor;

    /// The drawer for the caret text. Everyone comes first; a bare "@" lists every row.
    public static IReadOnlyList<Row> RowsFor(
        string? caretText,
        IReadOnlyList<(string Tag, string Name, ChatSender Sender)> choices)
    {
        var query = GroupMentions.TypingQuery(caretText ?? "");
        if (query == null) return Array.Empty<Row>();
        var rows = new List<Row>
        {
            new(EveryoneTag, EveryoneName, EveryoneDetail, null)
        };
        rows.AddRange(choices.Select(c => new Row(c.Tag, c.Name, "@" + c.Tag, c.Sender)));
        return query.Length == 0
            ? rows
            : rows.Where(r => r.Tag.ToLowerInvariant().StartsWith(query, StringComparison.Ordinal)
                || r.Name.ToLowerInvariant().Contains(query, StringComparison.Ordinal)).ToList();
    }

    public bool Set(IReadOnlyList<Row> next)
    {
        // Rows are records, so equal contents count as unchanged; returning early keeps the marked
        // row while the user types within the same matches.
        if (next.SequenceEqual(Rows)) return false;
        Rows = next;
        Marked = null;
        return true;
    }

    /// Recompute [Rows] for the current text. [Escape] keeps the drawer shut for one text.
    public bool Update(
        string? text,
        string? caretText,
        IReadOnlyList<(string Tag, string Name, ChatSender Sender)> choices)
    {
        // The Escape suppression lasts only while the text stays the same; any edit clears it and
        // the drawer can reopen.
        if (text != _closedFor) _closedFor = null;
        return Set(_closedFor == null ? RowsFor(caretText, choices) : Array.Empty<Row>());
    }

    public bool Escape(string? text)
    {
        if (!IsOpen) return false;
        _closedFor = text;
        Set(Array.Empty<Row>());
        return true;
    }

    public string? Key(DrawerKey key)
    {
        if (Rows.Count == 0) return null;
        switch (key)
        {
            case DrawerKey.Down:
                // Down from no mark goes to the first row and stops at the last row.
                Marked = Marked is { } m ? Math.Min(m + 1, Rows.Count - 1) : 0;
                return null;
            case DrawerKey.Up:
                // Up from the first row clears the mark instead of wrapping; with no mark it stays
                // unmarked.
                Marked = Marked is > 0 and var n ? n - 1 : null;
                return null;
            default:
                // Tab inserts the marked row, or the first row when none is marked.
                return Rows[Math.Min(Marked ?? 0, Rows.Count - 1)].Tag;
        }
    }

    /// <summary>
    /// The bounds check guards against a mark left over from a longer row list.
    /// </summary>
    public string? PickMarked() => Marked is { } n && n >= 0 && n < Rows.Count ? Rows[n].Tag : null;

    /// Puts "@tag " at the caret. When replacing the query, the last @ before the caret and what follows it
    /// up to the caret are replaced.
    public static (string Text, int Caret) Insert(string text, int caret, string tag, bool replacingQuery)
    {
        // An out-of-range caret is pulled to the text's start or end, so the slices below never
        // throw.
        caret = Math.Clamp(caret, 0, text.Length);
        var before = text[..caret];
        var after = text[caret..];
        var at = before.LastIndexOf('@');
        // Without an "@" before the caret this acts as a plain insertion, adding a separating
        // space after a non-space character.
        if (replacingQuery && at >= 0) before = before[..at];
        else if (before.Length > 0 && !char.IsWhiteSpace(before[^1])) before += " ";
        var token = "@" + tag + " ";
        // One leading space of the following text is dropped so the token's trailing space isn't
        // doubled. For "hi @ro", caret 6 and tag "robot", the result is "hi @robot " with the
        // caret at 10.
        return (before + token + (after.StartsWith(' ') ? after[1..] : after), before.Length + token.Length);
    }
}

/// One room's mention syntax: how seats are named and how mentions are read.
public static class GroupMentions
{
    /// `@tag` in the message text. `all` and `everyone` are interchangeable; `tag`
    /// is case-insensitive, and dots, underscores and dashes are dropped when the tag itself isn't known.
    private static readonly Regex Mention = new(@"@([a-z0-9][a-z0-9._-]*)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// Words that can't be tags.
    private static readonly HashSet<string> Reserved = ["all", "everyone", "user", "default", "taltedex"];

    /// <summary>
    /// Lowercase only, so forms must be lowercased before being tested.
    /// </summary>
    private static readonly Regex Tag = new(@"^[a-z0-9][a-z0-9_-]*$");

    private static string Replacing(string text, string pattern, string with)
        => Regex.Replace(text, pattern, with);

    /// The handle a seat answers to: the primary seat is always "taltedex"; others use their saved handle,
    /// or their name when none is saved.
    public static string Handle(string name, string? saved)
    {
        if (name == "default") return "taltedex";
        // Only spaces and tabs are trimmed; a saved handle that is blank or "default" falls back
        // to the name.
        var trimmed = (saved ?? "").Trim([' ', '\t']);
        return trimmed is "" or "default" ? name : trimmed;
    }

    /// Tags a friendly name yields, in order: hyphenated, then collapsed. Forms that aren't valid tags
    /// or are reserved are left out.
    public static List<string> NameForms(string friendly)
    {
        var lower = friendly.ToLowerInvariant().Trim();
        if (lower.Length == 0) return [];
        // "Code Reviewer!" gives "code-reviewer" here and "codereviewer" below.
        var hyphenated = Replacing(lower, @"[^a-z0-9_-]+", "-").Trim('-');
        var collapsed = Replacing(lower, @"[^a-z0-9_-]+", "");
        var forms = new List<string>();
        // A one-word name yields the same form twice, so it is kept once.
        foreach (var form in new[] { hyphenated, collapsed })
            if (!forms.Contains(form) && Tag.IsMatch(form) && !Reserved.Contains(form))
                forms.Add(form);
        return forms;
    }

    /// The first valid tag among the seat's friendly names, else its handle.
    public static string TagFor(GroupSeat seat)
        => seat.Friendly.Select(NameForms).FirstOrDefault(f => f is { Count: >= 1 })?[0] ?? seat.Handle;

    /// Every tag a seat can be named by, mapped to the seat's key: its name, handle and title, each also
    /// with spaces, underscores and dashes removed, the title's first word, the forms of its friendly names,
    /// and "name-local" for local seats. Later seats overwrite earlier ones for these.
    ///
    /// The tag forms of names, handles, titles and friendly names, and then of previous names, are only
    /// added where no seat claimed them yet.
    public static Dictionary<string, string> Handles(IReadOnlyList<GroupSeat> seats)
    {
        var byHandle = new Dictionary<string, string>();
        foreach (var seat in seats)
        {
            var name = seat.Name.ToLowerInvariant();
            var title = (seat.Title ?? "").Trim();
            var handle = seat.Handle.Trim([' ', '\t']).ToLowerInvariant();
            var forms = new List<string> { name, Replacing(name, @"[\s_-]+", "") };
            if (handle.Length > 0) forms.AddRange([handle, Replacing(handle, @"[\s_-]+", "")]);
            if (title.Length > 0)
            {
                var friendly = title.ToLowerInvariant();
                forms.AddRange([friendly, Replacing(friendly, @"[\s_-]+", ""),
                    friendly.Split().FirstOrDefault() ?? ""]);
            }
            // Tags from each friendly name.
            foreach (var friendlyName in seat.Friendly) forms.AddRange(NameForms(friendlyName));
            // Local seats can also be addressed as "name-local".
            if (!seat.Remote) forms.Add(name + "-local");
            // Plain assignment lets later seats take these forms; the TryAdd calls after it only
            // fill gaps.
            foreach (var form in forms.Where(f => f.Length > 0)) byHandle[form] = seat.Key;
            // Tag forms of every label, only where no seat claimed them yet.
            foreach (var label in new[] { seat.Name, seat.Handle, title }.Concat(seat.Friendly))
                foreach (var form in NameForms(label))
                    byHandle.TryAdd(form, seat.Key);
        }

        // Previous names still reach their seat, unless a current name took them.
        foreach (var seat in seats)
            foreach (var previous in seat.PreviousNames)
                foreach (var name in NameForms(previous))
                    byHandle.TryAdd(name, seat.Key);
        return byHandle;
    }

    public sealed record Parsed(bool Everyone, IReadOnlyList<string> Mentioned)
    {
        public static readonly Parsed None = new(false, []);

        public bool Equals(Parsed? other)
            => other is not null && Everyone == other.Everyone && Mentioned.SequenceEqual(other.Mentioned);

        /// <summary>
        /// Only Everyone is hashed, which stays consistent with Equals comparing Mentioned by
        /// content rather than by list reference.
        /// </summary>
        public override int GetHashCode() => Everyone.GetHashCode();
    }

    public static Parsed Parse(string text, IReadOnlyList<GroupSeat> seats)
    {
        var everyone = false;
        var mentioned = new List<string>();
        var byHandle = Handles(seats);
        foreach (Match m in Mention.Matches(text))
        {
            // Keys are kept once each, in order of first mention; "user" is never resolved to a
            // seat.
            var name = m.Groups[1].Value.ToLowerInvariant();
            if (name is "everyone" or "all") everyone = true;
            else if (name == "user") continue;
            else if ((byHandle.GetValueOrDefault(name) ?? byHandle.GetValueOrDefault(Replacing(name, @"[._-]+", ""))) is { } key
                && !mentioned.Contains(key)) mentioned.Add(key);
        }
        return new(everyone, mentioned);
    }

    /// The query being typed after the last "@", or null when there is none: the "@" must start the text
    /// or follow whitespace, and whitespace after it ends the query.
    public static string? TypingQuery(string text)
    {
        var at = text.LastIndexOf('@');
        if (at < 0) return null;
        // An "@" inside a word, as in "a@b", doesn't start a query.
        if (at > 0 && !char.IsWhiteSpace(text[at - 1])) return null;
        var tail = text[(at + 1)..];
        // Any whitespace after the "@" means the mention is finished, so there is no query.
        return tail.Any(char.IsWhiteSpace) ? null : tail.ToLowerInvariant();
    }
}

/// Who sent a message: the user or a member seat, with the source and gateway it came through.
public sealed record GroupAuthor(
    GroupAuthorKind Kind,
    string Name,
    string? Source = null,
    string? Gateway = null)
{
    /// The local user.
    public static readonly GroupAuthor You = new(GroupAuthorKind.User, "You");

    /// The wire name of an author kind.
    public static string Wire(GroupAuthorKind kind) => kind == GroupAuthorKind.User ? "user" : "member";

    /// <summary>
    /// Unknown or null wire values give null rather than a default kind.
    /// </summary>
    public static GroupAuthorKind? Read(string? raw) => raw switch
    {
        "user" => GroupAuthorKind.User,
        "member" => GroupAuthorKind.Member,
        _ => null
    };
}

/// A message in a group room: an id, when it was sent, who sent it, and the text, with an optional
/// thread and truncation flag.
public sealed record GroupMessage(string Id, double At, GroupAuthor From, string Text, string? Thread = null, bool? Truncated = null)
{
    /// The key of the thread this message belongs to.
    public string? ThreadKey => GroupKeys.Thread(Thread);
}
