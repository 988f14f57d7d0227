using System.Text;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Shell;

/// <summary>
/// One control as <c>EmbodiedWalk.AuditAccessibleNames</c> sees it: the page, the control's type,
/// and its x:Name — empty when the control has none.
/// </summary>
public sealed record A11yFinding(string Page, string Type, string Id);

/// <summary>
/// The pure decisions behind the accessibility audit walk (EmbodiedWalk.cs · Axiom 3).
/// </summary>
public static partial class A11yAuditWalkProof
{
    /// <summary>
    /// True when <c>name</c> would say nothing a blind user could use: nothing at all, a bare
    /// glyph codepoint (&#xE700; / \uE700 / U+E700 / 0xE700, ";" optional, several fine), or a
    /// run of characters with no letter or digit. A symbol is not a name
    /// (docs/accessibility.md · Icon buttons).
    /// </summary>
    public static bool IsUnreadable(string name)
    {
        // Null, empty and whitespace-only names fail here, before Trim could be called on null.
        if (string.IsNullOrWhiteSpace(name)) return true;
        var trimmed = name.Trim();
        // The glyph test must come before the letter scan. "U+E700" holds letters and digits, so
        // the scan alone would accept it as a name.
        if (GlyphCode().IsMatch(trimmed)) return true;
        // Runes keep a surrogate pair whole. A lone emoji such as a paperclip has no letter or
        // digit, so it counts as unreadable.
        foreach (var r in trimmed.EnumerateRunes())
            if (Rune.IsLetterOrDigit(r)) return false;
        return true;
    }

    // &#xE70F;, \uE70F, U+E70F, U+1F4CE, 0xE70F, with or without the trailing ";",
    // any number of them, never a mix with words.
    [GeneratedRegex(@"^(?:(?:&#x|\\u|U\+|0x)[0-9A-Fa-f]{4,5};?\s*)+$")]
    private static partial Regex GlyphCode();

    /// <summary>
    /// The first of a control's type name and its base type names that the audit checks,
    /// or null when it derives from none of them.
    /// </summary>
    public static string? AuditedAs(IEnumerable<string> typeAndBases)
        => typeAndBases.FirstOrDefault(t => AuditedTypes.Contains(t, StringComparer.Ordinal));

    /// <summary>
    /// The unnamed controls counted by page — every page the audit visited appears, zero
    /// included, so the walk's report can name a page that produced nothing.
    /// </summary>
    public static IReadOnlyDictionary<string, int> Counts(
        IEnumerable<A11yFinding> findings, IEnumerable<string> visited)
    {
        // Distinct lets a page visited twice appear once; ToDictionary would throw on a duplicate
        // key. Every visited page starts at 0.
        var counts = visited.Distinct().ToDictionary(p => p, _ => 0);
        // A finding from a page missing from visited is still counted, starting at 1, rather than
        // throwing.
        foreach (var f in findings) counts[f.Page] = counts.GetValueOrDefault(f.Page) + 1;
        return counts;
    }

    /// <summary>
    /// The walk's failure message — one line per finding with its page, type, and x:Name — or
    /// null when there are none (docs/conventions.md: a FAIL names what is true, a PASS stays
    /// silent).
    /// </summary>
    public static string? Report(IReadOnlyList<A11yFinding> findings, IEnumerable<string> visited)
    {
        // With no findings there is no message, whatever pages were visited.
        if (findings.Count == 0) return null;
        var counts = Counts(findings, visited);
        // For example: "2 controls have no name Narrator can read (Chats 1, Tasks 1):", then one
        // line per finding such as "  Chats · Button · (no id)".
        return $"{findings.Count} controls have no name Narrator can read " +
               $"({string.Join(", ", counts.Select(c => $"{c.Key} {c.Value}"))}):\n" +
               string.Join("\n", findings.Select(
                   f => $"  {f.Page} · {f.Type} · {(f.Id.Length == 0 ? "(no id)" : f.Id)}"));
    }

    /// <summary>
    /// What the Mac App speaks for the control with this id, or null where there is no known label.
    /// </summary>
    public static string? MacLabel(string id)
        => MacLabels.TryGetValue(id, out var t) ? t : null;

    /// <summary>The pages of the "a11y-audit" suite, in walk order.</summary>
    public static readonly string[] Pages =
    {
        "Chats", "Sessions", "Tasks", "Jobs", "Kanban", "Files", "Settings", "Bot Info"
    };

    /// <summary>
    /// The control types the audit checks (docs/accessibility.md · Control types).
    /// </summary>
    public static readonly string[] AuditedTypes =
    {
        "Button", "ToggleButton", "MenuFlyoutItem", "TextBox", "ListViewItem",
        "HyperlinkButton", "AppBarButton"
    };

    /// <summary>
    /// Keys match by ordinal comparison, so case counts: "Chat.send" finds nothing, and MacLabel
    /// returns null for it.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> MacLabels
        = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["chat.send"] = "Send",
            ["chat.stop"] = "Stop",
            ["composer.attach"] = "Attach",
            ["chat.more"] = "Chat Actions",
            ["chat.inspector"] = "Inspector",
            ["sessions.filter"] = "Filter and Sort",
            ["sessions.compose"] = "New Chat",
            ["sessions.search"] = "Search",
            ["shell.fold"] = "Hide Sidebar",
            ["shell.settings"] = "Settings",
            ["shell.add"] = "Add to Sidebar",
            ["shell.account"] = "Account",
            ["shelf.goal.more"] = "Goal Actions",
            ["jobs.new"] = "New Job",
            ["kanban.new"] = "New Task",
        };
}
