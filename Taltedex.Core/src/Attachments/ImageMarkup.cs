/*
 * Keeps an image's annotation state (freehand strokes and numbered pins) and turns the pin notes
 * into an edit request. Every mutating method of ImageMarkupDocument calls RecordUndo before it
 * changes anything, so a snapshot of the prior state goes onto a capped undo stack and the redo
 * stack is discarded. Undo and Redo swap whole snapshots between the two stacks.
 * ImageMarkupPrompt.Compose reads the pins afterwards and builds one request line plus one
 * numbered line per noted pin.
 */
namespace Taltedex.Core.Attachments;

/// <summary>
/// Document model for image annotation: freehand strokes plus numbered pins,
/// with bounded undo/redo.
/// </summary>
public sealed class ImageMarkupDocument
{
    /// <summary>
    /// When this cap is passed, the oldest undo snapshots are dropped, so only the last 50 edits
    /// can be undone.
    /// </summary>
    public const int MaxHistory = 50;
    /// <summary>
    /// Upper bound on the points kept for a single stroke; longer strokes are
    /// truncated.
    /// </summary>
    public const int MaxStrokePoints = 4000;

    /// <summary>
    /// Not readonly, because Clear, Undo and Redo replace the whole list instead of editing it.
    /// </summary>
    private List<ImageMarkupStroke> _strokes = [];
    private List<ImageMarkupPin> _pins = [];
    private readonly List<State> _undoStack = [];
    private readonly List<State> _redoStack = [];

    public IReadOnlyList<ImageMarkupStroke> Strokes => _strokes;
    public IReadOnlyList<ImageMarkupPin> Pins => _pins;

    /// <summary>
    /// Copies both lists, so later edits to the live lists don't change a saved snapshot.
    /// </summary>
    public State Current => new([.. _strokes], [.. _pins]);
    public bool IsEmpty => _strokes.Count == 0 && _pins.Count == 0;
    public bool CanUndo => _undoStack.Count > 0;
    public bool CanRedo => _redoStack.Count > 0;

    /// <summary>
    /// Marker diameter derived from the image's short side, clamped so a badge is
    /// always visible (~24px) and never dominates (~48px) on huge photos.
    /// </summary>
    public static double BadgeDiameter(double minSide) =>
        Math.Max(24, Math.Min(48, minSide * 0.062));

    /// <summary>
    /// Pen width in image pixels: a fraction of the short side, clamped to a
    /// [2, min-side x 0.2] range.
    /// </summary>
    public static double LineWidth(double ratio, double minSide)
    {
        var px = ratio * minSide;
        // A NaN or infinite product falls back to the 2px minimum.
        if (!double.IsFinite(px)) return 2;
        // The upper bound is also floored at 2, so tiny images still get 2px; ratio 0.01 on a
        // 1000px side gives 10.
        return Math.Min(Math.Max(2, px), Math.Max(2, minSide * 0.2));
    }

    private void RecordUndo()
    {
        _undoStack.Add(Current);
        if (_undoStack.Count > MaxHistory)
            _undoStack.RemoveRange(0, _undoStack.Count - MaxHistory);
        // A new edit after an undo discards the undone branch.
        _redoStack.Clear();
    }

    public void AddStroke(ImageMarkupStroke stroke)
    {
        if (stroke.Points.Count == 0) return; // nothing to record, and no undo entry
        RecordUndo();
        IReadOnlyList<ImageMarkupPoint> points =
            stroke.Points.Count <= MaxStrokePoints
                ? stroke.Points
                : stroke.Points.Take(MaxStrokePoints).ToList();
        // The reference check keeps the caller's record when no truncation happened.
        _strokes.Add(points == stroke.Points ? stroke : stroke with { Points = points });
    }

    public ImageMarkupPin AddPin(ImageMarkupPoint point, ImageMarkupColor color, string note)
    {
        RecordUndo();
        // Because RemovePin renumbers, this is normally Count + 1.
        var next = _pins.Count == 0 ? 1 : _pins.Max(p => p.Number) + 1;
        var pin = new ImageMarkupPin(next, point, color, (note ?? "").Trim());
        _pins.Add(pin);
        return pin;
    }

    public void UpdatePin(string id, string note)
    {
        var i = _pins.FindIndex(p => p.Id == id);
        if (i < 0) return;
        var trimmed = (note ?? "").Trim();
        // Unknown ids are ignored and unchanged notes add no undo entry.
        if (_pins[i].Note == trimmed) return; // no-op edits don't pollute the stack
        RecordUndo();
        _pins[i] = _pins[i] with { Note = trimmed };
    }

    public void RemovePin(string id)
    {
        if (!_pins.Any(p => p.Id == id)) return;
        RecordUndo();
        _pins.RemoveAll(p => p.Id == id);
        // Renumber so they stay contiguous 1...n in placement order.
        for (var i = 0; i < _pins.Count; i++)
            _pins[i] = _pins[i] with { Number = i + 1 };
    }

    public void Clear()
    {
        if (IsEmpty) return;
        RecordUndo();
        _strokes = [];
        _pins = [];
    }

    public bool Undo()
    {
        if (_undoStack.Count == 0) return false;
        // Saving the current state before restoring lets Redo return to it.
        _redoStack.Add(Current);
        var s = _undoStack[^1];
        _undoStack.RemoveAt(_undoStack.Count - 1);
        // Copying out of the snapshot keeps the stacked State unchanged by later edits.
        _strokes = s.Strokes.ToList();
        _pins = s.Pins.ToList();
        return true;
    }

    public bool Redo()
    {
        if (_redoStack.Count == 0) return false;
        _undoStack.Add(Current);
        var s = _redoStack[^1];
        _redoStack.RemoveAt(_redoStack.Count - 1);
        _strokes = s.Strokes.ToList();
        _pins = s.Pins.ToList();
        return true;
    }

    public sealed record State(
        IReadOnlyList<ImageMarkupStroke> Strokes,
        IReadOnlyList<ImageMarkupPin> Pins);
}

/// <summary>
/// Builds the text attached to a marked-up image: the user's note as the
/// instruction, followed by one numbered line per pin that carries a note.
/// </summary>
public static class ImageMarkupPrompt
{
    private static readonly char[] Newlines = ['\n', '\r', '\v', '\f', '\u0085', '\u2028', '\u2029'];

    public static string Compose(string note, IReadOnlyList<ImageMarkupPin> pins, bool hasMarks = true)
    {
        var trimmed = (note ?? "").Trim();
        // Pins with blank notes are skipped, so the numbered lines can have gaps, such as 1 and 3.
        var noted = pins.Where(p => !string.IsNullOrWhiteSpace(p.Note))
                        .OrderBy(p => p.Number).ToList();

        // With no marks at all, the request is a plain edit, or empty when there's no note.
        if (!hasMarks && pins.Count == 0)
            return trimmed.Length == 0 ? "" : $"Please edit this image: {trimmed}";
        if (trimmed.Length == 0 && noted.Count == 0)
            return "Please edit the marked-up areas of this image.";

        var lines = new List<string>(noted.Count + 1)
        {
            trimmed.Length > 0
                ? $"Please edit the marked-up areas of this image: {trimmed}"
                : "Please edit the marked-up areas of this image:",
        };
        foreach (var pin in noted)
        {
            // Line breaks in a note are folded into spaces so each pin stays on one numbered line:
            // "left\r\nside" on pin 3 becomes "3. left side".
            var lead = string.Join(" ", pin.Note.Split(Newlines, StringSplitOptions.RemoveEmptyEntries)).Trim();
            lines.Add($"{pin.Number}. {lead}");
        }
        return string.Join("\n", lines);
    }
}
