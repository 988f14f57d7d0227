/*
 * Holds the measured boxes of the Find pane, its transcript, bar, field, controls and an optional
 * earlier-messages box, and checks them against the widths and margins the layout must produce.
 * Problem runs its checks in a fixed order and returns the first failure's message, or null when
 * every check passes. Describe renders the same boxes for a log line. Comparisons allow the
 * one-unit Tolerance.
 */
using System;
using System.Linq;

namespace IxdaZo.Services {
  // The loaded Find pane's measured layout, compared once against the XAML
  // widths it must produce so self-attestation names the first clipped,
  // mis-rowed, overlapping or unfilled element.
  internal sealed record FindPaneEvidence(
      FindPaneEvidence.Box Pane, FindPaneEvidence.Box Transcript, FindPaneEvidence.Box Bar,
      FindPaneEvidence.Box Field, FindPaneEvidence.Box[] Controls, FindPaneEvidence.Box? Earlier) {
    /// <summary>
    /// Shared slack for Near, Contains and WiderThan, so differences within one unit do not fail a
    /// check.
    /// </summary>
    const double Tolerance = 1.0;
    /// <summary>
    /// Order matters: Problem requires each control to start at or after the previous one's right
    /// edge, and Describe pairs these ids with Controls by index.
    /// </summary>
    internal static readonly string[] ControlIds = ["chatfind.count", "chatfind.previous", "chatfind.next", "chatfind.done"];

    internal readonly record struct Widths(double Pane, double Transcript, double Bar) {
      /// <summary>
      /// With left 12 and right 12, pane and transcript are 244 wide and the bar is 220.
      /// </summary>
      internal static Widths Narrow(double left, double right) {
        var widened = left + 220 + right;
        return new Widths(widened, widened, 220);
      }

      /// <summary>
      /// All three widths must exceed the other's by more than one unit; a tie within tolerance is
      /// not wider.
      /// </summary>
      internal bool WiderThan(Widths other) =>
        Pane > other.Pane + Tolerance && Transcript > other.Transcript + Tolerance && Bar > other.Bar + Tolerance;

      internal bool SamePane(Widths other) => Near(Pane, other.Pane) && Near(Transcript, other.Transcript);

      internal bool Matches(Widths other) => SamePane(other) && Near(Bar, other.Bar);
    }

    // A Box is drawn at all when it has a real origin and extent and a positive size.
    internal readonly record struct Box(double X, double Y, double Width, double Height) {
      internal double Right => X + Width;
      internal double Bottom => Y + Height;
      /// <summary>
      /// NaN or infinite edges, or a zero or negative size, make a box undrawn, and Contains is
      /// then false.
      /// </summary>
      bool Drawn => double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(Right) && double.IsFinite(Bottom)
        && Width > 0 && Height > 0;
      internal bool Contains(Box b) => Drawn && b.Drawn
        && b.X >= X - Tolerance && b.Y >= Y - Tolerance && b.Right <= Right + Tolerance && b.Bottom <= Bottom + Tolerance;
      /// <summary>
      /// Invariant culture keeps '.' as the decimal mark in every locale, with at most two
      /// decimals, so 3.5 prints as "3.5" and 10 as "10".
      /// </summary>
      public override string ToString() => FormattableString.Invariant($"({X:0.##},{Y:0.##},{Width:0.##},{Height:0.##})");
    }

    static bool Near(double a, double b) => Math.Abs(a - b) <= Tolerance;

    internal string Describe() => $"pane={Pane} transcript={Transcript} bar={Bar} field={Field} " +
      $"{string.Join(" ", ControlIds.Zip(Controls, (id, b) => $"{id}={b}"))}" + (Earlier is { } e ? $" earlier={e}" : "");

    // All-or-nothing comparison against the drawn geometry. Any line the loaded
    // pane does not satisfy names that element, so attestation reports one
    // exact problem instead of a vague "mismatch".
    internal string? Problem(
      bool stacked, double left, double top, double right, double barLimit,
      double originalTop, double paddedTop) {
      // The transcript must lie inside the pane and share its left edge and width.
      if (!Pane.Contains(Transcript) || !Near(Transcript.X, Pane.X) || !Near(Transcript.Width, Pane.Width))
        return "transcript does not fill the pane column";
      // Worked case: transcript 600 wide, left and right 12 give usable 576; barLimit 400 gives
      // width 400 and sides 88, so the bar spans Transcript.X+100 to Transcript.Right-100.
      var usable = Transcript.Width - left - right;
      var width = Math.Min(barLimit, usable);
      var sides = (usable - width) / 2;
      if (!Transcript.Contains(Bar) || left <= 0 || right <= 0 || !Near(Bar.Width, width)
        || !Near(Bar.Y, Transcript.Y + top) || !Near(Bar.X, Transcript.X + left + sides)
        || !Near(Bar.Right, Transcript.Right - right - sides))
        return "bar does not fit the transcript row and its side margins";
      // The padding must grow by the bar height plus an 8-unit gap, and the transcript's padded
      // top must not sit above the bar's bottom.
      if (!Near(paddedTop - originalTop, Bar.Height + 8) || Transcript.Y + paddedTop < Bar.Bottom - Tolerance)
        return "transcript inset does not clear the drawn bar by its measured height and gap";
      // The field must lie inside both pane and bar and be at least 88 wide.
      if (!Pane.Contains(Field) || !Bar.Contains(Field) || Field.Width < 88)
        return "field is clipped or too narrow";
      if (Controls.Length != ControlIds.Length) return "missing Find control";
      for (var i = 0; i < Controls.Length; i++) {
        var c = Controls[i];
        if (!Pane.Contains(c) || !Bar.Contains(c) || (i > 0 && c.X < Controls[i - 1].Right - Tolerance))
          return $"{ControlIds[i]} is clipped or out of order";
        // Side by side, a control must start right of the field and overlap its vertical span;
        // stacked, it must start at or below the field's bottom.
        if (!stacked ? c.X < Field.Right - Tolerance || c.Bottom <= Field.Y || c.Y >= Field.Bottom
          : c.Y < Field.Bottom - Tolerance)
          return $"{ControlIds[i]} is on the wrong row";
      }
      // The controls share a row only when the lowest top is above the highest bottom. The earlier
      // length check keeps Controls non-empty here.
      if (Controls.Max(c => c.Y) >= Controls.Min(c => c.Bottom)) return "Find controls do not share a row";
      // The earlier-messages box must start below both the field and the lowest control.
      if (Earlier is { } earlier && (!Pane.Contains(earlier) || !Bar.Contains(earlier)
        || earlier.Y < Math.Max(Field.Bottom, Controls.Max(c => c.Bottom)) - Tolerance))
        return "Search Earlier Messages is clipped or overlaps the controls";
      return null;
    }
  }
}
