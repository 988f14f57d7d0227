using System;

namespace Taltedex.Core.Browser;

/// <summary>One browser-surface input. Coordinates are viewport fractions in [0, 1].</summary>
public abstract record BrowserInput
{
    private BrowserInput()
    {
    }

    /// <summary>Move the cursor to a point.</summary>
    public sealed record Move(double X, double Y) : BrowserInput;

    /// <summary>Single-click at a point.</summary>
    public sealed record Tap(double X, double Y) : BrowserInput;

    /// <summary>Press the left button at a point (drag start).</summary>
    public sealed record Down(double X, double Y) : BrowserInput;

    /// <summary>Release the left button at a point (drag end).</summary>
    public sealed record Up(double X, double Y) : BrowserInput;

    /// <summary>Scroll at a point by pixels.</summary>
    public sealed record Scroll(double X, double Y, int Dx, int Dy) : BrowserInput;

    /// <summary>Type literal text into the focused element.</summary>
    public sealed record Text(string Value) : BrowserInput;

    /// <summary>Press a named key.</summary>
    public sealed record Key(string Name) : BrowserInput;

    /// <summary>Navigate to a URL.</summary>
    public sealed record Go(string Url) : BrowserInput;

    /// <summary>Browser chrome navigation action.</summary>
    public sealed record Nav(string Action) : BrowserInput;

    /// <summary>Copy the selection (<c>{type:"copy"}</c>).</summary>
    public sealed record Copy : BrowserInput
    {
        /// <summary>
        /// Copy carries no data, so all instances compare equal and this one can be shared.
        /// </summary>
        public static readonly BrowserInput.Copy Instance = new();
    }

    /// <summary>Select all in the focused field (<c>{type:"select_all"}</c>).</summary>
    public sealed record SelectAll : BrowserInput
    {
        /// <summary>
        /// SelectAll carries no data, so all instances compare equal and this one can be shared.
        /// </summary>
        public static readonly BrowserInput.SelectAll Instance = new();
    }

    /// <summary>Answer a request (<c>{type:"answer"}</c>).</summary>
    public sealed record Answer(int Id, bool Accept, string? Response = null, int? Account = null)
        : BrowserInput;

    /// <summary>Whether this input is a typing gesture (text or key).</summary>
    public bool IsTyping => this is Text or Key;

    /// <summary>Convert this input to a wire-ready dictionary with ordinally sorted keys. Coordinates are clamped to [0, 1] and rounded to four decimals using <c>MidpointRounding.AwayFromZero</c>.</summary>
    internal global::System.Collections.Generic.SortedDictionary<string, object> WireFields()
    {
        // Only nested records can derive, because the constructor is private. Every one of them
        // has an arm here, so the fallback arm is reached only by a new case that has no arm, and
        // it yields an empty payload with no "type" key.
        return this switch
        {
            BrowserInput.Move m => PointFields("move", m.X, m.Y),
            BrowserInput.Tap t => PointFields("tap", t.X, t.Y),
            BrowserInput.Down d => PointFields("down", d.X, d.Y),
            BrowserInput.Up u => PointFields("up", u.X, u.Y),
            BrowserInput.Scroll s => new global::System.Collections.Generic.SortedDictionary<string, object>(StringComparer.Ordinal)
            {
                // Dx and Dy are pixel deltas sent unchanged, with no clamping or rounding, unlike
                // x and y.
                ["type"] = "scroll",
                ["x"] = QuantizeCoordinate(s.X),
                ["y"] = QuantizeCoordinate(s.Y),
                ["dx"] = s.Dx,
                ["dy"] = s.Dy,
            },
            BrowserInput.Text t => new global::System.Collections.Generic.SortedDictionary<string, object>(StringComparer.Ordinal)
            {
                // The text is passed through as given, including an empty string.
                ["type"] = "text",
                ["text"] = t.Value,
            },
            BrowserInput.Key k => new global::System.Collections.Generic.SortedDictionary<string, object>(StringComparer.Ordinal)
            {
                ["type"] = "key",
                ["key"] = k.Name,
            },
            BrowserInput.Go g => new global::System.Collections.Generic.SortedDictionary<string, object>(StringComparer.Ordinal)
            {
                ["type"] = "go",
                ["url"] = g.Url,
            },
            BrowserInput.Nav n => new global::System.Collections.Generic.SortedDictionary<string, object>(StringComparer.Ordinal)
            {
                ["type"] = "nav",
                ["action"] = n.Action,
            },
            BrowserInput.Copy => new global::System.Collections.Generic.SortedDictionary<string, object>(StringComparer.Ordinal)
            {
                ["type"] = "copy",
            },
            BrowserInput.SelectAll => new global::System.Collections.Generic.SortedDictionary<string, object>(StringComparer.Ordinal)
            {
                ["type"] = "select_all",
            },
            BrowserInput.Answer a => AnswerFields(a),
            _ => new global::System.Collections.Generic.SortedDictionary<string, object>(StringComparer.Ordinal),
        };
    }

    /// <summary>
    /// Clamps to [0, 1] first, then keeps four decimals. For example, 0.123456 becomes 1234.56,
    /// rounds to 1235 and gives 0.1235, while -0.2 gives 0 and 1.7 gives 1.
    /// </summary>
    internal static double QuantizeCoordinate(double v) =>
        global::System.Math.Round(global::System.Math.Clamp(v, 0d, 1d) * 10000d, global::System.MidpointRounding.AwayFromZero) / 10000d;

    internal static global::System.Collections.Generic.SortedDictionary<string, object> PointFields(
        string type,
        double x,
        double y) =>
        new global::System.Collections.Generic.SortedDictionary<string, object>(StringComparer.Ordinal)
        {
            ["type"] = type,
            ["x"] = QuantizeCoordinate(x),
            ["y"] = QuantizeCoordinate(y),
        };

    internal static global::System.Collections.Generic.SortedDictionary<string, object> AnswerFields(
        BrowserInput.Answer a)
    {
        // Ordinal sorting fixes the key order as account, accept, id, text, type whichever fields
        // are present.
        var dict = new global::System.Collections.Generic.SortedDictionary<string, object>(StringComparer.Ordinal)
        {
            ["type"] = "answer",
            ["id"] = a.Id,
            ["accept"] = a.Accept,
        };
        // A null Response is left out rather than sent as null. When present it goes under "text",
        // not "response".
        if (a.Response is { } text)
        {
            dict["text"] = text;
        }
        // Only null is left out, so an Account of 0 is still sent.
        if (a.Account is { } account)
        {
            dict["account"] = account;
        }
        return dict;
    }
}
