/*
 * A terminal control that paints `Screen` onto a canvas and turns keyboard and pointer input into
 * byte arrays for the `Typed` event. A 16 ms timer calls `Draw` only when `_dirty` is set or
 * `Screen.Version` differs from the version last drawn, so many screen updates within one tick
 * cost a single repaint. Keys go through `OnKey` (special keys and Ctrl chords) or `OnCharacter`
 * (printable text). Both funnel into `Send`, which returns to the live view and clears any
 * selection before raising `Typed`. Selection endpoints and scrolling share absolute line numbers
 * that include history, and `Fit` keeps the screen size and the pool of row visuals in step with
 * the window.
 */
using System.Text;
using Taltedex.Core.Terminal;
using IxdaZo.Features.Attachments;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using FontStyle = Windows.UI.Text.FontStyle;
using Deco = Windows.UI.Text.TextDecorations;
using Windows.UI.Core;
using Windows.System;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;

namespace IxdaZo.Features.Workspace;

/// <summary>
/// A terminal window: feeds bytes into a <see cref="TerminalScreen"/> and paints it onto a canvas with
/// a monospace font, one text block per row so runs of the same colour share a block. Keyboard input is
/// encoded into terminal sequences and handed to the caller. Selection and copy are built in.</summary>
internal sealed class TerminalView : UserControl
{
    /// <summary>
    /// `Draw` compares resolved backgrounds against this same colour value, so cells in the panel
    /// colour get no background rectangle.
    /// </summary>
    public static readonly SolidColorBrush Panel = Brush(0x131417);

    /// <summary>
    /// Raised only from `Send`, which drops empty arrays, so handlers never receive zero bytes.
    /// </summary>
    public event Action<byte[]>? Typed;
    /// <summary>
    /// Raised on Ctrl+V without Alt; the view does not read the clipboard itself.
    /// </summary>
    public event Action? PasteRequested;
    /// <summary>
    /// Raised by `Fit` with the new column and row counts, after `Screen` has already been resized.
    /// </summary>
    public event Action<int, int>? CellsChanged;
    /// <summary>
    /// Raised both by `CopySelection` and when `Screen` reports a copy of its own.
    /// </summary>
    public event Action<string>? Copied;

    public TerminalScreen Screen { get; } = new(80, 24);
    readonly Grid _root = new();
    readonly Canvas _canvas = new();
    readonly Rectangle _cursor = new();
    readonly List<(Canvas Backgrounds, TextBlock Text)> _rows = [];
    /// <summary>
    /// Holds `Screen.Version` as of the last `Draw`; starting at -1 makes the first timer tick
    /// draw.
    /// </summary>
    long _drawn = -1;
    /// <summary>
    /// Fallback cell size, kept by `MeasureCell` whenever its probe measures zero.
    /// </summary>
    double _cellW = 8, _cellH = 17;
    string _family = TerminalSettings.Family(TerminalSettings.Face.System);
    double _size = 16;
    /// <summary>Lines scrolled back from the live bottom; zero follows live output.</summary>
    int _scroll;
    (int X, int Line)? _selStart, _selEnd;
    /// <summary>
    /// Marks view-only changes (scroll, selection, focus, font, size) that leave `Screen.Version`
    /// unchanged but still need a repaint.
    /// </summary>
    bool _dirty = true;
    readonly DispatcherQueueTimer _timer;
    /// <summary>
    /// A high surrogate held between two `CharacterReceived` events until its low half arrives.
    /// </summary>
    char? _high;

    /// <summary>
    /// Punctuation key codes used by `KeyChar` to map Ctrl chords.
    /// </summary>
    const VirtualKey OemMinus = (VirtualKey)189;
    const VirtualKey OemQuestion = (VirtualKey)191;
    const VirtualKey OemOpenBrackets = (VirtualKey)219;
    const VirtualKey OemPipe = (VirtualKey)220;
    const VirtualKey OemCloseBrackets = (VirtualKey)221;

    /// <summary>Brushes are shared and cached: a screen of mostly default-coloured cells would otherwise
    /// allocate one brush per run per repaint.</summary>
    readonly Dictionary<int, SolidColorBrush> _brushes = [];

    /// <summary>
    /// Lookup-or-insert; entries are never evicted, so the cache grows with each distinct colour
    /// drawn.
    /// </summary>
    SolidColorBrush Cached(int rgb) => _brushes.TryGetValue(rgb, out var b) ? b : _brushes[rgb] = Brush(rgb);
    /// <summary>
    /// Unpacks 0xRRGGBB with opaque alpha; the byte casts keep the low 8 bits of each shift, e.g.
    /// 0x131417 gives R 0x13, G 0x14, B 0x17.
    /// </summary>
    static SolidColorBrush Brush(int rgb) => new(Windows.UI.Color.FromArgb(255, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));

    public TerminalView()
    {
        IsTabStop = true;
        UseSystemFocusVisuals = false;
        Background = Panel;
        Content = _root;
        _root.Background = Panel;
        _root.Padding = new Thickness(12, 10, 12, 10);
        _root.Children.Add(_canvas);
        // Must run before `Fit` or `Draw` use the cell size, and it also sizes the cursor
        // rectangle.
        MeasureCell();
        _cursor.Fill = W.Res<Brush>("AccentFillColorDefaultBrush");
        _cursor.Opacity = 0.85;
        AutomationProperties.SetAutomationId(this, "terminal.screen");
        AutomationProperties.SetName(this, "Terminal");
        _root.SizeChanged += (_, _) => Fit();
        PreviewKeyDown += OnKey;
        CharacterReceived += OnCharacter;
        PointerPressed += OnPressed;
        PointerMoved += OnMoved;
        PointerReleased += (_, e) => ReleasePointerCaptures();
        PointerWheelChanged += OnWheel;
        // The timer is bound to the constructing thread's dispatcher queue, so the view has to be
        // created on the UI thread.
        _timer = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(16);
        _timer.Tick += (_, _) => { if (_dirty || Screen.Version != _drawn) Draw(); };
        // The timer runs only while the control is loaded, so a detached view does no polling.
        Loaded += (_, _) => _timer.Start();
        Unloaded += (_, _) => _timer.Stop();
        Screen.Copied += text => Copied?.Invoke(text);
    }

    /// <summary>Change the terminal font and re-measure, so the character grid fits the new glyph
    /// width.</summary>
    public void SetFont(string family, double size)
    {
        _family = family;
        _size = size;
        // The cell is re-measured before `Fit`, so the column and row counts use the new glyph
        // size.
        MeasureCell();
        // Only existing rows need updating; rows created later by `Fit` read `_family` and
        // `_size`.
        foreach (var (_, block) in _rows)
        {
            block.FontFamily = new FontFamily(family);
            block.FontSize = size;
        }
        Fit();
        _dirty = true;
    }

    /// <summary>A fixed glyph advances by a fixed width. The row pitch is rounded up so rows neither
    /// overlap nor leave gaps.</summary>
    void MeasureCell()
    {
        // Averaging 40 glyphs smooths rounding: a probe 320 wide gives 8 per cell, and a height of
        // 16.4 rounds up to 17.
        var probe = new TextBlock { Text = new string('M', 40), FontFamily = new FontFamily(_family), FontSize = _size };
        probe.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
        if (probe.DesiredSize.Width > 0) _cellW = probe.DesiredSize.Width / 40;
        if (probe.DesiredSize.Height > 0) _cellH = Math.Ceiling(probe.DesiredSize.Height);
        _cursor.Width = _cellW;
        _cursor.Height = _cellH;
    }

    /// <summary>Columns and rows that currently fit the window — the hosted shell is sized to this.</summary>
    public (int Cols, int Rows) Cells => (Screen.Cols, Screen.Rows);

    void Fit()
    {
        var width = _root.ActualWidth - _root.Padding.Left - _root.Padding.Right;
        var height = _root.ActualHeight - _root.Padding.Top - _root.Padding.Bottom;
        if (width <= 0 || height <= 0) return;
        // Never fewer than 10×3 cells, even in a tiny window; 700 pixels at 8 per cell gives 87
        // columns.
        var cols = Math.Max(10, (int)(width / _cellW));
        var rows = Math.Max(3, (int)(height / _cellH));
        // The `_rows.Count` check forces the first layout to build the row pool, even if the
        // window happens to fit the initial 80×24.
        if (cols == Screen.Cols && rows == Screen.Rows && _rows.Count == rows) return;
        Screen.Resize(cols, rows);
        // Each row's background canvas is added before its text block, so glyphs paint above cell
        // backgrounds; the pool grows and shrinks at its end.
        while (_rows.Count < rows)
        {
            var backgrounds = new Canvas();
            var block = new TextBlock
            {
                FontFamily = new FontFamily(_family),
                FontSize = _size,
                Foreground = Brush(0xE6E6E6),
                TextWrapping = TextWrapping.NoWrap,
                IsHitTestVisible = false,
            };
            _canvas.Children.Add(backgrounds);
            _canvas.Children.Add(block);
            _rows.Add((backgrounds, block));
        }
        while (_rows.Count > rows)
        {
            var (bg, block) = _rows[^1];
            _canvas.Children.Remove(bg);
            _canvas.Children.Remove(block);
            _rows.RemoveAt(_rows.Count - 1);
        }
        _dirty = true;
        CellsChanged?.Invoke(cols, rows);
    }

    void Draw()
    {
        // The flag is cleared and the version recorded before painting, so a change that arrives
        // mid-draw is caught on the next tick.
        _dirty = false;
        _drawn = Screen.Version;
        var total = Screen.TotalLines;
        // `TotalLines` may have shrunk since `_scroll` was set, so the offset is re-clamped to the
        // history that exists.
        _scroll = Math.Clamp(_scroll, 0, Math.Max(0, total - Screen.Rows));
        var first = total - Screen.Rows - _scroll;
        var selection = Selection();
        for (var row = 0; row < _rows.Count && row < Screen.Rows; row++)
        {
            var (backgrounds, text) = _rows[row];
            Canvas.SetTop(backgrounds, row * _cellH);
            Canvas.SetTop(text, row * _cellH);
            backgrounds.Children.Clear();
            text.Inlines.Clear();
            var line = first + row;
            // Rows outside the available lines stay blank after being cleared above.
            if (line < 0 || line >= total) continue;
            var cells = Screen.LineAt(line);
            var run = new StringBuilder();
            CellStyle? runStyle = null;
            // Emits the buffered text as one `Run` carrying the shared style's resolved foreground
            // and attributes, then empties the buffer.
            void Flush()
            {
                if (run.Length == 0 || runStyle is not { } rs) return;
                var fg = TerminalColors.Resolve(rs).Fg;
                var inline = new Run { Text = run.ToString(), Foreground = Cached(fg) };
                if (rs.Has(CellStyle.Attr.Bold)) inline.FontWeight = FontWeights.Bold;
                if (rs.Has(CellStyle.Attr.Italic)) inline.FontStyle = FontStyle.Italic;
                if (rs.Has(CellStyle.Attr.Underline)) inline.TextDecorations = Deco.Underline;
                if (rs.Has(CellStyle.Attr.Strike)) inline.TextDecorations |= Deco.Strikethrough;
                text.Inlines.Add(inline);
                run.Clear();
            }
            for (var col = 0; col < cells.Length; col++)
            {
                var cell = cells[col];
                var (_, bg) = TerminalColors.Resolve(cell.Style);
                var selected = selection is { } s && Inside((col, line), s.A, s.B);
                // Selection and an explicit background both get a block behind the glyphs.
                if (bg != 0x131417 || selected)
                {
                    // The extra half unit makes neighbouring blocks overlap, so fractional cell
                    // widths leave no seams between them.
                    var block = new Rectangle { Width = _cellW + .5, Height = _cellH };
                    block.Fill = selected ? W.Res<Brush>("AccentFillColorSecondaryBrush") : Cached(bg);
                    block.Opacity = selected ? .55 : 1;
                    Canvas.SetLeft(block, col * _cellW);
                    backgrounds.Children.Add(block);
                }
                // Cells with empty text still get a background, but they add nothing to the run
                // and do not split it.
                if (cell.Text.Length == 0) continue;
                // A style change closes the current run, so each `Run` holds a single style.
                if (runStyle != cell.Style) { Flush(); runStyle = cell.Style; }
                run.Append(cell.Text);
            }
            Flush();
        }
        // The cursor is removed and re-added on every draw; inserting it at index 0 puts it
        // beneath every row's backgrounds and text. It appears only on the live view, when
        // visible, and while focused.
        _canvas.Children.Remove(_cursor);
        if (Screen.CursorVisible && _scroll == 0 && FocusState != FocusState.Unfocused)
        {
            Canvas.SetLeft(_cursor, Screen.CursorX * _cellW);
            Canvas.SetTop(_cursor, Screen.CursorY * _cellH);
            _canvas.Children.Insert(0, _cursor);
        }
    }

    /// <summary>
    /// Focus changes show or hide the cursor, so they force a repaint.
    /// </summary>
    protected override void OnGotFocus(RoutedEventArgs e) { base.OnGotFocus(e); _dirty = true; }
    protected override void OnLostFocus(RoutedEventArgs e) { base.OnLostFocus(e); _dirty = true; }

    ((int X, int Line) A, (int X, int Line) B)? Selection()
    {
        // A click without a drag leaves both ends equal, which counts as no selection.
        if (_selStart is not { } a || _selEnd is not { } b || a == b) return null;
        // Orders the ends in reading order so `A` comes first.
        return a.Line < b.Line || (a.Line == b.Line && a.X <= b.X) ? (a, b) : (b, a);
    }

    static bool Inside((int X, int Line) p, (int X, int Line) a, (int X, int Line) b) =>
        (p.Line > a.Line || (p.Line == a.Line && p.X >= a.X)) &&
        (p.Line < b.Line || (p.Line == b.Line && p.X < b.X));

    (int X, int Line) CellAt(Windows.Foundation.Point point)
    {
        // Columns clamp to `Cols`, not `Cols-1`, so dragging past the right edge selects through
        // the last column. The line is computed the same way as `first` in `Draw`.
        var col = Math.Clamp((int)((point.X - _root.Padding.Left) / _cellW), 0, Screen.Cols);
        var row = Math.Clamp((int)((point.Y - _root.Padding.Top) / _cellH), 0, Screen.Rows - 1);
        return (col, Screen.TotalLines - Screen.Rows - _scroll + row);
    }

    void OnPressed(object sender, PointerRoutedEventArgs e)
    {
        // Any button press takes focus so keys arrive here; only the left button starts a
        // selection.
        Focus(FocusState.Pointer);
        var point = e.GetCurrentPoint(this);
        if (!point.Properties.IsLeftButtonPressed) return;
        // Pointer capture keeps `OnMoved` firing outside the control; capture ends on
        // `PointerReleased`.
        CapturePointer(e.Pointer);
        _selStart = _selEnd = CellAt(point.Position);
        _dirty = true;
    }

    void OnMoved(object sender, PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(this);
        // Moves are ignored unless a press inside the view started a selection.
        if (!point.Properties.IsLeftButtonPressed || _selStart == null) return;
        _selEnd = CellAt(point.Position);
        _dirty = true;
    }

    /// <summary>The selected text, scrolled-back lines included, trailing spaces trimmed per line.</summary>
    public string? SelectedText
    {
        get
        {
            if (Selection() is not (var a, var b)) return null;
            var lines = new List<string>();
            // Bounded by `TotalLines`, since history may have shrunk after the selection was made.
            for (var line = a.Line; line <= b.Line && line < Screen.TotalLines; line++)
            {
                var cells = Screen.LineAt(line);
                var from = line == a.Line ? a.X : 0;
                // Middle lines are taken whole; `Skip` and `Take` tolerate an X past the line's
                // end.
                var to = line == b.Line ? b.X : cells.Length;
                lines.Add(string.Concat(cells.Skip(from).Take(Math.Max(0, to - from)).Select(c => c.Text)).TrimEnd(' '));
            }
            return string.Join("\n", lines);
        }
    }

    public void ClearSelection()
    {
        _selStart = _selEnd = null;
        _dirty = true;
    }

    void OnWheel(object sender, PointerRoutedEventArgs e)
    {
        var delta = e.GetCurrentPoint(this).Properties.MouseWheelDelta;
        // A 120-unit notch scrolls 3 lines; integer division means deltas under 40 do not scroll
        // at all.
        _scroll = Math.Clamp(_scroll + delta / 40, 0, Math.Max(0, Screen.TotalLines - Screen.Rows));
        _dirty = true;
        e.Handled = true;
    }

    /// <summary>Erase the visible screen, its retained history and any selection.</summary>
    public void Clear()
    {
        Screen.Clear();
        _scroll = 0;
        ClearSelection();
    }

    void Send(byte[] data)
    {
        // Empty encodings return before the scroll reset, so they leave the view untouched.
        if (data.Length == 0) return;
        // Typing puts you back at the live view rather than typing into history you scrolled past.
        if (_scroll != 0)
        {
            _scroll = 0;
            _dirty = true;
        }
        if (_selStart != null) ClearSelection();
        Typed?.Invoke(data);
    }

    /// <summary>
    /// Reads the live keyboard state, not modifiers carried by the event.
    /// </summary>
    static bool Down(VirtualKey key) =>
        InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);

    void OnKey(object sender, KeyRoutedEventArgs e)
    {
        var ctrl = Down(VirtualKey.Control);
        var shift = Down(VirtualKey.Shift);
        var alt = Down(VirtualKey.Menu);
        // Cursor keys mean different things at a shell prompt and inside a full-screen app (less, nvim).
        // Applications set CSI ?1 h and expect \x1bOA; normal prompts expect \x1b[A.
        var application = Screen.AppCursorKeys;
        // F-keys map by offset, e.g. F5 becomes `Key.F1 + 4`, which assumes both enums number F1
        // to F12 contiguously.
        var key = e.Key switch
        {
            VirtualKey.Up => TerminalKeys.Key.Up,
            VirtualKey.Down => TerminalKeys.Key.Down,
            VirtualKey.Right => TerminalKeys.Key.Right,
            VirtualKey.Left => TerminalKeys.Key.Left,
            VirtualKey.Home => TerminalKeys.Key.Home,
            VirtualKey.End => TerminalKeys.Key.End,
            VirtualKey.PageUp => TerminalKeys.Key.Pgup,
            VirtualKey.PageDown => TerminalKeys.Key.Pgdn,
            VirtualKey.Insert => TerminalKeys.Key.Ins,
            VirtualKey.Delete => TerminalKeys.Key.Del,
            VirtualKey.Back => TerminalKeys.Key.Backspace,
            VirtualKey.Tab => TerminalKeys.Key.Tab,
            VirtualKey.Enter => TerminalKeys.Key.Enter,
            VirtualKey.Escape => TerminalKeys.Key.Escape,
            >= VirtualKey.F1 and <= VirtualKey.F12 => TerminalKeys.Key.F1 + ((int)e.Key - (int)VirtualKey.F1),
            _ => (TerminalKeys.Key?)null,
        };
        // Shift+PageUp / Shift+PageDown scroll our own view rather than being forwarded.
        if (shift && key is TerminalKeys.Key.Pgup or TerminalKeys.Key.Pgdn)
        {
            // Pages by `Rows - 1`, so one line stays visible across a jump; with 24 rows it moves
            // 23 lines.
            _scroll = Math.Clamp(_scroll + (key == TerminalKeys.Key.Pgup ? 1 : -1) * (Screen.Rows - 1), 0, Math.Max(0, Screen.TotalLines - Screen.Rows));
            _dirty = true;
            e.Handled = true;
            return;
        }
        if (key is { } mapped)
        {
            Send(TerminalKeys.Encode(mapped, shift, ctrl, alt, application));
            e.Handled = true;
            return;
        }
        // Ctrl+Alt is left alone here because `OnCharacter` treats it as AltGr text.
        if (ctrl && !alt)
        {
            // Ctrl+Shift+C is the universal copy chord inside a terminal; bare Ctrl+C copies only while
            // something is selected and otherwise goes to the shell.
            if (e.Key == VirtualKey.C && (shift || SelectedText is not null))
            {
                // Ctrl+Shift+C with nothing selected is still swallowed rather than sent to the
                // shell.
                if (SelectedText is { } text)
                {
                    CopySelection(text);
                    ClearSelection();
                }
                e.Handled = true;
                return;
            }
            if (e.Key == VirtualKey.V) { PasteRequested?.Invoke(); e.Handled = true; return; }
            // A key with no character or no control code falls through unhandled, which leaves it
            // to accelerators.
            if (KeyChar(e.Key, shift) is { } ch && TerminalKeys.Control(ch) is { } control)
            {
                Send([control]);
                e.Handled = true;
            }
        }
    }

    /// <summary>Copy, then say so, so a terminal copy is not silent.</summary>
    void CopySelection(string text)
    {
        MediaActions.CopyText(text);
        // Raised after the text is placed on the clipboard.
        Copied?.Invoke(text);
    }

    /// <summary>The character a key produces when it is bound into the terminal with Ctrl held — kept to
    /// the letters and the punctuation that have Ctrl sequences, since anything else should pass through
    /// to keyboard accelerators.</summary>
    static char? KeyChar(VirtualKey key, bool shift) => key switch
    {
        >= VirtualKey.A and <= VirtualKey.Z => (char)('a' + (key - VirtualKey.A)),
        VirtualKey.Space => ' ',
        VirtualKey.Number2 => '@',
        VirtualKey.Number6 => '^',
        OemOpenBrackets => '[',
        OemPipe => '\\',
        OemCloseBrackets => ']',
        OemMinus => '_',
        OemQuestion => shift ? '?' : '/',
        _ => null,
    };

    void OnCharacter(UIElement sender, CharacterReceivedRoutedEventArgs e)
    {
        var ch = e.Character;
        // Backspace, Enter, Tab and other control characters are already encoded by `OnKey`, so
        // they are dropped here to avoid sending them twice.
        if (ch < 0x20 || ch == 0x7f) return;   // control chars arrive via OnKey, not here
        // A Ctrl chord without Alt was already handled in `OnKey`.
        if (Down(VirtualKey.Control) && !Down(VirtualKey.Menu)) return; // AltGr text arrives as Ctrl+Alt
        e.Handled = true;
        // Handled is set first, so a buffered high surrogate is not also seen by other handlers.
        if (char.IsHighSurrogate(ch)) { _high = ch; return; }
        // A low surrogate without a buffered high half is sent on its own.
        var text = char.IsLowSurrogate(ch) && _high is { } high ? $"{high}{ch}" : ch.ToString();
        _high = null;
        // Text is sent as UTF-8, so "é" becomes the two bytes C3 A9.
        Send(Encoding.UTF8.GetBytes(text));
    }
}
