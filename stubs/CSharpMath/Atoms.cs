// Replacement for CSharpMath (not served by the registry), written for Taltedex.Typeset's calls:
// the math list that LaTeXParser builds and the atoms MathEngine inspects.
using System.Drawing;

namespace CSharpMath.Atom
{
    /// <summary>TeX's styles, largest first: Display and Text share a size, scripts go smaller.</summary>
    public enum LineStyle { Display, Text, Script, ScriptScript }

    /// <summary>What an atom is, which fixes its spacing and how it is set.</summary>
    internal enum AtomType
    {
        Ordinary, Number, Variable, BinaryOperator, Relation, Open, Close, Punctuation, Text,
        LargeOperator, Fraction, Radical, Inner, Overline, Underline, Accent, Space, Style, Colored, ColorBox, Table,
    }

    /// <summary>The letter forms of TeX's math alphabets.</summary>
    internal enum Variant { Roman, Italic, Bold, BoldItalic, DoubleStruck, Script, Fraktur, SansSerif, Monospace }

    /// <summary>One item of a math list: its nucleus and its scripts.</summary>
    public class MathAtom
    {
        internal MathAtom(AtomType type, string nucleus, Variant variant = Variant.Roman)
        {
            Type = type;
            Nucleus = nucleus;
            Variant = variant;
        }

        internal AtomType Type { get; set; }
        internal string Nucleus { get; }
        internal Variant Variant { get; }
        /// <summary>For a delimiter set with \big and its kin: the height it is stretched to, in ems.</summary>
        internal float Stretch { get; set; }
        public MathList Superscript { get; } = new();
        public MathList Subscript { get; } = new();
    }

    /// <summary>A sequence of atoms, set left to right.</summary>
    public sealed class MathList : List<MathAtom>
    {
    }
}

namespace CSharpMath.Atom.Atoms
{
    /// <summary>A style switch: the atoms after it in its list are set in <see cref="LineStyle"/>.</summary>
    public sealed class Style : MathAtom
    {
        public Style(LineStyle style) : base(AtomType.Style, "") => LineStyle = style;
        public LineStyle LineStyle { get; }
    }

    /// <summary>A numerator stacked over a denominator, with a rule unless it is an \atop, in optional delimiters.</summary>
    public sealed class Fraction : MathAtom
    {
        internal Fraction(MathList numerator, MathList denominator, bool rule, string left = "", string right = "")
            : base(AtomType.Fraction, "")
        {
            Numerator = numerator;
            Denominator = denominator;
            HasRule = rule;
            LeftDelimiter = left;
            RightDelimiter = right;
        }

        public MathList Numerator { get; }
        public MathList Denominator { get; }
        internal bool HasRule { get; }
        internal string LeftDelimiter { get; }
        internal string RightDelimiter { get; }
    }

    /// <summary>
    /// A large operator, a symbol such as a sum or a name such as lim. Its limits go above and below in
    /// display style when <see cref="DisplayLimits"/>, unless \limits or \nolimits set <see cref="Limits"/>.
    /// </summary>
    public sealed class LargeOperator : MathAtom
    {
        internal LargeOperator(string nucleus, bool displayLimits, bool symbol) : base(AtomType.LargeOperator, nucleus)
        {
            DisplayLimits = displayLimits;
            Symbol = symbol;
        }

        internal bool DisplayLimits { get; }
        internal bool? Limits { get; set; }
        /// <summary>A symbol grows in display style and centres on the axis; a name is set as upright text.</summary>
        internal bool Symbol { get; }
    }

    /// <summary>Explicit space, in mu (eighteenths of an em).</summary>
    internal sealed class Space : MathAtom
    {
        internal Space(float mu) : base(AtomType.Space, "") => Mu = mu;
        internal float Mu { get; }
    }

    /// <summary>A root: its radicand under the sign, and its degree, if any, in the sign's crook.</summary>
    public sealed class Radical : MathAtom
    {
        internal Radical(MathList radicand, MathList? degree) : base(AtomType.Radical, "")
        {
            Radicand = radicand;
            Degree = degree;
        }

        public MathList Radicand { get; }
        public MathList? Degree { get; }
    }

    /// <summary>A sublist, between delimiters grown to its height when it came from \left and \right.</summary>
    public sealed class Inner : MathAtom
    {
        internal Inner(MathList inner, string? left = null, string? right = null) : base(AtomType.Inner, "")
        {
            InnerList = inner;
            LeftBoundary = left;
            RightBoundary = right;
        }

        public MathList InnerList { get; }
        /// <summary>The delimiters; null for a plain group, empty for "." .</summary>
        internal string? LeftBoundary { get; }
        internal string? RightBoundary { get; }
    }

    public sealed class Overline : MathAtom
    {
        internal Overline(MathList inner) : base(AtomType.Overline, "") => InnerList = inner;
        public MathList InnerList { get; }
    }

    public sealed class Underline : MathAtom
    {
        internal Underline(MathList inner) : base(AtomType.Underline, "") => InnerList = inner;
        public MathList InnerList { get; }
    }

    /// <summary>An accent mark (the nucleus) over a sublist; a wide one is stretched to the sublist's width.</summary>
    public sealed class Accent : MathAtom
    {
        internal Accent(string mark, bool wide, MathList inner) : base(AtomType.Accent, mark)
        {
            Wide = wide;
            InnerList = inner;
        }

        internal bool Wide { get; }
        public MathList InnerList { get; }
    }

    /// <summary>A sublist drawn in its own colour.</summary>
    public sealed class Colored : MathAtom
    {
        internal Colored(Color color, MathList inner) : base(AtomType.Colored, "")
        {
            Color = color;
            InnerList = inner;
        }

        internal Color Color { get; }
        public MathList InnerList { get; }
    }

    /// <summary>A sublist on a coloured box.</summary>
    public sealed class ColorBox : MathAtom
    {
        internal ColorBox(Color color, MathList inner) : base(AtomType.ColorBox, "")
        {
            Color = color;
            InnerList = inner;
        }

        internal Color Color { get; }
        public MathList InnerList { get; }
    }

    /// <summary>
    /// An environment's rows of cells (matrices, cases, aligned equations). <see cref="Alignments"/> holds
    /// one letter per column, l, c or r, repeated when there are more columns.
    /// </summary>
    public sealed class Table : MathAtom
    {
        internal Table(string environment, List<List<MathList>> cells, string alignments) : base(AtomType.Table, "")
        {
            Environment = environment;
            Cells = cells;
            Alignments = alignments;
        }

        internal string Environment { get; }
        public List<List<MathList>> Cells { get; }
        internal string Alignments { get; }
    }
}
