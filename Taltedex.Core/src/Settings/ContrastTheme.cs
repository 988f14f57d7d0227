using System.Collections.Generic;

namespace Taltedex.Core.Settings;

/// <summary>
/// The system colour names each surface is drawn in, and a check that a drawn pair of
/// colours matches what the system reports for those names.
/// </summary>
public static class ContrastTheme
{
    public readonly record struct Colours(string Fill, string Ink, string Edge);

    /// <summary>
    /// A user's message bubble and a picked pill take the highlight colours, a pill the
    /// button colours, and everything else the window's own colours.
    /// </summary>
    public enum Surface { Window, UserBubble, PickedPill, Pill }

    /// <summary>
    /// Any surface not listed, Window included, gets the window colours. Highlight surfaces use the
    /// fill name as edge; the others use the ink name.
    /// </summary>
    public static Colours For(Surface surface) => surface switch
    {
        Surface.UserBubble or Surface.PickedPill => new("Highlight", "HighlightText", "Highlight"),
        Surface.Pill => new("ButtonFace", "ButtonText", "ButtonText"),
        _ => new("Window", "WindowText", "WindowText"),
    };

    /// <summary>The surface of a pill, picked or not.</summary>
    public static Surface PillSurface(bool picked) => picked ? Surface.PickedPill : Surface.Pill;

    /// <summary>null when the pair is what the system takes it for.</summary>
    public static string Judge(string what, Surface surface, uint fill, uint ink,
        bool backplate, IReadOnlyDictionary<string, uint> system)
    {
        var want = For(surface);
        var off = new List<string>();
        // Only the low 24 bits are compared, so the top byte is ignored: 0xFF0078D7 matches
        // 0x000078D7. A name missing from the system map counts as a mismatch.
        if (!system.TryGetValue(want.Fill, out var f) || (f & 0xFFFFFF) != (fill & 0xFFFFFF))
            off.Add($"fill #{fill & 0xFFFFFF:X6} isn't {want.Fill}" +
                (system.TryGetValue(want.Fill, out var sf) ? $" (#{sf & 0xFFFFFF:X6})" : ""));
        if (!system.TryGetValue(want.Ink, out var i) || (i & 0xFFFFFF) != (ink & 0xFFFFFF))
            off.Add($"words #{ink & 0xFFFFFF:X6} aren't {want.Ink}" +
                (system.TryGetValue(want.Ink, out var si) ? $" (#{si & 0xFFFFFF:X6})" : ""));
        // Reported even when both colours match.
        if (backplate) off.Add("words drawn on the system's backplate");
        return off.Count == 0 ? null : $"{what} ({surface}): {string.Join("; ", off)}";
    }
}
