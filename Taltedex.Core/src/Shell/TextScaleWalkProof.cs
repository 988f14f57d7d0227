namespace Taltedex.Core.Shell;

// The Mac's type scale, walked on the real Windows build at the system's TextScaleFactor of 150 %.
// Windows reports the scale through UISettings.TextScaleFactor, which must read 1.5. The proof then
// reads the two properties that contract is about: does the text still fit, and is trimming the
// Mac's recovery? A row's TextBlock truncates by the same rule as
// NSTextField.lineBreakMode = .byTruncatingTail (clip to fit, end in …), while wrapping text on the
// Mac reflows where a fixed size on Windows clips it.

/// Which reads were cut short at 150 %, and the Mac's rule for each kind of text: the area it is
/// read in, the key that names it, whether it wraps (with MaxLines 0) or is capped, and how many
/// characters could not be drawn.
public sealed record CutText(string Area, string Key, bool Wraps, int MaxLines, int Length);

/// The judging for one run: what the walk found, in words. The rules live here rather than in the
/// walk or the testbed's host because there is nothing to compile or to drive a machine for —
/// five areas and their Mac equivalents in a table — and they are the part most worth being able to
/// test without the machine.
public static class TextScaleWalkProof
{
    /// The value set for the text scale: 150 %. At 150 the factor reads exactly 1.5.
    public const int RegistryPercent = 150;
    /// <summary>
    /// Must equal RegistryPercent / 100, since Scale compares the reported factor against this
    /// value and reports RegistryPercent in its failure text.
    /// </summary>
    public const double Factor = 1.5;

    /// The areas the walk's reads are filed under, by the strings the shots carry for them, so a
    /// read's area and the rule table can never disagree about their spelling.
    public const string Sidebar = "sidebar";
    public const string Chat = "chat";
    public const string Transcript = "transcript";
    public const string Tasks = "tasks";
    public const string Settings = "settings";

    /// The shot of the window's foot at the larger scale.
    public const string FootShot = "text-scale-foot";

    /// The verdict for the scale being taken at all: null when the factor reads 1.5, or the
    /// failure that says what Windows reported instead.
    public static string Scale(double factor)
    {
        // The tolerance absorbs rounding in the reported double, so 1.4999 passes, while 1.25 (a
        // 125 % setting) fails.
        if (Math.Abs(factor - Factor) < 0.001)
        {
            return null;
        }

        // The format drops trailing zeros, so a reading of 1.0 prints as "1" and 1.25 as "1.25".
        return $"UISettings.TextScaleFactor is {factor:0.##}, not 1.5: Windows didn't take "
            + $"TextScaleFactor={RegistryPercent}";
    }

    /// The procedure's own shots, in the order they are taken.
    public static readonly string[] Areas =
        { Sidebar, Chat, Transcript, Tasks, Settings };

    /// The pages whose reads are voiced: Chats, Tasks, Settings.
    public static readonly string[] Pages = { "Chats", "Tasks", "Settings" };

    /// The shots the walk takes at 150 %, in order.
    public static readonly string[] Shots =
        { "text-scale-chat", "text-scale-tasks", "text-scale-settings" };

    /// The Mac's rule for each area and kind of text: whether it truncates there too, what the
    /// text is, and where the Mac's behaviour is written.
    public static readonly CutRule[] Rules =
    {
        new CutRule(Sidebar, false, true, "a sidebar row's name, status or line",
            "App/Mac/MacBotsRail.swift `name.lineBreakMode = .byTruncatingTail` / `status.lineBreakMode = .byTruncatingTail`"),
        new CutRule(Chat, false, true, "the chat's name in its header, a chip by the message box",
            "App/Chat/ChatChrome.swift `nameLabel.lineBreakMode = .byTruncatingTail`"),
        new CutRule(Chat, true, false, "the chat's running words (a note, a placeholder)",
            "App/Chat/ChatChrome.swift `label.numberOfLines = lines` (\"`lines` 0 wraps\")"),
        new CutRule(Transcript, false, true, "a step's title, a sender's name, a code preview's line",
            "App/Chat/Cells/ChatCells.swift `title.lineBreakMode = .byTruncatingTail`"),
        new CutRule(Transcript, true, false, "a message's words",
            "App/Chat/Cells/ChatTextViews.swift `/// Draws one piece of laid-out text … Redraws only when its text or width changes`"),
        new CutRule(Tasks, true, false, "a task's name",
            "App/Pages/Tasks/TaskRowViews.swift `.lineLimit(large ? 4 : 2)`"),
        new CutRule(Tasks, false, true, "a task's bot line, its date, a goal's line",
            "App/Pages/Tasks/TaskRowViews.swift `.lineLimit(large ? nil : 1)`"),
        new CutRule(Settings, true, false, "a setting's title or note",
            "App/Settings/Config/SettingsComponents.swift `Text(title).foregroundStyle(Color.hqLabel).fixedSize(horizontal: false, vertical: true)`"),
        new CutRule(Settings, false, true, "a setting's value, a gateway's host",
            "App/Settings/Config/MacForm.swift `.lineLimit(1)` `.truncationMode(.middle)`"),
    };

    /// The <see cref="CutRule"/> for one stop, or null when the Mac has no rule for it.
    public static CutRule RuleFor(string area, bool wraps)
    {
        // The first match wins, so each (Area, Wraps) pair must appear at most once in Rules or
        // later rows are never read. The sidebar has no wrapping row, so a wrapping sidebar cut
        // falls through to the "no Mac rule" finding.
        foreach (CutRule rule in Rules)
        {
            if (rule.Area == area && rule.Wraps == wraps)
            {
                return rule;
            }
        }
        return null;
    }

    /// The verdict for one cut: null when the stop is exempt (a Mac stop that truncates clips it
    /// too, for which there is no recovery to report), or the text and the Mac's rule when the trim
    /// has no parallel there, or no rule at all, which is the answer the table must grow by.
    public static string Judge(CutText cut)
    {
        // Only uncapped wrapping counts as wrapping. A cut with Wraps true and MaxLines 2 is
        // looked up as one-line text and meets the truncating rule for its area.
        bool wraps = cut.Wraps && cut.MaxLines == 0;
        CutRule rule = RuleFor(cut.Area, wraps);
        if (rule == null)
        {
            return $"{cut.Area} · {Key(cut)} · {(wraps ? "wrapping" : "one-line")} text cut short "
                + $"({cut.Length} characters): no Mac rule for it";
        }

        // In the table every truncating row is a one-line row, so in practice only wrapping text
        // that was cut yields a finding here.
        return rule.MacTruncates
            ? null
            : $"{cut.Area} · {Key(cut)} · {rule.What} cut short ({cut.Length} characters, a fixed "
                + $"size clips it): the Mac wraps it ({rule.Swift})";
    }

    /// The proof's whole answer, in full sentences: one per cut stop the Mac does not cut, plus
    /// any requested page the walk never visited, or null when the walk came out clean.
    public static string Report(IReadOnlyList<CutText> cut, IReadOnlyList<string> visited)
    {
        // Exempt cuts come back from Judge as null, and OfType drops them, so only real findings
        // are counted.
        var findings = cut.Select(Judge).OfType<string>().ToList();
        // Page names are matched exactly, including case, against "Chats", "Tasks" and "Settings".
        // These are spelled differently from the area keys such as "chat".
        var missing = Pages.Where(p => !visited.Contains(p)).Select(p => $"{p} was never visited").ToList();
        if (findings.Count == 0 && missing.Count == 0)
        {
            return null;
        }

        var lines = new List<string>();
        if (findings.Count > 0)
        {
            // The heading counts only cut findings, not unvisited pages. One finding gives "1 text
            // … wraps it:", and three give "3 texts … wraps them:".
            lines.Add($"{findings.Count} text{(findings.Count == 1 ? "" : "s")} cut short at "
                + $"{RegistryPercent} % where the Mac wraps {(findings.Count == 1 ? "it" : "them")}:");
        }

        // Cut findings come first, under their heading, and any unvisited pages follow without a
        // heading.
        lines.AddRange(findings);
        lines.AddRange(missing);
        return string.Join("\n", lines);
    }

    /// <summary>
    /// An empty key reads as "(unnamed)" so the line keeps its three parts. A null Key would throw
    /// here.
    /// </summary>
    private static string Key(CutText cut) => cut.Key.Length == 0 ? "(unnamed)" : cut.Key;
}

/// One kind of stop's parallel on the two platforms: MacTruncates when clipped to fit is the Mac's
/// behaviour too and there is no recovery to report; Swift the file and the call it resolves
/// against, backticks around each literal; What the thing itself, in the sentence a findings line
/// reads.
public sealed record CutRule(
    string Area, bool Wraps, bool MacTruncates, string What, string Swift);
