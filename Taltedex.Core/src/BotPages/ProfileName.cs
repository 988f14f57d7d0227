namespace Taltedex.Core.BotPages;

/// <summary>
/// The rename sheet's name and verdicts, pure so what it allows can be
/// asserted: `^[a-z0-9][a-z0-9_-]{0,63}$`.
/// </summary>
public static class ProfileName
{
    public const string Hint = "Lowercase letters, digits, hyphens, and underscores. Must start with a letter or digit.";
    public const string Taken = "A profile with that name already exists.";
    public const int MaxLength = 64;

    public const string DefaultFooter = "The default profile can’t be renamed or deleted.";

    public const string RenameTitle = "Rename Bot";
    public const string RenameFailTitle = "Couldn’t Rename";
    public const string LoadFailTitle = "Couldn’t Load Profiles";
    public const string SearchPlaceholder = "Search Profiles";

    /// Nonempty, ≤64, a lowercase letter or digit first, then more of the
    /// same or hyphen/underscore.
    public static bool IsValid(string name)
    {
        // Length counts UTF-16 characters, so 64 is the most a name can have.
        if (name.Length == 0 || name.Length > MaxLength) return false;
        // IsLowerAlnum takes only ASCII a–z and 0–9, so uppercase or accented letters fail.
        if (!IsLowerAlnum(name[0])) return false;
        foreach (var c in name.AsSpan(1))
            if (!(IsLowerAlnum(c) || c == '-' || c == '_')) return false;
        return true;
    }

    /// The typed name against the current one and the roster: unchanged,
    /// invalid (including the reserved `default`), taken, or fine.
    public static Check Of(string typed, string current, IEnumerable<string> existing)
    {
        // Checked before validity, so the current name reads as Unchanged even if it would fail
        // IsValid; the comparison is ordinal and case-sensitive.
        if (typed == current) return Check.Unchanged;
        // `default` passes IsValid, hence the separate refusal.
        if (!IsValid(typed) || typed == "default") return Check.Invalid;
        // The roster match is exact and case-sensitive.
        return existing.Contains(typed) ? Check.Taken : Check.Ok;
    }

    /// The server's `detail` when it gives one, the taken-name sentence on a
    /// bare 400/409, otherwise the general reason.
    public static string RenameReason(Exception e)
    {
        // Only `http` failures are read; a server detail wins even on 400 or 409.
        if (e is Taltedex.Core.Net.GatewayException { Code: "http" } http)
        {
            if (PagesRest.Detail(http.Body) is { } said) return said;
            if (http.Status is 400 or 409) return Taken;
        }
        return PagesRest.Reason(e);
    }

    public static string Count(int n) => n == 1 ? "1 profile" : $"{n} profiles";

    /// "No skills" says more than "0 skills".
    public static string Skills(int count) => count switch { 1 => "1 skill", 0 => "No skills", _ => $"{count} skills" };

    public static string Subtitle(string model, int skills)
        => string.Join(" · ", new[] { model, Skills(skills) }.Where(s => !string.IsNullOrEmpty(s)));

    /// "research-bot" → "Research Bot": hyphens and underscores become
    /// spaces, each word capitalised. An empty name or the default reads as
    /// "Taltedex".
    public static string Readable(string profile)
    {
        var trimmed = profile.Trim();
        // "research_bot-2" gives "Research Bot 2". Only each word's first letter changes; the rest
        // stays as typed.
        if (trimmed.Length == 0 || trimmed == "default") return "Taltedex";
        return string.Join(" ",
            trimmed.Replace('-', ' ').Replace('_', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries)
                   .Select(w => char.ToUpperInvariant(w[0]) + w[1..]));
    }

    /// The roster name first, then the row's display name, then the profile
    /// name made readable.
    public static string Title(ProfileRow row, string? rosterName)
        => rosterName ?? row.DisplayName ?? Readable(row.Name);

    /// Case-insensitive match across name, title, model and provider; a blank
    /// query matches everything.
    public static IReadOnlyList<ProfileRow> Filter(
        IReadOnlyList<ProfileRow> rows, string query, Func<ProfileRow, string> title)
    {
        // The whole trimmed query is matched as one substring, not as separate terms.
        var words = query.Trim().ToLowerInvariant();
        if (words.Length == 0) return rows;
        // The title comes through the passed function, so a search matches what the row shows.
        return [.. rows.Where(r => new[] { r.Name, title(r), r.Model ?? "", r.Provider ?? "" }
            .Any(s => s.ToLowerInvariant().Contains(words)))];
    }

    /// The instructions editor's footer.
    public static string InstructionsFooter(string botName)
        => "What " + botName + " is told about who it is and how to work. Changes apply to its next chat.";

    internal static bool IsLowerAlnum(char c) => (c is >= 'a' and <= 'z') || (c is >= '0' and <= '9');

    public enum Check
    {
        Ok,
        Unchanged,
        Invalid,
        Taken,
    }
}
