namespace Taltedex.Core.Shell;

// The contrast theme walked on the real Windows build. The walk switches the machine to a
// high-contrast scheme, renders, and measures every placed glyph's reference ink against the
// system colours it now owns. What settles it is the pixels Windows drew: a control draws its own
// face, and whether that face is the window's — a chip's fill, a card's rule — is the colour
// walk's question, not this proof's.

/// The verdict for one high-contrast run.
public static class HighContrastWalkProof
{
    /// The system colours a high-contrast screen answers semantic ones with, by the names the
    /// palette and the contrast theme's file both write.
    public static readonly string[] SystemColours =
        { "ButtonFace", "ButtonText", "GrayText", "Highlight", "HighlightText", "Hotlight", "Window", "WindowText" };

    /// The procedure's frames, in order.
    public static readonly string[] Shots =
        { "high-contrast-chat", "high-contrast-tasks", "high-contrast-settings" };

    /// One palette brush and the system colour it answers to.
    public static readonly (string Key, string System)[] Palette =
    {
        // The window's own ground and the nested surfaces:
        ("HQPageBrush", "Window"),
        ("HQSidebarBrush", "Window"),
        ("HQSidebarPanelBrush", "Window"),
        ("HQGroupedBrush", "Window"),
        ("HQCardBrush", "Window"),
        ("HQLabelBrush", "WindowText"),
        ("HQLabel2Brush", "WindowText"),
        ("HQLabel3Brush", "WindowText"),
        ("HQTintBrush", "Highlight"),
        ("HQTintTextBrush", "Hotlight"),
        ("HQOnTintBrush", "HighlightText"),
        ("HQSeparatorBrush", "WindowText"),
        ("HQChosenRowBrush", "Highlight"),
        ("HQPressedBrush", "Highlight"),
        ("HQSettingsPaneLineBrush", "WindowText"),
        ("HQSettingsMarkBrush", "Highlight"),
        ("HQSettingsFieldBrush", "Window"),
        ("HQBotBubbleBrush", "Window"),
        // The transcript's reply card, the prompt card and the user's bubble, off the contrast
        // theme's surface roles through ContrastTheme.For:
        ("HQReplyFillBrush", Settings.ContrastTheme.For(Settings.ContrastTheme.Surface.Window).Fill),
        ("HQReplyEdgeBrush", Settings.ContrastTheme.For(Settings.ContrastTheme.Surface.Window).Edge),
        ("HQPromptCardBrush", Settings.ContrastTheme.For(Settings.ContrastTheme.Surface.Window).Fill),
        ("HQPromptEdgeBrush", Settings.ContrastTheme.For(Settings.ContrastTheme.Surface.Window).Edge),
        ("HQMeBubbleBrush", Settings.ContrastTheme.For(Settings.ContrastTheme.Surface.UserBubble).Fill),
        ("HQMeTextBrush", Settings.ContrastTheme.For(Settings.ContrastTheme.Surface.UserBubble).Ink),
        ("HQMeTimeBrush", Settings.ContrastTheme.For(Settings.ContrastTheme.Surface.UserBubble).Ink),
        ("HQMeBorderBrush", Settings.ContrastTheme.For(Settings.ContrastTheme.Surface.UserBubble).Edge),
        // A code preview and the editor on the window's own ground:
        ("HQCodeFillBrush", "Window"),
        ("HQCodeTextBrush", "WindowText"),
        ("HQEditorBrush", "Window"),
        // The error, success and warning ink, drawn as the window's text colour under a contrast
        // theme:
        ("HQRedBrush", "WindowText"),
        ("HQGreenBrush", "WindowText"),
        ("HQOrangeBrush", "WindowText"),
    };

    /// The system colour a palette brush answers to, or null when the key has no row.
    public static string SystemColourFor(string key)
    {
        // When nothing matches, FirstOrDefault returns the default tuple, whose System is null.
        // That null is the "no row" answer. If keys were duplicated, the first row would win.
        return Palette.FirstOrDefault(p => p.Key == key).System;
    }

    /// The verdict for the theme being on at all: null at SPI_GETHIGHCONTRAST on, or the overt
    /// failure — the theme could not be switched, so reading any further would grade the host's
    /// dress, not its paint.
    public static string On(bool highContrast)
    {
        return highContrast ? null : "SPI_GETHIGHCONTRAST is off: Windows didn't switch to a contrast theme";
    }

    /// The finding for one placed glyph under a contrast theme: null when its reference ink is one
    /// of the system colours (a match on the low six hex digits, ignoring the alpha byte), or the
    /// words a finding line speaks.
    public static string Ink(string page, string key, uint rgb, IReadOnlyCollection<uint> system)
    {
        // Only the low 24 bits are compared, so alpha never decides a match: 0x80FFFFFF matches
        // 0xFFFFFFFF. An empty system collection makes every glyph a finding.
        if (!system.Any(s => (s & 0xFFFFFFu) == (rgb & 0xFFFFFFu)))
        {
            // X6 pads to six digits after masking, so 0xFF0000FF prints as "#0000FF". A null key
            // would throw here.
            return $"{page} · {(key.Length == 0 ? "(unnamed)" : key)} · ink #{rgb & 0xFFFFFFu:X6}"
                + " isn't a contrast theme colour";
        }

        return null;
    }

    /// The whole answer, in full sentences: one per findings entry plus any requested page the
    /// walk never visited, or null when the run came out clean. What was never walked is the
    /// limit on walking, not on the claim, so the two are reported together.
    public static string Report(IReadOnlyList<string> findings, IReadOnlyList<string> visited)
    {
        // This reuses the text-scale proof's page list, so both walks are held to the same three
        // pages and the same exact spelling.
        var missing = TextScaleWalkProof.Pages.Where(p => !visited.Contains(p))
            .Select(p => $"{p} was never visited").ToList();
        if (findings.Count == 0 && missing.Count == 0)
        {
            return null;
        }

        var lines = new List<string>();
        if (findings.Count > 0)
        {
            // The heading counts only findings. Unvisited pages are appended after them with no
            // heading of their own.
            lines.Add($"{findings.Count} text{(findings.Count == 1 ? "" : "s")} drawn in "
                + $"{(findings.Count == 1 ? "its" : "their")} own colour under a contrast theme:");
        }

        lines.AddRange(findings);
        lines.AddRange(missing);
        return string.Join("\n", lines);
    }
}
