/*
 * Turns a symbol name string into a one-character glyph string for a row icon. It is a single
 * lookup with no state. Several names share a glyph, and any name not listed gets the same default
 * glyph.
 */
namespace IxdaZo.Features.Insights;

/// <summary>SF Symbol name → Segoe Fluent (MDL2 Assets) glyph, for the Insights to-do-list rows.</summary>
internal static class TileSymbolGlyphs
{
    /// <summary>
    /// This is an exact, case-sensitive match on the whole name. A null argument reaches the
    /// discard arm and returns the default, so callers never get null back.
    /// </summary>
    public static string Glyph(string symbol) => symbol switch
    {
        "rectangle.3.group" => "\uE80A",
        "chart.bar.fill" => "\uE9D2",
        "briefcase.fill" => "\uE821",
        "house.fill" => "\uE80F",
        "calendar" => "\uE787",
        "dollarsign.circle" => "\uE8C7",
        "dollarsign.circle.fill" => "\uE8C7",
        "chevron.left.forwardslash.chevron.right" => "\uE943",
        "heart.fill" => "\uEB51",
        "bolt.fill" => "\uE945",
        "star.fill" => "\uE735",
        "globe" => "\uE774",
        "tray.full.fill" => "\uE8F1",
        "envelope.badge" => "\uE715",
        "cloud.sun.fill" => "\uE753",
        "checklist" => "\uE9D5",
        "clock.arrow.circlepath" => "\uE823",
        "clock.badge.checkmark" => "\uE823",
        "target" => "\uE7C4",
        "chart.line.uptrend.xyaxis" => "\uE9D9",
        "bubble.left.and.exclamationmark.bubble.right" => "\uE8BD",
        "arrow.triangle.pull" => "\uE8AB",
        "server.rack" => "\uE968",
        "airplane" => "\uE709",
        "person.2" => "\uE716",
        "figure.run" => "\uE706",
        "newspaper" => "\uF57E",
        "hourglass" => "\uE916",
        "quote.bubble" => "\uE90A",
        "textformat.size" => "\uE8D2",
        "list.bullet" => "\uE8FD",
        "paintpalette" => "\uE790",
        "wrench.and.screwdriver" => "\uE90F",
        _ => "\uE734"
    };
}
