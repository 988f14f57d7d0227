using System.Runtime.InteropServices;
using System.Text;

namespace Taltedex.Core.Terminal;

/// <summary>
/// A xterm-style terminal cell grid. feed bytes, get the screen. no UI, no process, no clipboard,
/// no <see cref="System.Console"/>, so it runs anywhere and soaks deterministically.
/// <para>
/// pty bytes fold in via <see cref="Feed(ReadOnlySpan{byte})"/> and the screen paints from
/// <see cref="Line"/>, so the emulation and the pixels stay apart. answers go back out
/// <see cref="Respond"/>, title changes out <see cref="TitleChanged"/> and OSC 52 clipboard writes
/// out <see cref="Copied"/>.
/// </para>
/// the emulator owns no lock, it is externally synchronized: one feeding thread, render reads
/// between feeds.
/// </summary>
public sealed class TerminalScreen
{
    public const int MaxScrollback = 5000;

    // <summary>
    // the screen is split primary and alt, the main one is the one that grows scrollback, alt is for
    // vim and less and friends.
    // </summary>
    private Cell[][] _lines;
    private readonly List<Cell[]> _scrollback = [];
    private Cell[][]? _alt;

    // <summary>
    // scroll region, inclusive, rows only.
    // </summary>
    private int _top;
    private int _bottom;
    private CellStyle _style = CellStyle.Plain;

    // <summary>
    // xterm “last column flag" pending wrap. writing the last cell sets it and isn’t wrapped until the
    // next printable char. a cr or any cursor move clears it.
    // </summary>
    private bool _wrapPending;

    // <summary>
    // origin mode, DECOM. margins and cursor rows are relative to the region.
    // </summary>
    private bool _origin;

    // <summary>
    // ?7, DECAWM, off keeps printing on the last column.
    // </summary>
    private bool _autoWrap = true;

    // <summary>
    // 4, irm. printing shifts the tail of the line instead of overwriting.
    // </summary>
    private bool _insert;

    // <summary>
    // DECSC, one slot per screen. entering 1049 seeds the alt slot from the main one.
    // </summary>
    private (int X, int Y, CellStyle Style, bool Origin)? _saved;
    private (int X, int Y, CellStyle Style, bool Origin)? _savedAlt;
    private enum S
    {
        Ground, Esc, EscInter, Csi, Osc, OscEsc, Str, StrEsc, Charset
    }

    private S _s;
    private readonly StringBuilder _params = new(), _inter = new();
    private char _private;
    private readonly StringBuilder _osc = new();
    private bool[] _tabs = [];

    public int Cols { get; private set; }
    public int Rows { get; private set; }
    public int CursorX { get; private set; }
    public int CursorY { get; private set; }
    public bool CursorVisible { get; private set; } = true;
    public bool BracketedPaste { get; private set; }
    public bool AppCursorKeys { get; private set; }
    public string Title { get; private set; } = "";
    public bool AltScreen => _alt != null;

    // <summary>
    // main screen history, skips the alt screen.
    // </summary>
    public IReadOnlyList<Cell[]> Scrollback => _scrollback;

    // <summary>
    // bumps on every change, the shell uses it to skip repaints.
    // </summary>
    public long Version { get; private set; }

    // <summary>
    // DSR, DA, etc. written back to the shell.
    // </summary>
    public event Action<byte[]>? Respond;

    public event Action<string>? TitleChanged;
    public event Action<string>? Copied;
    public event Action? Bell;

    public TerminalScreen(int cols = 80, int rows = 24)
    {
        // at least 2 cols so a wide char and its spacer fit on one row.
        Cols = Math.Max(2, cols);
        Rows = Math.Max(1, rows);
        _lines = NewLines(Rows, Cols);
        _bottom = Rows - 1;
        ResetTabs();
    }

    private Cell[] NewLine(int cols, CellStyle? style = null)
        => Enumerable.Range(0, cols).Select(_ => Cell.Blank(style ?? CellStyle.Plain)).ToArray();

    private Cell[][] NewLines(int rows, int cols)
        => Enumerable.Range(0, rows).Select(_ => NewLine(cols)).ToArray();

    // <summary>
    // a stop every 8 cols, HTS sets one, TBC 0 clears the stop at the cursor and TBC 3 every stop.
    // </summary>
    private void ResetTabs()
    {
        _tabs = new bool[Cols];
        for (int c = 8; c < Cols; c += 8) _tabs[c] = true;
    }

    // <summary>
    // one screen row, 0 is the top row and ignores scrollback.
    // </summary>
    public Cell[] Line(int y) => _lines[y];

    // <summary>
    // row count across scrollback then the live screen, one index into LineAt spans it.
    // </summary>
    public int TotalLines => (AltScreen ? 0 : _scrollback.Count) + Rows;

    public Cell[] LineAt(int index)
    {
        int sb = AltScreen ? 0 : _scrollback.Count;
        return index < sb ? _scrollback[index] : _lines[index - sb];
    }

    // <summary>
    // stateful decoder so a codepoint split across feeds doesn't garble.
    // </summary>
    private readonly Decoder _utf8 = new UTF8Encoding(false).GetDecoder();

    // <summary>
    // bytes straight off the pty, decoded as UTF-8.
    // </summary>
    public void Feed(byte[] data) => Feed(data.AsSpan());

    public void Feed(ReadOnlySpan<byte> data)
    {
        var chars = new char[_utf8.GetCharCount(data, false)];
        // flush false keeps a trailing partial codepoint in the decoder for the next feed, n
        // bounds the chars actually produced.
        int n = _utf8.GetChars(data, chars, false);
        Feed(chars.AsSpan(0, n));
    }

    // <summary>
    // for tests.
    // </summary>
    public void Feed(string text) => Feed(text.AsSpan());

    private void Feed(ReadOnlySpan<char> chars)
    {
        foreach (var c in chars) Step(c);
        // bumps once per feed, not per char.
        Version++;
    }

    private void Step(char c)
    {
        switch (_s)
        {
            case S.Ground:
                // a high surrogate waits for its low half, a lone low half prints on its own, any
                // other printable drops a waiting high half.
                if (c == 27) _s = S.Esc;
                else if (c < 32 || c == 127) Control(c);
                else if (char.IsHighSurrogate(c)) _highSurrogate = c;
                else if (char.IsLowSurrogate(c) && _highSurrogate.HasValue)
                {
                    var hs = _highSurrogate.Value; _highSurrogate = null; Print(new string([hs, c]));
                }
                else
                {
                    _highSurrogate = null; Print(c.ToString());
                }
                break;

            case S.Esc: Escape(c); break;
            case S.EscInter: _s = S.Ground; break;
            case S.Charset: _s = S.Ground; break; // designation, no G1, line-drawing art doesn’t land.
            case S.Csi:
                // ESC aborts the sequence and starts a new escape.
                if (c == 27) _s = S.Esc;
                else if (c is >= (char)0x30 and <= (char)0x39 or ':' or ';') _params.Append(c);
                else if (c is '<' or '=' or '>' or '?') _private = c;
                else if (c is >= (char)0x20 and <= (char)0x2f) _inter.Append(c);
                else if (c < 0x20) Control(c); // C0 inside CSI executes and the sequence carries on
                else { _s = S.Ground; Csi(c); }
                break;
            case S.Osc:
                // OSC 52 carries base64 of whatever got yanked, the body is capped at a megabyte.
                if (c == 7) { _s = S.Ground; Osc(); } else if (c == 27) _s = S.OscEsc;
                else if (_osc.Length < 1 << 20) _osc.Append(c);
                break;
            case S.OscEsc:
                _s = S.Ground;
                Osc();
                // a backslash completes ST and is consumed, any other char is run again from
                // ground.
                if (c != 0x5c) Step(c);
                break;
            // BEL or ESC \ ends the string, its contents are never kept.
            case S.Str: if (c == 27) _s = S.StrEsc; else if (c == 7) _s = S.Ground; break;
            case S.StrEsc: _s = c == 0x5c ? S.Ground : S.Str; break;
        }
    }

    private char? _highSurrogate;

    private void Control(char c)
    {
        switch (c)
        {
            case '\n' or '\v' or '\f': LineFeed(); break;
            case '\r': CursorX = 0; _wrapPending = false; break;
            case '\b':
                _wrapPending = false;
                if (CursorX > 0) CursorX--;
                break;
            case '\t':
                _wrapPending = false;
                // the do-while always moves at least one column, e.g. from col 3 to the stop at 8.
                do CursorX++; while (CursorX < Cols - 1 && !_tabs[CursorX]);
                // starting on the last column the loop steps to Cols, this pulls it back.
                CursorX = Math.Min(CursorX, Cols - 1);
                break;
            case '\a': Bell?.Invoke(); break;
        }
    }

    // <summary>
    // the ESC final table, finals not listed are dropped.
    // </summary>
    private void Escape(char c)
    {
        _s = S.Ground;
        switch (c)
        {
            case (char)27: _s = S.Esc; break; // ESC restarts
            // the next char is the final and EscInter eats it.
            case ' ' or '#' or '%': _s = S.EscInter; break; // intermediate, next char is the final
            case '(' or ')' or '*' or '+' or '-' or '.' or '/': _s = S.Charset; break;
            case '7': SaveCursor(); break;
            case '8': RestoreCursor(); break;
            case 'D': LineFeed(); break;
            case 'E': CursorX = 0; LineFeed(); break;
            case 'M': ReverseIndex(); break;
            case 'H': // HTS
                if (CursorX < Cols) _tabs[CursorX] = true;
                break;
            case '=': break; // DECKPAM, the keypad mode is not tracked
            case '[': _s = S.Csi; _params.Clear(); _inter.Clear(); _private = '\0'; break;
            case ']': _s = S.Osc; _osc.Clear(); break;
            case 'P' or '_' or '^' or 'X': _s = S.Str; break; // DCS, APC, PM, SOS, swallowed
            case 'c': FullReset(); break;
        }
    }

    private void FullReset()
    {
        // dropping _alt makes AltScreen false, so the reset lands on the main screen under its
        // rules.
        if (_alt != null)
        {
            _lines = _alt;
            _alt = null;
        }

        _lines = NewLines(Rows, Cols);
        _scrollback.Clear();
        _style = CellStyle.Plain;
        CursorX = CursorY = 0;
        _top = 0;
        _bottom = Rows - 1;
        _wrapPending = _origin = _insert = false;
        _autoWrap = CursorVisible = true; // DECTCEM on is the default
        BracketedPaste = AppCursorKeys = false;
        ResetTabs();
    }

    // <summary>
    // a cut-down wcwidth, combining, variation selectors and format chars are 0, east-asian wide is
    // 2, the rest 1.
    // </summary>
    public static int Width(string s)
    {
        if (s.Length == 0) return 0;
        var rune = Rune.GetRuneAt(s, 0);
        int cp = rune.Value;
        if (cp is 0x200d or (>= 0xfe00 and <= 0xfe0f)) return 0; // zwj, variation selectors
        // decomposed marks want 0 too, they get merged onto the previous cell by Print.
        var u = Rune.GetUnicodeCategory(rune);
        if (u is System.Globalization.UnicodeCategory.NonSpacingMark
            or System.Globalization.UnicodeCategory.EnclosingMark
            or System.Globalization.UnicodeCategory.Format) return 0;
        bool wide = cp is (>= 0x1100 and <= 0x115f) // hangul jamo
                        or (>= 0x2e80 and <= 0xa4cf and not 0x303f) // cjk and kana
                        or (>= 0xac00 and <= 0xd7a3) // hangul syllables
                        or (>= 0xf900 and <= 0xfaff) // cjk compatibility
                        or (>= 0xfe30 and <= 0xfe4f) // cjk compatibility forms
                        or (>= 0xff00 and <= 0xff60) // fullwidth forms
                        or (>= 0xffe0 and <= 0xffe6) // fullwidth symbols
                        or (>= 0x1f300 and <= 0x1f64f) // emoji
                        or (>= 0x1f900 and <= 0x1f9ff) // emoji
                        or (>= 0x1f680 and <= 0x1f6ff) // emoji
                        or (>= 0x20000 and <= 0x3fffd); // cjk extension b and beyond
        return wide ? 2 : 1;
    }

    private void Print(string ch)
    {
        int w = Width(ch);

        // <summary>
        // zero-width merges into the previous cell instead of taking a cell of its own.
        // </summary>
        if (w == 0)
        {
            // with a wrap pending the cursor still sits on the cell just written, otherwise the
            // mark belongs one to the left. at column 0 with nothing pending the mark is dropped.
            int ti = _wrapPending ? CursorX : CursorX - 1;
            if (ti >= 0)
            {
                var line = _lines[CursorY];
                // e.g. a wide char in cols 4-5 with the cursor at 6 gives ti 5, the empty spacer,
                // so the mark lands on col 4.
                if (line[ti].Text.Length == 0 && ti > 0) ti--; // the wide char's spacer cell
                line[ti].Text += ch;
            }
            return;
        }

        // the deferred wrap runs before the write. with auto-wrap off the flag is just dropped and
        // the char overwrites the last column.
        if (_wrapPending)
        {
            _wrapPending = false;
            if (_autoWrap)
            {
                CursorX = 0;
                LineFeed();
            }
        }

        // <summary>
        // a wide char that doesn't fit leaves a blank behind rather than shearing.
        // </summary>
        if (w == 2 && CursorX == Cols - 1)
        {
            // with auto-wrap off a wide char on the last column is dropped.
            if (!_autoWrap) return;
            _lines[CursorY][CursorX] = Cell.Blank(_style);
            CursorX = 0;
            LineFeed();
        }

        var line2 = _lines[CursorY];
        // insert mode pushes the tail right rather than overwriting.
        if (_insert) Array.Copy(line2, CursorX, line2, CursorX + w, Cols - CursorX - w);
        line2[CursorX] = new Cell { Text = ch, Style = _style };
        if (w == 2) line2[CursorX + 1] = new Cell { Text = "", Style = _style };
        // e.g. 80 cols, a wide char at 78 gives 80, so the cursor parks on 79 with a wrap pending.
        if (CursorX + w >= Cols)
        {
            CursorX = Cols - 1;
            _wrapPending = true;
        }
        else CursorX += w;
    }

    private void LineFeed()
    {
        _wrapPending = false;
        if (CursorY == _bottom) ScrollUp(1);
        else if (CursorY < Rows - 1) CursorY++;
    }

    // <summary>
    // scrolls at the top margin only, elsewhere it stops at the first row.
    // </summary>
    private void ReverseIndex()
    {
        _wrapPending = false;
        if (CursorY == _top) ScrollDown(1);
        else if (CursorY > 0) CursorY--;
    }

    private void ScrollUp(int n)
    {
        // a count past the region height just clears the region.
        n = Math.Min(n, _bottom - _top + 1);
        for (int i = 0; i < n; i++)
        {
            var gone = _lines[_top];

            // only a full-screen scroll on the main buffer grows scrollback, a region scroll and the alt
            // screen both drop the line.
            if (_top == 0 && _alt == null)
            {
                _scrollback.Add(gone);
                // once history passes 5000 rows the oldest drops.
                if (_scrollback.Count > MaxScrollback) _scrollback.RemoveAt(0);
            }

            // rows move as references, the bottom gets a new array so a row in scrollback is never
            // shared with the screen.
            Array.Copy(_lines, _top + 1, _lines, _top, _bottom - _top);
            _lines[_bottom] = NewLine(Cols, _style); // bce take the current background
        }
    }

    private void ScrollDown(int n)
    {
        n = Math.Min(n, _bottom - _top + 1);
        for (int i = 0; i < n; i++)
        {
            Array.Copy(_lines, _top, _lines, _top + 1, _bottom - _top);
            _lines[_top] = NewLine(Cols, _style);
        }
    }

    /// <summary>
    /// empty fields and numbers that don't parse give default_, and only the part before a colon
    /// counts, e.g. "1;;5" gives [1, 0, 5] and "4:3" gives [4].
    /// </summary>
    private int[] Params(int default_ = 0)
        => _params.Length == 0
            ? []
            : _params.ToString().Split(';').Select(p => int.TryParse(p.Split(':')[0], out var v) ? v : default_).ToArray();

    // <summary>
    // parameter i, a missing or 0 parameter gives the fallback.
    // </summary>
    private static int P(int[] ps, int i, int fallback) => i < ps.Length && ps[i] > 0 ? ps[i] : fallback;

    private void Csi(char final)
    {
        var ps = Params();

        // params are parsed first, any intermediate drops the whole sequence.
        if (_inter.Length > 0) return;

        if (_private == '?')
        {
            if (final is 'h' or 'l') foreach (int p in ps) PrivateMode(p, final == 'h');
            return;
        }

        // <summary>
        // DA2 is answered, every other private-prefixed sequence is dropped.
        // </summary>
        if (_private is (>= '<' and <= '?'))
        {
            if (final == 'c' && _private == '>') Respond?.Invoke(Encoding.ASCII.GetBytes("\x1b[>0;10;1c"));
            return;
        }

        switch (final)
        {
            // the boundary is the margin when the cursor starts in the region and the outer edge when it
            // starts outside.
            case 'A': MoveTo(CursorX, Math.Max(CursorY - P(ps, 0, 1), CursorY >= _top ? _top : 0)); break;
            case 'B' or 'e': MoveTo(CursorX, Math.Min(CursorY + P(ps, 0, 1), CursorY <= _bottom ? _bottom : Rows - 1)); break;
            case 'C': case 'a': MoveTo(CursorX + P(ps, 0, 1), CursorY); break;
            case 'D': MoveTo(CursorX - P(ps, 0, 1), CursorY); break;
            case 'E': MoveTo(0, Math.Min(CursorY + P(ps, 0, 1), _bottom)); break;
            case 'F': MoveTo(0, Math.Max(CursorY - P(ps, 0, 1), _top)); break;
            case 'G': case '`': MoveTo(P(ps, 0, 1) - 1, CursorY); break;
            case 'H': case 'f': // xterm doCup
                // e.g. margins at rows 4..19 with origin on, CSI 3 H lands on row 6 and never
                // below 19.
                int row = P(ps, 0, 1) - 1 + (_origin ? _top : 0);
                MoveTo(P(ps, 1, 1) - 1, _origin ? Math.Min(row, _bottom) : row); break;
            case 'd': MoveTo(CursorX, P(ps, 0, 1) - 1 + (_origin ? _top : 0)); break;
            // EL and ED restricted to the screen, not the margins.
            case 'J': EraseDisplay(ps.Length > 0 ? ps[0] : 0); break;
            case 'K': EraseLine(ps.Length > 0 ? ps[0] : 0); break;
            case 'X':
                {
                    var line = _lines[CursorY];
                    for (int i = CursorX, n = Math.Min(Cols, CursorX + P(ps, 0, 1)); i < n; i++)
                        line[i] = Cell.Blank(_style);
                    _wrapPending = false;
                    break;
                }
            case '@':
                {
                    // n is capped at the cells left so the copy count never goes negative.
                    int n = Math.Min(P(ps, 0, 1), Cols - CursorX);
                    var line = _lines[CursorY];
                    Array.Copy(line, CursorX, line, CursorX + n, Cols - CursorX - n);
                    for (int i = 0; i < n; i++) line[CursorX + i] = Cell.Blank(_style);
                    break;
                }
            case 'P':
                {
                    int n = Math.Min(P(ps, 0, 1), Cols - CursorX);
                    var line = _lines[CursorY];
                    Array.Copy(line, CursorX + n, line, CursorX, Cols - CursorX - n);
                    // the freed tail takes the current style.
                    for (int i = Cols - n; i < Cols; i++) line[i] = Cell.Blank(_style);
                    _wrapPending = false;
                    break;
                }

            // <summary>
            // IL/DL outside both margins are no-ops per xterm, only inside.
            // </summary>
            case 'L' when CursorY >= _top && CursorY <= _bottom:
                {
                    // the top margin moves to the cursor row for the scroll so rows above the
                    // cursor stay put, then goes back.
                    int t = _top;
                    _top = CursorY;
                    ScrollDown(P(ps, 0, 1));
                    _top = t;
                    CursorX = 0;
                    break;
                }
            case 'M' when CursorY >= _top && CursorY <= _bottom:
                {
                    int t = _top;
                    _top = CursorY;
                    // the rows shift inline rather than through ScrollUp, which would push the
                    // deleted rows into scrollback when the cursor sits on row 0.
                    for (int i = Math.Min(P(ps, 0, 1), _bottom - _top + 1), r = 0; r < i; r++)
                    {
                        Array.Copy(_lines, _top + 1, _lines, _top, _bottom - _top);
                        _lines[_bottom] = NewLine(Cols, _style);
                    }

                    _top = t;
                    CursorX = 0;
                    break;
                }
            case 'S': ScrollUp(P(ps, 0, 1)); break;
            case 'T': ScrollDown(P(ps, 0, 1)); break;
            case 'm': Sgr(ps); break;
            case 'r': // DECSTBM
                {
                    // e.g. CSI r with no params selects rows 0..Rows-1. a region under two rows is
                    // ignored and the old margins stay.
                    int top = P(ps, 0, 1) - 1, bot = P(ps, 1, Rows) - 1;
                    if (bot > Rows - 1) bot = Rows - 1;
                    if (top >= bot) break;
                    _top = top;
                    _bottom = bot;
                    // a valid DECSTBM homes the cursor, to the region top under origin mode.
                    MoveTo(0, _origin ? _top : 0);
                    break;
                }
            case 's': SaveCursor(); break;
            case 'u': RestoreCursor(); break;
            case 'h' or 'l':
                foreach (int p in ps) if (p == 4) _insert = final == 'h';
                break;
            case 'n':
                if (P(ps, 0, 0) == 6)
                    Respond?.Invoke(Encoding.ASCII.GetBytes($"\x1b[{CursorY + 1 - (_origin ? _top : 0)};{CursorX + 1}R"));
                else if (P(ps, 0, 0) == 5)
                    Respond?.Invoke(Encoding.ASCII.GetBytes("\x1b[0n"));
                break;
            case 'c':
                Respond?.Invoke(Encoding.ASCII.GetBytes("\x1b[?62;22c"));
                break;
            case 'g':
                if (P(ps, 0, 0) == 3) Array.Fill(_tabs, false);
                else if (CursorX < Cols) _tabs[CursorX] = false;
                break;
            case 'I':
                for (int i = 0; i < P(ps, 0, 1); i++) Control('\t');
                break;
            case 'Z':
                {
                    for (int i = 0; i < P(ps, 0, 1); i++)
                    {
                        int nextLeft;
                        // from column 0 nextLeft goes to -1 and is clamped back to 0.
                        do nextLeft = --CursorX; while (CursorX > 0 && !_tabs[CursorX]);
                        CursorX = Math.Max(0, nextLeft);
                    }

                    break;
                }

            default:
                return;
        }
    }

    private void MoveTo(int x, int y)
    {
        // clamps to the screen, not the margins.
        CursorX = Math.Clamp(x, 0, Cols - 1);
        CursorY = Math.Clamp(y, 0, Rows - 1);
        _wrapPending = false;
    }

    private void SaveCursor()
    {
        var saved = (CursorX, CursorY, _style, _origin);
        if (AltScreen)
            _savedAlt = saved;
        else _saved = saved;
    }

    // <summary>
    // with nothing saved the cursor goes home.
    // </summary>
    private void RestoreCursor()
    {
        var s = AltScreen ? _savedAlt : _saved;
        if (s is { } v)
        {
            _style = v.Style;
            _origin = v.Origin;
            MoveTo(v.X, v.Y);
        }
        else MoveTo(0, 0);
    }

    private void EraseDisplay(int mode)
    {
        switch (mode)
        {
            // modes 0 and 1 both cover the cursor's own row, partly.
            case 0: EraseLine(0); for (int i = CursorY + 1; i < Rows; i++) _lines[i] = NewLine(Cols, _style); break;
            case 1: EraseLine(1); for (int i = 0; i < CursorY; i++) _lines[i] = NewLine(Cols, _style); break;
            case 2: for (int i = 0; i < Rows; i++) _lines[i] = NewLine(Cols, _style); break;
            case 3: _scrollback.Clear(); break; // 3 clears the scrollback only
        }
        _wrapPending = false;
    }

    private void EraseLine(int mode)
    {
        var line = _lines[CursorY];
        var (from, to) = mode switch
        {
            0 => (CursorX, Cols),
            1 => (0, CursorX + 1),
            _ => (0, Cols),
        };
        for (int i = from; i < Math.Min(to, Cols); i++) line[i] = Cell.Blank(_style);
        _wrapPending = false;
    }

    private void PrivateMode(int mode, bool on)
    {
        switch (mode)
        {
            case 1: AppCursorKeys = on; break;
            case 6: _origin = on; MoveTo(0, on ? _top : 0); break;
            case 7: _autoWrap = on; break;
            case 25: CursorVisible = on; break;
            case 2004: BracketedPaste = on; break;
            // setting a mode that is already in force is a no-op, so a repeated 1049 neither
            // re-saves the cursor nor wipes the alt screen.
            case 47 or 1047 or 1049 when on != AltScreen:
                if (on) // enter alt
                {
                    // AltScreen is still false here, so this saves into the main slot, which the
                    // copy below then seeds into the alt slot.
                    if (mode == 1049) SaveCursor();
                    _alt = _lines;
                    // while the alt screen is live _alt holds the parked main screen and _lines is
                    // always the grid being drawn, so _alt != null is the alt-screen test
                    // everywhere else.
                    _lines = NewLines(Rows, Cols); // a fresh blank alt screen
                    if (mode == 1049) _savedAlt = _saved is var s ? s : null;
                }
                else // leave alt
                {
                    // _alt is cleared before RestoreCursor so AltScreen reads false and the main
                    // slot is restored.
                    _lines = _alt!;
                    _alt = null;
                    if (mode == 1049) RestoreCursor();
                }

                break;
        }
    }

    // <summary>
    // SGR, with 256-colour "38;5;n" and truecolor "38;2;r;g;b" in the ;-separated form, colon
    // subparameters are cut off by Params.
    // </summary>
    private void Sgr(int[] ps)
    {
        // also reached for a bare CSI m, Params gives [] for no params.
        if (ps.Length == 0) { _style = CellStyle.Plain; return; }
        for (int i = 0; i < ps.Length; i++)
        {
            int p = ps[i];
            // colour -1 is the default, 0-7 normal, 8-15 bright, e.g. 94 gives 12.
            if (p >= 30 && p <= 37) _style.Fg = p - 30;
            else if (p >= 40 && p <= 47) _style.Bg = p - 40;
            else if (p == 39) _style.Fg = -1;
            else if (p == 49) _style.Bg = -1;
            else if (p >= 90 && p <= 97) _style.Fg = p - 90 + 8;
            else if (p >= 100 && p <= 107) _style.Bg = p - 100 + 8;
            else if (p == 38 || p == 48)
            {
                int? col = null;
                // an incomplete 38/48 leaves the colour as it was and the rest of the params read
                // as plain codes.
                if (i + 2 < ps.Length && ps[i + 1] == 5) { col = Math.Clamp(ps[i + 2], 0, 255); i += 2; }
                else if (i + 4 < ps.Length && ps[i + 1] == 2) { col = CellStyle.Rgb(Math.Clamp(ps[i + 2], 0, 255), Math.Clamp(ps[i + 3], 0, 255), Math.Clamp(ps[i + 4], 0, 255)); i += 4; }

                if (col != null) { if (p == 38) _style.Fg = col.Value; else _style.Bg = col.Value; }
            }
            else if (p == 1) _style.Flags |= CellStyle.Attr.Bold;
            else if (p == 2) _style.Flags |= CellStyle.Attr.Dim;
            else if (p == 3) _style.Flags |= CellStyle.Attr.Italic;
            else if (p == 4) _style.Flags |= CellStyle.Attr.Underline;
            else if (p == 7) _style.Flags |= CellStyle.Attr.Inverse;
            else if (p == 8) _style.Flags |= CellStyle.Attr.Hidden;
            else if (p == 9) _style.Flags |= CellStyle.Attr.Strike;
            else if (p is 21 or 22) _style.Flags &= ~(CellStyle.Attr.Bold | CellStyle.Attr.Dim);
            else if (p == 23) _style.Flags &= ~CellStyle.Attr.Italic;
            else if (p == 24) _style.Flags &= ~CellStyle.Attr.Underline;
            else if (p == 0) _style = CellStyle.Plain;
            else if (p == 27) _style.Flags &= ~CellStyle.Attr.Inverse;
            else if (p == 28) _style.Flags &= ~CellStyle.Attr.Hidden;
            else if (p == 29) _style.Flags &= ~CellStyle.Attr.Strike;
        }
    }

    private void Osc()
    {
        var body = _osc.ToString();
        int semi = body.IndexOf(';');
        if (semi < 0) return;
        var code = body[..semi];
        var arg = body[(semi + 1)..];

        // <summary>
        // 0 and 2 set the title, 52 hands a base64 clipboard write out through Copied, a "?" query
        // gets no answer.
        // </summary>
        if (code is "0" or "2")
        {
            // TitleChanged fires only on an actual change.
            if (arg != Title)
            {
                Title = arg;
                TitleChanged?.Invoke(arg);
            }
            return;
        }

        if (code != "52") return;
        int sel = arg.IndexOf(';');
        // the selection field before the second ';' is skipped, with no second ';' the whole arg
        // is the data.
        var data = sel < 0 ? arg : arg[(sel + 1)..];
        if (data == "?" || data.Length == 0) return;
        try
        {
            // decoded bytes are read as UTF-8, malformed base64 is dropped without a callback.
            Copied?.Invoke(Encoding.UTF8.GetString(Convert.FromBase64String(data)));
        }
        catch (FormatException)
        {
        }
    }

    public void Resize(int cols, int rows)
    {
        cols = Math.Max(2, cols);
        rows = Math.Max(1, rows);
        // same size returns before Version bumps.
        if (cols == Cols && rows == Rows) return;
        // main reflows through scrollback, alt is truncated and padded both ways instead.
        if (_alt != null)
        {
            // while the alt screen is live _alt is the parked main screen, so it is cut to size
            // too and trades no rows with scrollback.
            _alt = Pad(_alt.Select(l => Truncate(l, cols)).ToArray(), rows, cols);
            _lines = Pad(_lines.Select(l => Truncate(l, cols)).ToArray(), rows, cols);
            CursorY = Math.Clamp(CursorY, 0, rows - 1);
        }
        else ReSizeMain(rows, cols);

        // ReSizeMain can push many rows at once, so the cap is applied after it.
        while (_scrollback.Count > MaxScrollback)
            _scrollback.RemoveAt(0);

        Cols = cols;
        Rows = rows;
        CursorX = Math.Min(CursorX, cols - 1);
        // resize resets the margins to the full screen and the tab stops to every 8 cols.
        _top = 0;
        _bottom = rows - 1;
        _wrapPending = false;
        ResetTabs();
        Version++;
    }

    private Cell[] Truncate(Cell[] line, int cols)
    {
        if (line.Length == cols) return line;
        var l = NewLine(cols);
        Array.Copy(line, l, Math.Min(cols, line.Length));
        return l;
    }

    private Cell[][] Pad(Cell[][] lines, int rows, int cols)
    {
        var l = lines.ToList();
        while (l.Count > rows) l.RemoveAt(l.Count - 1);
        while (l.Count < rows) l.Add(NewLine(cols));
        return l.ToArray();
    }

    // <summary>
    // main screen resize. rows that no longer fit drop blank rows below the cursor first, then push
    // the top rows into scrollback, missing rows come back from scrollback before blanks are added,
    // and the cursor follows its row.
    // </summary>
    private void ReSizeMain(int rows, int cols)
    {
        var lines = _lines.Select(l => l.Length == cols ? l : Fit(l, cols)).ToList();
        int cursor = CursorY;
        while (lines.Count > rows)
            if (lines.Count - 1 > cursor && Text(lines[^1]).Length == 0) lines.RemoveAt(lines.Count - 1);
            else
            {
                _scrollback.Add(lines[0]);
                lines.RemoveAt(0);
                cursor--;
            }
        while (lines.Count < rows)
            if (_scrollback.Count > 0)
            {
                // rows pulled back are refit to the new width and the cursor moves down with them.
                lines.Insert(0, Fit(_scrollback[^1], cols));
                _scrollback.RemoveAt(_scrollback.Count - 1);
                cursor++;
            }
            else lines.Add(NewLine(cols));
        CursorY = Math.Clamp(cursor, 0, rows - 1);
        _lines = [.. lines];
    }

    private Cell[] Fit(Cell[] l, int cols)
    {
        var f = NewLine(cols);
        Array.Copy(l, f, Math.Min(cols, l.Length));
        return f;
    }

    public void Clear()
    {
        FullReset();
        Version++;
    }

    /// <summary>
    /// trailing spaces are trimmed, spacer cells add nothing.
    /// </summary>
    public static string Text(Cell[] line) => string.Concat(line.Select(c => c.Text)).TrimEnd(' ');

    public string ScreenText() => Join(_lines);

    // <summary>
    // scrollback then the live screen as text, trailing blank rows dropped.
    // </summary>
    public string AllText()
    {
        Cell[][] all;
        if (AltScreen) all = _lines;
        else
        {
            // the span views the list's own storage, so the list must not change during the copy,
            // the single feeding thread keeps that.
            var sb = CollectionsMarshal.AsSpan(_scrollback);
            var lines = _lines;
            int n = 0;
            var joined = new Cell[sb.Length + lines.Length][];
            sb.CopyTo(joined.AsSpan(n, sb.Length));
            n += sb.Length;
            lines.AsSpan().CopyTo(joined.AsSpan(n, lines.Length));
            all = joined;
        }

        return Join(all);
    }

    private static string Join(IEnumerable<Cell[]> lines)
    {
        var text = lines.Select(Text).ToList();
        while (text.Count > 0 && text[^1].Length == 0) text.RemoveAt(text.Count - 1);
        return string.Join("\n", text);
    }
}
