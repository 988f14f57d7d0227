using System.Linq;

namespace Taltedex.Core.Composer;

/// <summary>
/// How a @file:/@url: reference's value has to be written so the agent reads it whole.
///
/// A bare value ends at the first space, which is hopeless for names that are mostly spaces;
/// quoted forms close early if the quote character appears inside the value. So each is tried
/// in turn and used when it's safe, falling back to the bare form for the names nothing can
/// carry.
/// </summary>
public static class RefValue
{
    public static string Format(string value)
    {
        // Whitespace or any bracket or quote character forces quoting; all other values stay bare.
        bool needsQuoting = value.Any(c => char.IsWhiteSpace(c) || "()[]{}<>\"'`".Contains(c));
        if (!needsQuoting) return value;

        // Backticks are tried first, then double, then single quotes: "my notes.txt" becomes `my
        // notes.txt`.
        if (!value.Contains('`')) return "`" + value + "`";
        if (!value.Contains('"')) return "\"" + value + "\"";
        if (!value.Contains('\'')) return "'" + value + "'";
        return value;
    }

    public static string UrlRef(string url) => "@url:" + Format(url);
}
