// Replacement for CSharpMath (not served by the registry), written for Taltedex.Typeset's calls:
// reads the LaTeX math that MathEngine hands it into a math list, or says why it cannot.
using System.Drawing;
using System.Globalization;
using System.Text;
using CSharpMath.Atom.Atoms;

namespace CSharpMath.Atom
{
    /// <summary>LaTeX math mode into atoms.</summary>
    public static class LaTeXParser
    {
        /// <summary>The list the LaTeX stands for, or a null list and what is wrong with it.</summary>
        public static (MathList? List, string? Error) MathListFromLaTeX(string latex)
        {
            try
            {
                return (new Reader(latex).Top(), null);
            }
            catch (FormatException wrong)
            {
                return (null, wrong.Message);
            }
        }

        /// <summary>What ends a list: the input, a closing brace, \right, a cell (&amp;), a row (\\) or \end.</summary>
        private enum End { Input, Brace, Right, Cell, Row, Environment }

        private sealed class Reader(string text)
        {
            private int _at;
            /// <summary>The alphabet \mathbf and its kin force on letters; null sets letters italic.</summary>
            private Variant? _variant;

            public MathList Top()
            {
                var (rows, aligned) = Rows(End.Input);
                if (rows.Count == 1 && rows[0].Count == 1)
                    return rows[0][0];
                // Rows and columns outside an environment are set as gathered or aligned lines.
                return [new Table(aligned ? "aligned" : "gathered", rows, aligned ? "rl" : "c")];
            }

            /// <summary>Cells and rows until <paramref name="until"/>; whether any row had more than one cell.</summary>
            private (List<List<MathList>> Rows, bool Aligned) Rows(End until, bool pairs = true)
            {
                var rows = new List<List<MathList>>();
                var row = new List<MathList>();
                var aligned = false;
                while (true)
                {
                    var cell = List(until, out var ended);
                    // The right-hand cell of an aligned pair starts with an empty atom, so a relation keeps its space.
                    if (pairs && row.Count % 2 == 1)
                        cell.Insert(0, new MathAtom(AtomType.Ordinary, ""));
                    row.Add(cell);
                    if (ended == End.Cell)
                    {
                        aligned = true;
                        continue;
                    }
                    rows.Add(row);
                    if (ended != End.Row)
                        break;
                    row = [];
                }
                // A last \\ opens no row.
                if (rows.Count > 1 && rows[^1] is [{ Count: 0 }])
                    rows.RemoveAt(rows.Count - 1);
                return (rows, aligned);
            }

            /// <summary>Atoms until a terminator that <paramref name="until"/> allows.</summary>
            private MathList List(End until, out End ended)
            {
                var list = new MathList();
                // An \over, \atop or \choose makes everything before it the numerator.
                (MathList Numerator, bool Rule, string Left, string Right)? infix = null;
                while (true)
                {
                    var stop = Step(list, until, out var over);
                    if (over is { } split)
                    {
                        if (infix is not null)
                            throw new FormatException("Ambiguous fraction: two of \\over, \\atop or \\choose in one group");
                        infix = (list, split.Rule, split.Left, split.Right);
                        list = new MathList();
                        continue;
                    }
                    if (stop is not { } end)
                        continue;
                    ended = end;
                    if (infix is var (numerator, rule, left, right))
                        return [new Fraction(numerator, list, rule, left, right)];
                    return list;
                }
            }

            /// <summary>
            /// Reads one token into <paramref name="list"/>; the terminator when it read one, and the
            /// fraction form when the token was an infix \over, \atop or \choose.
            /// </summary>
            private End? Step(MathList list, End until, out (bool Rule, string Left, string Right)? infix)
            {
                infix = null;
                SkipSpace();
                if (_at >= text.Length)
                {
                    if (until == End.Input)
                        return End.Input;
                    throw new FormatException(until switch
                    {
                        End.Brace => "Missing closing brace",
                        End.Right => "Missing \\right",
                        _ => "Missing \\end",
                    });
                }

                var c = text[_at++];
                switch (c)
                {
                    case '}':
                        if (until == End.Brace)
                            return End.Brace;
                        throw new FormatException("Missing opening brace");
                    case '{':
                        var group = List(End.Brace, out _);
                        // A group of one plain atom is that atom; any other group is one ordinary atom.
                        list.Add(group switch
                        {
                            [] => new MathAtom(AtomType.Ordinary, ""),
                            [var only] when only is not Style && only.Superscript.Count == 0 && only.Subscript.Count == 0 => only,
                            _ => new Inner(group),
                        });
                        return null;
                    case '^':
                    case '_':
                        Script(list, c == '^');
                        return null;
                    case '&':
                        if (until is End.Input or End.Environment)
                            return End.Cell;
                        throw new FormatException("Misplaced &");
                    case '%': // a comment runs to the end of the line
                        while (_at < text.Length && text[_at] != '\n')
                            _at++;
                        return null;
                    case '$':
                    case '#':
                        throw new FormatException($"Unexpected {c}");
                    case '\'':
                        list.Add(new MathAtom(AtomType.Ordinary, "′"));
                        return null;
                    case '~':
                        list.Add(new Space(6));
                        return null;
                    case '\\':
                        return Command(list, until, out infix);
                }

                var character = char.IsHighSurrogate(c) && _at < text.Length ? text.Substring(_at - 1, 2) : c.ToString();
                _at += character.Length - 1;
                list.Add(Character(character));
                return null;
            }

            private MathAtom Character(string c)
            {
                var ch = c[0];
                if (char.IsAsciiLetter(ch))
                    return new MathAtom(AtomType.Variable, c, _variant ?? Variant.Italic);
                if (char.IsAsciiDigit(ch) || ch == '.')
                    return new MathAtom(AtomType.Number, c, _variant switch
                    {
                        Variant.BoldItalic => Variant.Bold,
                        null or Variant.Italic or Variant.Script or Variant.Fraktur => Variant.Roman,
                        var other => other.Value,
                    });
                return ch switch
                {
                    '+' => new MathAtom(AtomType.BinaryOperator, "+"),
                    '-' => new MathAtom(AtomType.BinaryOperator, "−"),
                    '*' => new MathAtom(AtomType.BinaryOperator, "∗"),
                    '=' or '<' or '>' or ':' => new MathAtom(AtomType.Relation, c),
                    ',' or ';' => new MathAtom(AtomType.Punctuation, c),
                    '(' or '[' => new MathAtom(AtomType.Open, c),
                    ')' or ']' or '!' or '?' => new MathAtom(AtomType.Close, c),
                    // A symbol typed as itself has the class of the command that names it.
                    _ => new MathAtom(Typed.TryGetValue(c, out var type) ? type : AtomType.Ordinary, c),
                };
            }

            private void Script(MathList list, bool up)
            {
                var script = Argument();
                var target = list.Count > 0 ? list[^1] : null;
                // A script with nothing before it, or a second one, goes on an empty atom.
                if (target is null or Style or Space || (up ? target.Superscript : target.Subscript).Count > 0)
                    list.Add(target = new MathAtom(AtomType.Ordinary, ""));
                (up ? target.Superscript : target.Subscript).AddRange(script);
            }

            /// <summary>A command's argument: a brace group, or one token.</summary>
            private MathList Argument()
            {
                SkipSpace();
                if (_at >= text.Length || text[_at] is '}' or '^' or '_' or '&')
                    throw new FormatException("Missing argument");
                if (text[_at] == '{')
                {
                    _at++;
                    return List(End.Brace, out _);
                }
                var one = new MathList();
                if (Step(one, End.Brace, out var infix) is not null || infix is not null)
                    throw new FormatException("Missing argument");
                return one;
            }

            /// <summary>The argument under another alphabet.</summary>
            private MathList Argument(Variant variant)
            {
                var outer = _variant;
                _variant = variant;
                try
                {
                    return Argument();
                }
                finally
                {
                    _variant = outer;
                }
            }

            /// <summary>A brace group's text as written, for names, colours and \text.</summary>
            private string Raw()
            {
                SkipSpace();
                if (_at >= text.Length || text[_at] != '{')
                    throw new FormatException("Missing argument");
                var depth = 0;
                for (var i = _at; i < text.Length; i++)
                {
                    if (text[i] == '\\')
                        i++;
                    else if (text[i] == '{')
                        depth++;
                    else if (text[i] == '}' && --depth == 0)
                    {
                        var raw = text[(_at + 1)..i];
                        _at = i + 1;
                        return raw;
                    }
                }
                throw new FormatException("Missing closing brace");
            }

            private string Name()
            {
                if (_at >= text.Length)
                    throw new FormatException("Missing command after \\");
                var start = _at;
                while (_at < text.Length && char.IsAsciiLetter(text[_at]))
                    _at++;
                if (_at == start)
                    _at++;
                return text[start.._at];
            }

            private End? Command(MathList list, End until, out (bool Rule, string Left, string Right)? infix)
            {
                infix = null;
                var name = Name();
                switch (name)
                {
                    case "\\":
                        if (until is End.Input or End.Environment)
                            return End.Row;
                        throw new FormatException("Misplaced \\\\");
                    case "right":
                        if (until == End.Right)
                            return End.Right;
                        throw new FormatException("Missing \\left");
                    case "end":
                        if (until == End.Environment)
                            return End.Environment;
                        throw new FormatException("Missing \\begin");
                    case " ":
                        list.Add(new Space(6));
                        return null;
                    case "over":
                        infix = (true, "", "");
                        return null;
                    case "atop":
                        infix = (false, "", "");
                        return null;
                    case "choose":
                        infix = (false, "(", ")");
                        return null;
                    case "frac" or "dfrac" or "tfrac" or "cfrac" or "binom" or "dbinom" or "tbinom":
                        var binomial = name.EndsWith("binom", StringComparison.Ordinal);
                        var fraction = new Fraction(Argument(), Argument(), !binomial, binomial ? "(" : "", binomial ? ")" : "");
                        // \dfrac and \tfrac are a fraction in a group of a fixed style.
                        list.Add(name[0] switch
                        {
                            'd' or 'c' => new Inner([new Style(LineStyle.Display), fraction]),
                            't' => new Inner([new Style(LineStyle.Text), fraction]),
                            _ => fraction,
                        });
                        return null;
                    case "sqrt":
                        MathList? degree = null;
                        SkipSpace();
                        if (_at < text.Length && text[_at] == '[')
                        {
                            var close = text.IndexOf(']', _at);
                            if (close < 0)
                                throw new FormatException("Missing ]");
                            var (parsed, error) = MathListFromLaTeX(text[(_at + 1)..close]);
                            degree = parsed ?? throw new FormatException(error);
                            _at = close + 1;
                        }
                        list.Add(new Radical(Argument(), degree));
                        return null;
                    case "left":
                        var left = Delimiter();
                        var inner = List(End.Right, out _);
                        list.Add(new Inner(inner, left, Delimiter()));
                        return null;
                    case "begin":
                        list.Add(Environment());
                        return null;
                    case "text" or "textrm" or "textnormal" or "mbox" or "textit" or "textbf" or "textsf" or "texttt" or "textup":
                        list.Add(new MathAtom(AtomType.Text, Unescaped(Raw()), name switch
                        {
                            "textit" => Variant.Italic,
                            "textbf" => Variant.Bold,
                            _ => Variant.Roman,
                        }));
                        return null;
                    case "operatorname":
                        var starred = Next('*');
                        list.Add(new LargeOperator(Unescaped(Raw()), displayLimits: starred, symbol: false));
                        return null;
                    case "limits" or "nolimits" or "displaylimits":
                        if (list.Count > 0 && list[^1] is LargeOperator op)
                            op.Limits = name == "displaylimits" ? null : name == "limits";
                        return null;
                    case "overline":
                        list.Add(new Overline(Argument()));
                        return null;
                    case "underline":
                        list.Add(new Underline(Argument()));
                        return null;
                    case "color" or "textcolor" or "colorbox":
                        var color = Colour(Raw());
                        var colored = Argument();
                        list.Add(name == "colorbox" ? new ColorBox(color, colored) : new Colored(color, colored));
                        return null;
                    case "not":
                        var negated = new MathList();
                        if (Step(negated, End.Brace, out _) is not null || negated is not [var atom])
                            throw new FormatException("Missing argument");
                        list.Add(new MathAtom(atom.Type, Negations.TryGetValue(atom.Nucleus, out var not) ? not : atom.Nucleus + "\u0338"));
                        return null;
                    case "nonumber" or "notag" or "hline" or "displaystyle" or "textstyle" or "scriptstyle" or "scriptscriptstyle":
                        if (name.EndsWith("style", StringComparison.Ordinal))
                            list.Add(new Style(name switch
                            {
                                "displaystyle" => LineStyle.Display,
                                "textstyle" => LineStyle.Text,
                                "scriptstyle" => LineStyle.Script,
                                _ => LineStyle.ScriptScript,
                            }));
                        return null;
                }

                if (Variants.TryGetValue(name, out var variant))
                {
                    var styled = Argument(variant);
                    list.Add(styled is [var only] && only.Superscript.Count + only.Subscript.Count == 0 ? only : new Inner(styled));
                    return null;
                }
                if (Accents.TryGetValue(name, out var mark))
                {
                    list.Add(new Accent(mark, name.StartsWith("wide", StringComparison.Ordinal) || name.StartsWith("over", StringComparison.Ordinal), Argument()));
                    return null;
                }
                if (Spaces.TryGetValue(name, out var mu))
                {
                    list.Add(new Space(mu));
                    return null;
                }
                if (Sizes.TryGetValue(name.TrimEnd('l', 'r', 'm'), out var height))
                {
                    var delimiter = Delimiter();
                    list.Add(new MathAtom(name[^1] switch { 'l' => AtomType.Open, 'r' => AtomType.Close, _ => AtomType.Ordinary }, delimiter) { Stretch = height });
                    return null;
                }
                if (Operators.TryGetValue(name, out var large))
                {
                    list.Add(new LargeOperator(large.Nucleus, large.Limits, large.Symbol));
                    return null;
                }
                if (Symbols.TryGetValue(name, out var symbol))
                {
                    list.Add(new MathAtom(symbol.Type, symbol.Nucleus,
                        symbol.Type == AtomType.Variable ? _variant ?? Variant.Italic : Variant.Roman));
                    return null;
                }
                throw new FormatException($"Invalid command \\{name}");
            }

            /// <summary>\begin{name} ... \end{name}: a table, in the delimiters the environment names.</summary>
            private MathAtom Environment()
            {
                var name = Raw().Trim();
                var alignments = name switch
                {
                    "matrix" or "pmatrix" or "bmatrix" or "Bmatrix" or "vmatrix" or "Vmatrix" or "smallmatrix"
                        or "gathered" or "gather" or "gather*" or "equation" or "equation*" => "c",
                    "cases" or "dcases" => "ll",
                    "aligned" or "align" or "align*" or "split" or "alignedat" => "rl",
                    "array" => new string(Raw().Where(ch => ch is 'l' or 'c' or 'r').ToArray()),
                    _ => throw new FormatException($"Unknown environment {name}"),
                };
                if (name == "alignedat")
                    Raw();
                var (rows, _) = Rows(End.Environment, pairs: alignments == "rl");
                if (Raw().Trim() != name)
                    throw new FormatException($"Mismatched \\end for {name}");
                var table = new Table(name, rows, alignments.Length == 0 ? "c" : alignments);
                return name switch
                {
                    "pmatrix" => new Inner([table], "(", ")"),
                    "bmatrix" => new Inner([table], "[", "]"),
                    "Bmatrix" => new Inner([table], "{", "}"),
                    "vmatrix" => new Inner([table], "|", "|"),
                    "Vmatrix" => new Inner([table], "‖", "‖"),
                    "cases" or "dcases" => new Inner([table], "{", ""),
                    _ => table,
                };
            }

            /// <summary>The delimiter after \left, \right or \big: its character, or empty for ".".</summary>
            private string Delimiter()
            {
                SkipSpace();
                if (_at >= text.Length)
                    throw new FormatException("Missing delimiter");
                var c = text[_at++];
                var key = c == '\\' ? Name() : c.ToString();
                return Delimiters.TryGetValue(key, out var delimiter)
                    ? delimiter
                    : throw new FormatException($"Invalid delimiter {key}");
            }

            private bool Next(char c)
            {
                SkipSpace();
                if (_at >= text.Length || text[_at] != c)
                    return false;
                _at++;
                return true;
            }

            private void SkipSpace()
            {
                while (_at < text.Length && char.IsWhiteSpace(text[_at]))
                    _at++;
            }

            /// <summary>Text as written, escapes and thin spaces read.</summary>
            private static string Unescaped(string raw)
            {
                var words = new StringBuilder(raw.Length);
                for (var i = 0; i < raw.Length; i++)
                {
                    var c = raw[i];
                    if (c == '\\' && i + 1 < raw.Length)
                    {
                        var next = raw[++i];
                        words.Append(next is ',' or ';' or ':' or ' ' ? ' ' : next);
                    }
                    else if (c is not '{' and not '}')
                        words.Append(c == '~' ? ' ' : c);
                }
                return words.ToString();
            }

            /// <summary>A colour by name or as hex (#RRGGBB).</summary>
            private static Color Colour(string name)
            {
                name = name.Trim();
                var hex = name.TrimStart('#');
                if (hex.Length == 6 && int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
                    return Color.FromArgb(255, Color.FromArgb(rgb));
                var known = Color.FromName(name);
                return known.IsKnownColor ? known : throw new FormatException($"Unknown colour {name}");
            }
        }

        /// <summary>Name and character pairs, whitespace-separated, into one table.</summary>
        private static Dictionary<string, T> Pairs<T>(string pairs, Func<string, T> value)
        {
            var words = pairs.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            var table = new Dictionary<string, T>(StringComparer.Ordinal);
            for (var i = 0; i + 1 < words.Length; i += 2)
                table[words[i]] = value(words[i + 1]);
            return table;
        }

        private static readonly Dictionary<string, (AtomType Type, string Nucleus)> Symbols = new[]
        {
            (AtomType.Variable, "alpha α beta β gamma γ delta δ epsilon ϵ varepsilon ε zeta ζ eta η theta θ vartheta ϑ iota ι kappa κ lambda λ mu μ nu ν xi ξ omicron ο pi π varpi ϖ rho ρ varrho ϱ sigma σ varsigma ς tau τ upsilon υ phi ϕ varphi φ chi χ psi ψ omega ω"),
            (AtomType.Ordinary, "Gamma Γ Delta Δ Theta Θ Lambda Λ Xi Ξ Pi Π Sigma Σ Upsilon Υ Phi Φ Psi Ψ Omega Ω infty ∞ partial ∂ nabla ∇ forall ∀ exists ∃ nexists ∄ emptyset ∅ varnothing ∅ hbar ℏ ell ℓ aleph ℵ Re ℜ Im ℑ wp ℘ angle ∠ triangle △ neg ¬ lnot ¬ prime ′ top ⊤ bot ⊥ ldots … dots … cdots ⋯ vdots ⋮ ddots ⋱ therefore ∴ because ∵ degree ° dagger † ddagger ‡ imath ı jmath ȷ Box □ square □ surd √ backslash \\ | ‖ vert | Vert ‖ % % $ $ # # _ _ & & checkmark ✓ flat ♭ sharp ♯ natural ♮ mho ℧ S § P ¶"),
            (AtomType.BinaryOperator, "pm ± mp ∓ times × div ÷ cdot ⋅ ast ∗ star ⋆ circ ∘ bullet • cap ∩ cup ∪ wedge ∧ land ∧ vee ∨ lor ∨ oplus ⊕ ominus ⊖ otimes ⊗ oslash ⊘ odot ⊙ setminus ∖ uplus ⊎ sqcap ⊓ sqcup ⊔ wr ≀ amalg ⨿ diamond ⋄ bigtriangleup △ bigtriangledown ▽ triangleleft ◃ triangleright ▹"),
            (AtomType.Relation, "leq ≤ le ≤ geq ≥ ge ≥ neq ≠ ne ≠ approx ≈ equiv ≡ sim ∼ simeq ≃ cong ≅ propto ∝ in ∈ notin ∉ ni ∋ subset ⊂ subseteq ⊆ supset ⊃ supseteq ⊇ subsetneq ⊊ supsetneq ⊋ to → rightarrow → leftarrow ← gets ← Rightarrow ⇒ Leftarrow ⇐ Leftrightarrow ⇔ leftrightarrow ↔ iff ⟺ implies ⟹ impliedby ⟸ mapsto ↦ longrightarrow ⟶ longleftarrow ⟵ Longrightarrow ⟹ Longleftarrow ⟸ Longleftrightarrow ⟺ longleftrightarrow ⟷ longmapsto ⟼ uparrow ↑ downarrow ↓ Uparrow ⇑ Downarrow ⇓ updownarrow ↕ nearrow ↗ searrow ↘ nwarrow ↖ swarrow ↙ hookrightarrow ↪ hookleftarrow ↩ rightleftharpoons ⇌ leftrightarrows ⇆ ll ≪ gg ≫ perp ⊥ parallel ∥ mid ∣ nmid ∤ models ⊨ vdash ⊢ dashv ⊣ prec ≺ succ ≻ preceq ⪯ succeq ⪰ asymp ≍ doteq ≐ coloneqq ≔ eqqcolon ≕ leqslant ⩽ geqslant ⩾ lesssim ≲ gtrsim ≳ approxeq ≊ sqsubseteq ⊑ sqsupseteq ⊒ triangleq ≜ nleq ≰ ngeq ≱ nsubseteq ⊈ nsupseteq ⊉ lneq ⪇ gneq ⪈ smile ⌣ frown ⌢ bowtie ⋈ vDash ⊨ Vdash ⊩"),
            (AtomType.Punctuation, "colon : ldotp . cdotp ⋅"),
            (AtomType.Open, "langle ⟨ lfloor ⌊ lceil ⌈ lbrace { lbrack [ lvert | lVert ‖ { {"),
            (AtomType.Close, "rangle ⟩ rfloor ⌋ rceil ⌉ rbrace } rbrack ] rvert | rVert ‖ } }"),
        }.SelectMany(group => Pairs(group.Item2, nucleus => (group.Item1, nucleus)))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);

        /// <summary>The class of a symbol typed as its own character, such as ≤.</summary>
        private static readonly Dictionary<string, AtomType> Typed = Symbols.Values
            .Where(symbol => symbol.Type is AtomType.Relation or AtomType.BinaryOperator)
            .DistinctBy(symbol => symbol.Nucleus)
            .ToDictionary(symbol => symbol.Nucleus, symbol => symbol.Type);

        private static readonly Dictionary<string, (string Nucleus, bool Limits, bool Symbol)> Operators =
            Pairs("sum ∑ prod ∏ coprod ∐ bigcup ⋃ bigcap ⋂ bigvee ⋁ bigwedge ⋀ bigoplus ⨁ bigotimes ⨂ bigodot ⨀ biguplus ⨄ bigsqcup ⨆", op => (op, true, true))
            .Concat(Pairs("int ∫ iint ∬ iiint ∭ oint ∮", op => (op, false, true)))
            .Concat("arccos arcsin arctan arg cos cosh cot coth csc deg dim exp hom ker lg ln log sec sin sinh tan tanh"
                .Split(' ').Select(op => KeyValuePair.Create(op, (op, false, false))))
            .Concat("det gcd inf lim max min Pr sup liminf limsup"
                .Split(' ').Select(op => KeyValuePair.Create(op, (op.Length == 6 ? op.Insert(3, " ") : op, true, false))))
            .ToDictionary(StringComparer.Ordinal);

        private static readonly Dictionary<string, string> Delimiters = Pairs(
            "( ( ) ) [ [ ] ] | | / / . . { { } } langle ⟨ rangle ⟩ lfloor ⌊ rfloor ⌋ lceil ⌈ rceil ⌉ vert | Vert ‖ lvert | rvert | lVert ‖ rVert ‖ lbrace { rbrace } lbrack [ rbrack ] uparrow ↑ downarrow ↓ backslash \\ < ⟨ > ⟩",
            d => d == "." ? "" : d);

        /// <summary>Accent marks, as spacing characters set over the accentee.</summary>
        private static readonly Dictionary<string, string> Accents = Pairs(
            "hat ˆ widehat ˆ check ˇ tilde ˜ widetilde ˜ acute ´ grave ` dot ˙ ddot ¨ breve ˘ bar ¯ vec → mathring ˚ overrightarrow → overleftarrow ←",
            mark => mark);

        private static readonly Dictionary<string, float> Spaces = Pairs(
            ", 3 : 4 > 4 ; 5 ! -3 quad 18 qquad 36 enspace 9 thinspace 3 medspace 4 thickspace 5 negthinspace -3",
            mu => float.Parse(mu, CultureInfo.InvariantCulture));

        /// <summary>\big and its kin: the delimiter's height in ems, with l, r and m forms.</summary>
        private static readonly Dictionary<string, float> Sizes = Pairs("big 1.4 Big 1.9 bigg 2.4 Bigg 3.0",
            em => float.Parse(em, CultureInfo.InvariantCulture));

        private static readonly Dictionary<string, Variant> Variants = new(StringComparer.Ordinal)
        {
            ["mathrm"] = Variant.Roman, ["mathup"] = Variant.Roman, ["mathit"] = Variant.Italic, ["mathnormal"] = Variant.Italic,
            ["mathbf"] = Variant.Bold, ["bm"] = Variant.BoldItalic, ["mathbb"] = Variant.DoubleStruck,
            ["mathcal"] = Variant.Script, ["mathscr"] = Variant.Script, ["mathfrak"] = Variant.Fraktur,
            ["mathsf"] = Variant.SansSerif, ["mathtt"] = Variant.Monospace,
        };

        private static readonly Dictionary<string, string> Negations = Pairs(
            "= ≠ ∈ ∉ ≡ ≢ ⊂ ⊄ ⊃ ⊅ ⊆ ⊈ ⊇ ⊉ < ≮ > ≯ ≤ ≰ ≥ ≱ ∼ ≁ ≈ ≉ ≅ ≇ ∣ ∤ ∥ ∦ ∃ ∄ ∋ ∌", n => n);
    }
}
