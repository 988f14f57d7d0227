using System.Text;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Transcripts;

/// <summary>
/// Formulas in a reply's text: taken out behind markers before Markdown reads the text (so their
/// signs are never read as Markdown), found again by marker, put back, and turned into readable
/// words where plain text can show them.
/// </summary>
public static class MathText
{
    // Private-use characters: nothing a reply writes, and nothing Markdown gives a meaning.
    private const char InlineOpen = '\uE7F0', InlineClose = '\uE7F1', BlockOpen = '\uE7F2', BlockClose = '\uE7F3';

    private static readonly Regex Marker = new("[\uE7F0\uE7F2](\\d+)[\uE7F1\uE7F3]");
    private static readonly Regex LoneBlock = new("^\uE7F2(\\d+)\uE7F3$");

    /// <summary>
    /// The text with each formula replaced by its marker: <c>$$…$$</c> and <c>\[…\]</c> are
    /// displays, <c>$…$</c> and <c>\(…\)</c> inline. Code spans and fenced code are left alone, as
    /// are an escaped <c>\$</c> and a <c>$</c> that reads as money (a space inside the opening
    /// sign, or a digit right after the closing one).
    /// </summary>
    public static MathExtracted Extract(string text)
    {
        var formulas = new List<TakenFormula>();
        var output = new StringBuilder(text.Length);
        string[] lines = text.Split('\n');
        string? fence = null;
        // Display formulas may run over several lines, so the scan works on the whole text with
        // fenced lines masked out.
        var masked = new bool[text.Length];
        int offset = 0;
        foreach (string line in lines)
        {
            string trimmed = line.TrimStart();
            bool fenceLine = trimmed.StartsWith("```", StringComparison.Ordinal) || trimmed.StartsWith("~~~", StringComparison.Ordinal);
            if (fence is not null || fenceLine)
                for (int k = 0; k < line.Length; k++) masked[offset + k] = true;
            if (fenceLine)
            {
                string sign = trimmed[..3];
                if (fence is null) fence = sign;
                else if (sign == fence) fence = null;
            }
            offset += line.Length + 1;
        }
        int i = 0;
        while (i < text.Length)
        {
            if (masked[i]) { output.Append(text[i++]); continue; }
            char c = text[i];
            if (c == '`')
            {
                // A code span runs to the next run of as many backticks.
                int run = 0;
                while (i + run < text.Length && text[i + run] == '`') run++;
                int close = text.IndexOf(new string('`', run), i + run, StringComparison.Ordinal);
                int end = close < 0 ? i + run : close + run;
                output.Append(text, i, end - i);
                i = end;
                continue;
            }
            if (c == '\\' && i + 1 < text.Length)
            {
                char next = text[i + 1];
                if (next is '[' or '(' && Close(text, i + 2, next == '[' ? @"\]" : @"\)", masked) is { } end)
                {
                    Take(text[(i + 2)..end], next == '[', text[i..(end + 2)], i);
                    i = end + 2;
                    continue;
                }
                // Any other escape, "\$" included, stays as written.
                output.Append(text, i, 2);
                i += 2;
                continue;
            }
            if (c == '$')
            {
                if (i + 1 < text.Length && text[i + 1] == '$')
                {
                    if (Close(text, i + 2, "$$", masked) is { } end && text[(i + 2)..end].Trim().Length > 0)
                    {
                        Take(text[(i + 2)..end], true, text[i..(end + 2)], i);
                        i = end + 2;
                        continue;
                    }
                }
                else if (InlineDollar(text, i, masked) is { } end)
                {
                    Take(text[(i + 1)..end], false, text[i..(end + 1)], i);
                    i = end + 1;
                    continue;
                }
            }
            output.Append(c);
            i++;
        }
        return new MathExtracted(output.ToString(), formulas);

        void Take(string source, bool block, string written, int at)
        {
            int lineStart = at == 0 ? 0 : text.LastIndexOf('\n', at - 1) + 1;
            int lineEnd = text.IndexOf('\n', at + written.Length);
            string before = text[lineStart..at], after = text[(at + written.Length)..(lineEnd < 0 ? text.Length : lineEnd)];
            bool own = before.Trim().Length == 0 && after.Trim().Length == 0;
            formulas.Add(new TakenFormula(source.Trim(), block, own, written));
            int n = formulas.Count - 1;
            output.Append(block ? BlockOpen : InlineOpen).Append(n).Append(block ? BlockClose : InlineClose);
        }
    }

    /// <summary>Where <paramref name="close"/> next starts, outside fenced code; null when it never does.</summary>
    private static int? Close(string text, int from, string close, bool[] masked)
    {
        for (int at = text.IndexOf(close, from, StringComparison.Ordinal); at >= 0;
             at = text.IndexOf(close, at + 1, StringComparison.Ordinal))
        {
            if (masked[at]) return null;
            if (close[0] == '$' && at > 0 && text[at - 1] == '\\') continue;
            return at;
        }
        return null;
    }

    /// <summary>The closing sign of an inline <c>$…$</c> on the same line, or null when it reads as money.</summary>
    private static int? InlineDollar(string text, int open, bool[] masked)
    {
        if (open + 1 >= text.Length || char.IsWhiteSpace(text[open + 1])) return null;
        for (int at = open + 1; at < text.Length && text[at] != '\n'; at++)
        {
            if (masked[at]) return null;
            if (text[at] == '\\') { at++; continue; }
            if (text[at] != '$') continue;
            if (char.IsWhiteSpace(text[at - 1]) || at + 1 < text.Length && char.IsDigit(text[at + 1])) return null;
            return at > open + 1 ? at : null;
        }
        return null;
    }

    /// <summary>The text with every marker replaced by what its formula was written as.</summary>
    public static string Restore(string text, IReadOnlyList<TakenFormula> formulas) =>
        Marker.Replace(text, m => int.TryParse(m.Groups[1].Value, out int n) && n < formulas.Count
            ? formulas[n].Written : m.Value);

    /// <summary>The formula index when the line is nothing but a display formula's marker; else null.</summary>
    public static int? BlockToken(string line) =>
        LoneBlock.Match(line.Trim()) is { Success: true } m && int.TryParse(m.Groups[1].Value, out int n) ? n : null;

    /// <summary>The text in order: plain runs, and each marker with the formula it stands for.</summary>
    public static IEnumerable<MathPiece> Pieces(string text)
    {
        int at = 0;
        foreach (Match m in Marker.Matches(text))
        {
            if (m.Index > at) yield return new MathPiece(text[at..m.Index], null);
            yield return new MathPiece(m.Value, int.Parse(m.Groups[1].Value));
            at = m.Index + m.Length;
        }
        if (at < text.Length) yield return new MathPiece(text[at..], null);
    }

    /// <summary>Markdown with each formula in its readable words, or as typed without its signs, for reading aloud.</summary>
    public static string Spoken(string markdown)
    {
        MathExtracted extracted = Extract(markdown);
        if (extracted.Formulas.Count == 0) return markdown;
        return Marker.Replace(extracted.Text, m =>
        {
            TakenFormula f = extracted.Formulas[int.Parse(m.Groups[1].Value)];
            return Readable(f.Source, f.Block) ?? f.Source;
        });
    }

    private static readonly Dictionary<string, string> Symbols = new()
    {
        ["alpha"] = "α", ["beta"] = "β", ["gamma"] = "γ", ["delta"] = "δ", ["epsilon"] = "ε", ["varepsilon"] = "ε",
        ["zeta"] = "ζ", ["eta"] = "η", ["theta"] = "θ", ["vartheta"] = "ϑ", ["iota"] = "ι", ["kappa"] = "κ",
        ["lambda"] = "λ", ["mu"] = "μ", ["nu"] = "ν", ["xi"] = "ξ", ["pi"] = "π", ["rho"] = "ρ", ["sigma"] = "σ",
        ["tau"] = "τ", ["upsilon"] = "υ", ["phi"] = "φ", ["varphi"] = "φ", ["chi"] = "χ", ["psi"] = "ψ", ["omega"] = "ω",
        ["Gamma"] = "Γ", ["Delta"] = "Δ", ["Theta"] = "Θ", ["Lambda"] = "Λ", ["Xi"] = "Ξ", ["Pi"] = "Π",
        ["Sigma"] = "Σ", ["Phi"] = "Φ", ["Psi"] = "Ψ", ["Omega"] = "Ω",
        ["times"] = "×", ["cdot"] = "·", ["div"] = "÷", ["pm"] = "±", ["mp"] = "∓", ["leq"] = "≤", ["le"] = "≤",
        ["geq"] = "≥", ["ge"] = "≥", ["neq"] = "≠", ["ne"] = "≠", ["approx"] = "≈", ["equiv"] = "≡", ["sim"] = "∼",
        ["infty"] = "∞", ["to"] = "→", ["rightarrow"] = "→", ["leftarrow"] = "←", ["Rightarrow"] = "⇒",
        ["Leftarrow"] = "⇐", ["iff"] = "⇔", ["implies"] = "⇒", ["in"] = "∈", ["notin"] = "∉", ["subset"] = "⊂",
        ["subseteq"] = "⊆", ["cup"] = "∪", ["cap"] = "∩", ["emptyset"] = "∅", ["forall"] = "∀", ["exists"] = "∃",
        ["partial"] = "∂", ["nabla"] = "∇", ["sum"] = "∑", ["prod"] = "∏", ["int"] = "∫", ["ldots"] = "…",
        ["cdots"] = "⋯", ["dots"] = "…", ["circ"] = "∘", ["degree"] = "°", ["prime"] = "′", ["neg"] = "¬",
        ["land"] = "∧", ["lor"] = "∨", ["langle"] = "⟨", ["rangle"] = "⟩", ["mid"] = "∣", ["ell"] = "ℓ",
        ["hbar"] = "ℏ", ["sin"] = "sin", ["cos"] = "cos", ["tan"] = "tan", ["log"] = "log", ["ln"] = "ln",
        ["exp"] = "exp", ["lim"] = "lim", ["max"] = "max", ["min"] = "min",
        ["quad"] = " ", ["qquad"] = " ", [","] = " ", [";"] = " ", [":"] = " ", ["!"] = "", [" "] = " ",
        ["{"] = "{", ["}"] = "}", ["%"] = "%", ["$"] = "$", ["_"] = "_", ["&"] = "&", ["#"] = "#",
        ["left"] = "", ["right"] = "", ["displaystyle"] = "",
    };

    private const string SuperFrom = "0123456789+-=()niax", SuperTo = "⁰¹²³⁴⁵⁶⁷⁸⁹⁺⁻⁼⁽⁾ⁿⁱᵃˣ";
    private const string SubFrom = "0123456789+-=()aeijnoxk", SubTo = "₀₁₂₃₄₅₆₇₈₉₊₋₌₍₎ₐₑᵢⱼₙₒₓₖ";

    /// <summary>
    /// The formula as plain Unicode words ("x^2 \le \alpha" reads "x² ≤ α"), or null when plain
    /// text cannot show it: an unknown command, a script without a Unicode form, or a stacked
    /// construct.
    /// </summary>
    public static string? Readable(string latex, bool block)
    {
        int i = 0;
        string? words = Group(latex, block, ref i, '\0');
        if (words is null) return null;
        words = Regex.Replace(words, @"[ \t]+", " ").Trim();
        return words.Length == 0 ? null : words;
    }

    /// <summary>Reads up to <paramref name="end"/> (or the end); null when something can't be shown.</summary>
    private static string? Group(string s, bool block, ref int i, char end)
    {
        var sb = new StringBuilder();
        while (i < s.Length)
        {
            char c = s[i];
            if (c == end) { i++; return sb.ToString(); }
            if (c == '{')
            {
                i++;
                if (Group(s, block, ref i, '}') is not { } inner) return null;
                sb.Append(inner);
                continue;
            }
            if (c is '^' or '_')
            {
                i++;
                if (Argument(s, block, ref i) is not { } arg) return null;
                string? script = Script(arg, c == '^' ? SuperFrom : SubFrom, c == '^' ? SuperTo : SubTo);
                if (script is null) return null;
                sb.Append(script);
                continue;
            }
            if (c == '\\')
            {
                i++;
                string name = Command(s, ref i);
                if (name is "text" or "mathrm" or "mathbf" or "mathit" or "operatorname" or "mathsf" or "textbf" or "textit" or "mathbb")
                {
                    if (Argument(s, block, ref i) is not { } arg) return null;
                    sb.Append(name == "mathbb" ? DoubleStruck(arg) : arg);
                    continue;
                }
                if (name == "sqrt")
                {
                    if (Argument(s, block, ref i) is not { } arg) return null;
                    sb.Append('√').Append(arg.Length == 1 ? arg : "(" + arg + ")");
                    continue;
                }
                if (name == "frac")
                {
                    if (Argument(s, block, ref i) is not { } top || Argument(s, block, ref i) is not { } bottom) return null;
                    sb.Append(Wrap(top)).Append('/').Append(Wrap(bottom));
                    continue;
                }
                if (name == "\\")
                {
                    // A display's line break; inline it is only a space.
                    sb.Append(block ? '\n' : ' ');
                    continue;
                }
                if (!Symbols.TryGetValue(name, out string? symbol)) return null;
                // A word-like command keeps a space from the letters that follow it.
                sb.Append(symbol);
                if (symbol.Length > 1 && char.IsLetter(symbol[0]) && i < s.Length && char.IsLetter(s[i])) sb.Append(' ');
                continue;
            }
            if (c == '&' || c == '}') return null;
            sb.Append(c);
            i++;
        }
        return end == '\0' ? sb.ToString() : null;
    }

    /// <summary>A command's name: a run of letters, or the one sign after the backslash.</summary>
    private static string Command(string s, ref int i)
    {
        int start = i;
        while (i < s.Length && char.IsLetter(s[i])) i++;
        if (i == start && i < s.Length) i++;
        return s[start..i];
    }

    /// <summary>One argument: a braced group, a command, or a single sign.</summary>
    private static string? Argument(string s, bool block, ref int i)
    {
        while (i < s.Length && s[i] == ' ') i++;
        if (i >= s.Length) return null;
        if (s[i] == '{')
        {
            i++;
            return Group(s, block, ref i, '}');
        }
        if (s[i] == '\\')
        {
            i++;
            return Symbols.GetValueOrDefault(Command(s, ref i));
        }
        return s[i++].ToString();
    }

    private static string? Script(string text, string from, string to)
    {
        var sb = new StringBuilder();
        foreach (char c in text)
        {
            int at = from.IndexOf(c);
            if (at < 0) return null;
            sb.Append(to[at]);
        }
        return sb.ToString();
    }

    private static string Wrap(string part) => part.Length <= 1 || part.All(char.IsLetterOrDigit) ? part : "(" + part + ")";

    private static string DoubleStruck(string letters) => string.Concat(letters.Select(c => c switch
    {
        'R' => "ℝ", 'N' => "ℕ", 'Z' => "ℤ", 'Q' => "ℚ", 'C' => "ℂ", 'P' => "ℙ", _ => c.ToString(),
    }));
}
