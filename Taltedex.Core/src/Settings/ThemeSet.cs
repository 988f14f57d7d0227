using System.Linq;

namespace Taltedex.Core.Settings;

/// <summary>
/// The resolved theme: the state it came from, a full Light set, a full Dark set, and an
/// optional forced direction. <see cref="ThemeResolver"/> builds this; rebuilding it is what a change means.
/// </summary>
/// <param name="ForcedDark">Null ≡ two looks; a bool ≡ every surface painted to that direction.</param>
public sealed record ThemeSet(
    ThemeState State,
    ThemeTokens Light,
    ThemeTokens Dark,
    bool? ForcedDark)
{
    public ThemeTokens Tokens(bool dark) => dark ? Dark : Light;

    /// <summary>The stock Quavavan look without the desktop chrome - the product default.</summary>
    public bool IsStandardLook => !State.DesktopLook && State.SkinId == "quavavan";

    /// <summary>The stock Quavavan skin, in either look: its page is the system's grouped background
    /// rather than a color of the theme's own.</summary>
    public bool GroupedPageIsSystem => State.SkinId == "quavavan";
}

/// <summary>
/// Resolves <see cref="ThemeState"/> into a <see cref="ThemeSet"/>. Pure: the same state
/// always yields the same tokens.
/// </summary>
public static class ThemeResolver
{
    /// <summary>
    /// Both Light and Dark are always built, even for a one-look skin. ForcedDark is set only when
    /// the skin has one look, and it is taken from its Light seeds.
    /// </summary>
    public static ThemeSet Resolve(ThemeState state) =>
        new(state,
            Tokens(state, wantsDark: false, contrast: state.HighContrast),
            Tokens(state, wantsDark: true, contrast: state.HighContrast),
            ForcedDark: state.Skin.HasOneLook ? state.Skin.Light.RendersDark : null);

    private static ThemeTokens Tokens(ThemeState s, bool wantsDark, bool contrast)
    {
        var skin = s.Skin;
        var seeds = skin.Seeds(wantsDark);
        // The quavavan skin outside the desktop look follows the requested direction. Every other
        // case follows what the seeds render, so a dark request can still render light. This
        // value, not wantsDark, feeds both looks and the sidebar panel.
        var renders = skin.Id == "quavavan" && !s.DesktopLook ? wantsDark : seeds.RendersDark;
        // High contrast reaches only the Desktop look. The iOS look never reads it.
        var t = s.DesktopLook ? Desktop(seeds, renders, contrast) : Ios(skin, seeds, renders);
        // Every surface path that paints sidebar.panel - the sidebar and the collapsed
        // rail - resolves it through ONE method. No caller computes its own values.
        t.SidebarPanel = SidebarPanel(t, s.DesktopLook, renders);
        // SidebarPanel is assigned after the look is built, because it reads the final Page, Label
        // and Sidebar.
        return t;
    }

    /// <summary>
    /// The one sidebar panel value both painters use. The iOS glass is
    /// <see cref="GlassTint"/> at α 1, fully opaque; the desktop glass is the flat band
    /// (`Sidebar`), likewise α 1.
    /// </summary>
    public static Rgba SidebarPanel(ThemeTokens t, bool desktopLook, bool dark) =>
        desktopLook ? t.Sidebar.Alpha(1) : GlassTint(t.Page, t.Label, dark).Alpha(1);

    /// <summary>
    /// The shell wash over whatever page this skin has - one formula, shared with the chat tokens.
    /// </summary>
    public static Rgba GlassTint(Rgba page, Rgba label, bool dark) =>
        ChatVisualTokens.GlassTint(page, label, dark);

    /// <summary>
    /// The base token table every look starts from.
    /// </summary>
    public static ThemeTokens Base(bool dark)
    {
        Rgba Pick(Rgba light, Rgba darkValue) => dark ? darkValue : light;
        var hue = dark ? ChatVisualTokens.Dark : ChatVisualTokens.Light;
        var ink = hue.Ink;
        var page = hue.Page;
        var panelStroke = Pick(Rgba.C(60, 60, 67, 0.29), Rgba.C(84, 84, 88, 0.6));
        var panel = Pick(Rgba.Hex(0xF2F2F7), Rgba.Hex(0x1C1C1E));
        var accent = hue.Accent;
        return new ThemeTokens
        {
            Page = page,
            Label = ink.Alpha(0.94),
            Label2 = ink.Alpha(0.74),
            Label3 = ink.Alpha(0.36),
            Tint = accent,
            TintText = Pick(Rgba.Hex(0x0040DD), Rgba.Hex(0x0A84FF)),
            OnTint = Rgba.White,
            Separator = panelStroke,
            Fill1 = Pick(Rgba.C(120, 120, 128, 0.20), Rgba.C(120, 120, 128, 0.36)),
            Fill2 = Pick(Rgba.C(120, 120, 128, 0.16), Rgba.C(120, 120, 128, 0.32)),
            Fill2OnPage = Pick(Rgba.C(232.6, 232.6, 233.8, 1), Rgba.C(47.2, 49.3, 55.2, 1)),
            Fill3 = Pick(Rgba.C(118, 118, 128, 0.12), Rgba.C(118, 118, 128, 0.24)),
            Fill4 = Pick(Rgba.C(116, 116, 128, 0.08), Rgba.C(118, 118, 128, 0.18)),
            CellPressed = Pick(Rgba.Hex(0xD1D1D6), Rgba.Hex(0x2C2C2E)),
            GroupedCard = panel,
            Lifted = Pick(Rgba.Hex(0xFFFFFF), Rgba.Hex(0x1C1C1E)),
            SearchFill = Rgba.C(118, 118, 128, 0.12),
            Orange = Pick(Rgba.Hex(0xC93400), Rgba.Hex(0xFF9F0A)),
            Red = Pick(Rgba.Hex(0xD70015), Rgba.Hex(0xFF453A)),
            AlertRed = Pick(Rgba.Hex(0xFF3B30), Rgba.Hex(0xFF453A)),
            Green = Pick(Rgba.Hex(0x248A3D), Rgba.Hex(0x30D158)),
            Muted = Rgba.Hex(0x8E8E93),
            BotBubble = hue.Incoming,
            PromptCard = hue.Incoming,
            PromptEdge = Pick(Rgba.C(60, 60, 67, 0.22), Rgba.C(255, 255, 255, 0.14)),
            MeBubble = hue.Outgoing,
            MeText = Rgba.White,
            MeTime = hue.OutgoingTime,
            CodeFill = Pick(Rgba.C(116, 116, 128, 0.08), Rgba.Hex(0x1F2023)),
            CodeFillOnBubble = Pick(Rgba.C(223.6, 223.6, 226.4, 1), Rgba.Hex(0x1F2023)),
            CodeText = Pick(Rgba.Hex(0x1F2328), Rgba.Hex(0xA1ABB5)),
            Grouped = Pick(Rgba.Hex(0xF6F8FA), Rgba.Hex(0x010409)),
            StatusWorking = Pick(Rgba.Hex(0x0040DD), Rgba.Hex(0xE6EDF3, 0.94)),
            Editor = panel,
            Elevated = panel,
            Sidebar = Pick(Rgba.Hex(0xF6F8FA), Rgba.Hex(0x010409)),
            StrokePrimary = panelStroke,
            StrokeSecondary = panelStroke,
            StrokeTertiary = panelStroke,
            // The bubble edge is transparent.
            MeBorder = Rgba.Clear,
            ComposerBorder = panelStroke,
            ComposerGlyph = ink.Alpha(0.74),
            Caret = accent,
            TabIdle = ink.Alpha(0.36),
        };
    }

    /// <summary>
    /// The chrome ground: the skin's background mixed toward a near-black or near-white stop.
    /// </summary>
    public static Rgba Chrome(SkinSeeds seeds, bool dark)
    {
        var page = seeds.Background;
        return page.Mix(dark ? 74 : 92, dark ? Rgba.Hex(0x0D0D0E) : Rgba.Hex(0xF3F3F3));
    }

    /// iOS look - the base table, then the skin's own overrides on top.
    /// The quavavan skin has no overrides, so its arm is the base verbatim.
    public static ThemeTokens Ios(Skin skin, SkinSeeds seeds, bool dark)
    {
        var t = Base(dark);
        // The early return skips the OnTint, bubble and trailing derivations below, so quavavan
        // keeps every base value.
        if (skin.Id == "quavavan")
        {
            return t;
        }

        var ink = seeds.Foreground;
        if (skin.Id == "ios")
        {
            t.Page = dark ? Rgba.Black : Rgba.White;
            t.Label = dark ? Rgba.White : Rgba.Black;
            t.Label2 = dark ? Rgba.C(235, 235, 245, 0.6) : Rgba.C(60, 60, 67, 0.6);
            t.Label3 = dark ? Rgba.C(235, 235, 245, 0.3) : Rgba.C(60, 60, 67, 0.3);
            t.Tint = dark ? Rgba.Hex(0x0A84FF) : Rgba.Hex(0x007AFF);
            t.TintText = dark ? Rgba.Hex(0x0A84FF) : Rgba.Hex(0x0040DD);
            t.CellPressed = dark ? Rgba.Hex(0x3A3A3C) : Rgba.Hex(0xD1D1D6);
            t.Grouped = dark ? Rgba.Black : Rgba.Hex(0xF2F2F7);
            t.CodeFill = dark ? Rgba.Hex(0x1C1C1E) : Rgba.Hex(0xF2F2F7);
        }
        else
        {
            // The own look may be null. Each own?.X then falls back to a value derived from the
            // seeds.
            var own = skin.OwnLook?.Pick(dark);
            t.Page = own?.Page ?? Chrome(seeds, dark);
            t.Label = ink.Alpha(0.94);
            t.Label2 = ThemeMath.Readable(own?.Subtle ?? ink.Alpha(0.74), ink.Alpha(0.94), t.Page);
            t.Label3 = own?.Muted ?? ink.Alpha(0.36);
            t.Tint = dark ? seeds.Brand.RaisingL(57) : seeds.Brand;
            // This reads Tint and Page, so it must come after both are set.
            t.TintText = ThemeMath.Readable(t.Tint, t.Label, t.Page);
            t.Grouped = seeds.SidebarBackground ?? seeds.Background;
            // This reads the final Page, so it must follow the Page assignment.
            t.CodeText = dark ? ink.Mix(72, t.Page) : ink;
            // The card ground: the page itself lifted toward the ink.
            var card = t.Page.Mix(dark ? 91 : 95, ink);
            t.GroupedCard = card;
            t.Lifted = dark ? card : t.Page.Mix(40, Rgba.White);
            t.Editor = card;
            t.Elevated = card;
            t.CellPressed = t.Page.Mix(dark ? 83 : 88, ink);
            t.BotBubble = t.Page.Mix(dark ? 87 : 91, ink);
            // The prompt card takes the bot bubble's colour when the label reads on it;
            // otherwise it gets its own lifted card.
            var readable = t.Label.Over(t.BotBubble);
            // The label is composited over the bubble first because it carries alpha 0.94. 4.5 is
            // the WCAG AA ratio for body text.
            t.PromptCard = readable.Contrast(t.BotBubble) >= 4.5
                ? t.BotBubble
                : LiftedCard(t.Page, ink, t.Label, dark, contrast: false);
            t.PromptEdge = ink.Alpha(dark ? 0.16 : 0.14);
            if (dark)
            {
                // In dark, both code fills are the same opaque mix. In light, CodeFill keeps the
                // translucent base value and CodeFillOnBubble is its composite over the bot
                // bubble.
                t.CodeFill = t.Page.Mix(95, ink);
                t.CodeFillOnBubble = t.CodeFill;
            }
            else
            {
                t.CodeFillOnBubble = t.CodeFill.Over(t.BotBubble);
            }

            // Paint runs after the seed-derived values so the skin's own tones replace them.
            if (own != null)
            {
                Paint(t, own, ink);
                t.OwnLook = own;
                if (own.ChosenRow is { } row)
                {
                    t.RowAccent = row;
                }
            }
        }

        t.OnTint = t.Tint.LabL >= 60 ? Rgba.Black : Rgba.White;
        // This is read again because the "ios" branch never picks an own look. Any skin with one,
        // "ios" included, takes its bubble from it.
        var o = skin.OwnLook?.Pick(dark);
        if (o != null)
        {
            t.MeBubble = o.MeBubble;
            t.MeText = t.Label;
            // The time stamp needs only 3:1, measured against the bubble composited over the page.
            t.MeTime = ThemeMath.Readable(o.Subtle, t.Label, o.MeBubble.Over(t.Page), ratio: 3);
        }
        else
        {
            // The dark bubble is the tint mixed at 75 with black.
            t.MeBubble = dark ? t.Tint.Mix(75, Rgba.Black) : t.Tint;
            // A bubble that already clears 3:1 under white text is darkened toward black,
            // in steps, until the white glyph reaches 4.5:1.
            if (skin.Id != "ios" && Rgba.White.Contrast(t.MeBubble.Over(t.Page)) >= 3)
            {
                var start = t.MeBubble;
                var mix = 100.0;
                // The mix starts at 100 and drops by 2 before each try, so there are at most 20
                // tries and the last is 60. If 4.5 is still not reached, the bubble stays at the
                // 60 mix.
                while (mix > 60 && Rgba.White.Contrast(t.MeBubble.Over(t.Page)) < 4.5)
                {
                    mix -= 2;
                    t.MeBubble = start.Mix(mix, Rgba.Black);
                }
            }

            var meInk = t.MeBubble.Over(t.Page);
            // "ios" always gets white. Otherwise white wins if it reaches 4.5 or beats black, and
            // black is used only when both tests fail.
            t.MeText = Rgba.White.Contrast(meInk) >= 4.5 || skin.Id == "ios"
                || Rgba.White.Contrast(meInk) >= Rgba.Black.Contrast(meInk)
                ? Rgba.White
                : Rgba.Black;
            t.MeTime = t.MeText.Alpha(dark ? 0.88 : 0.85);
        }

        // These run for every non-quavavan iOS skin after both bubble paths, so they see the final
        // Page, Fill2, Grouped and Label3.
        t.StatusWorking = dark ? t.Label : t.TintText;
        t.Fill2OnPage = t.Fill2.Over(t.Page);
        t.Sidebar = t.Grouped;
        t.TabIdle = t.Label3;
        return t;
    }

    /// Overlays the skin's own named tones onto the token set.
    private static void Paint(ThemeTokens t, SkinOwnLook own, Rgba ink)
    {
        t.GroupedCard = own.Card;
        t.Lifted = own.Card;
        t.Editor = own.Card;
        t.Elevated = own.Card;
        t.BotBubble = own.Reply ?? own.Card;
        t.PromptCard = own.Card;
        t.PromptEdge = own.Separator;
        t.CellPressed = own.Pressed;
        t.CodeFill = own.CodeFill;
        t.CodeFillOnBubble = own.CodeFill;
        t.CodeText = ink;
        // FillAlphas must hold at least four entries. A shorter array throws here.
        t.Fill1 = own.Grey.Alpha(own.FillAlphas[0]);
        t.Fill2 = own.Grey.Alpha(own.FillAlphas[1]);
        t.Fill3 = own.Grey.Alpha(own.FillAlphas[2]);
        t.Fill4 = own.Grey.Alpha(own.FillAlphas[3]);
        t.SearchFill = own.Grey.Alpha(0.12);
        t.Separator = own.Separator;
        t.Muted = own.Muted;
    }

    // ----- The Desktop look -----

    /// <summary>
    /// The Desktop look: the base table repainted from the skin's seeds, with a
    /// high-contrast variant.
    /// </summary>
    public static ThemeTokens Desktop(SkinSeeds seeds, bool dark, bool contrast)
    {
        var t = Base(dark);
        var ink = seeds.Foreground;
        var accent = seeds.Brand;
        // The accent is mixed with the ink faded by inkShare. For example, Tinted(24, 10) pairs
        // share 24 with ink faded by 10.
        Rgba Tinted(double accentShare, double inkShare) => accent.Mix(accentShare, ink.Faded(inkShare));

        // This fixed page only grounds the card, popover and bubble mixes. The token Page becomes
        // the chrome.
        var page = dark ? Rgba.Hex(0x161618) : Rgba.Hex(0xFCFCFC);
        var cardRecipe = seeds.Card.Mix(dark ? 38 : 22, page);
        var chrome = Chrome(seeds, dark);
        var popover = seeds.Popover.Mix(dark ? 46 : 28, page);
        var sidebar = seeds.SidebarBackground ?? seeds.Background;
        var label1 = ink.Alpha(0.94);
        var label2Raw = ink.Alpha(0.74);
        var label3 = ink.Alpha(0.54);
        var label4 = ink.Alpha(0.36);
        var stroke1 = Tinted(24, 10);
        var stroke2 = Tinted(16, 7);
        var stroke3 = Tinted(10, 5);
        var fill1 = Tinted(5, 4);
        var fill2 = Tinted(8, 5);
        var fill4 = Tinted(4, 4);
        var fillCell = Tinted(8, 5);
        var bubble = (seeds.UserBubble ?? seeds.Popover).Mix(dark ? 46 : 0, page);
        var bubbleR = seeds.UserBubbleBorder ?? seeds.Border;
        // The tint and the tertiary label are made legible against the chrome, not against this
        // page.
        var tint = ThemeMath.Legible(accent, label1, chrome);
        var textTertiary = ThemeMath.Legible(label2Raw, label1, chrome);

        var softLabel = label3;
        var separator = stroke2;
        var composerBorder = stroke1;
        var tabIdle = label3;
        // The high-contrast variant replaces the strokes with faded label ink and re-derives the
        // fills in Oklab against the chrome.
        if (contrast)
        {
            stroke1 = label1.Faded(18);
            stroke2 = label1.Faded(13);
            stroke3 = label1.Faded(10);
            separator = stroke3;
            textTertiary = textTertiary.MixOklab(65, label1);
            softLabel = label3.MixOklab(70, label1);
            var chromeInk = label1.Over(chrome);
            // The card recipe feeds BotBubble, CodeFill, Editor, GroupedCard, Lifted and Fill4, so
            // all of them change with contrast.
            cardRecipe = chromeInk.MixOklab(dark ? 10 : 5, chrome);
            fill4 = cardRecipe;
            fill1 = chromeInk.MixOklab(12, chrome);
            fillCell = accent.MixOklab(dark ? 22 : 14, chrome);
            bubble = accent.MixOklab(dark ? 28 : 13, chrome);
            bubbleR = accent.MixOklab(dark ? 75 : 65, chrome);
            composerBorder = label1.Faded(50);
            tabIdle = textTertiary;
        }

        t.Page = chrome;
        t.Label = label1;
        t.Label2 = textTertiary;
        t.Label3 = softLabel;
        t.Tint = tint;
        t.TintText = tint;
        // The tint is composited over the chrome before L* is tested, since it may be translucent.
        t.OnTint = tint.Over(chrome).LabL >= 60 ? Rgba.Black : Rgba.White;
        t.Separator = separator;
        t.Fill1 = fill1;
        t.Fill2 = fill2;
        t.Fill3 = fill2;
        t.Fill4 = fill4;
        t.Fill2OnPage = fill2.Over(chrome);
        t.CellPressed = fillCell.Over(chrome);
        t.GroupedCard = cardRecipe;
        t.Lifted = cardRecipe;
        t.SearchFill = fill2;
        t.Muted = label4.Over(chrome);
        t.BotBubble = cardRecipe;
        t.PromptCard = LiftedCard(chrome, ink, label1, dark, contrast);
        t.PromptEdge = contrast ? stroke1 : stroke2;
        t.SoftReply = contrast;
        // The bubble is composited over chrome over white so the contrast tests see an opaque
        // ground.
        var bubbleGround = bubble.Over(chrome.Over(Rgba.White));
        var userFont = Rgba.White.Contrast(bubbleGround) >= Rgba.Black.Contrast(bubbleGround)
            ? Rgba.White : Rgba.Black;
        var bubbleText = label1;
        // This tries mixes 100, 90 … 0, which is 11 steps. If none reaches 4.5, the text stays at
        // the mix of 0.
        for (var mix = 100.0; mix >= 0; mix -= 10)
        {
            bubbleText = label1.MixOklab(mix, userFont);
            if (bubbleText.Over(bubbleGround).Contrast(bubbleGround) >= 4.5)
            {
                break;
            }
        }

        t.MeBubble = bubble;
        t.MeText = bubbleText;
        t.MeTime = label3;
        t.CodeFill = cardRecipe;
        t.CodeFillOnBubble = cardRecipe;
        t.CodeText = ink.Alpha(0.86).Over(cardRecipe);
        t.Grouped = chrome;
        t.StatusWorking = dark ? label1 : tint;
        t.Editor = cardRecipe;
        t.Elevated = popover;
        t.Sidebar = sidebar;
        t.StrokePrimary = stroke1;
        t.StrokeSecondary = stroke2;
        t.StrokeTertiary = stroke3;
        t.MeBorder = bubbleR;
        t.ComposerBorder = composerBorder;
        t.ComposerGlyph = softLabel;
        t.Caret = label1;
        t.TabIdle = tabIdle;
        // The base status colours are adjusted against the chrome the desktop look actually
        // paints.
        t.Red = ThemeMath.Readable(t.Red, label1, chrome);
        t.Orange = ThemeMath.Readable(t.Orange, label1, chrome);
        t.Green = ThemeMath.Readable(t.Green, label1, chrome);
        return t;
    }

    /// <summary>
    /// A card lifted off the page: the page is mixed toward the ink, one step at a time,
    /// until the label clears 4.5:1 on it or the last step is reached. A light page still
    /// darker than near-white lifts toward white first when that is visibly different.
    /// </summary>
    public static Rgba LiftedCard(Rgba page, Rgba ink, Rgba label, bool dark, bool contrast)
    {
        // The page is composited over white so a translucent page is tested as an opaque colour.
        var s = page.Over(Rgba.White);
        if (dark)
        {
            // Dark starts at 92, or 89 with contrast, and climbs by 1 to at most 98, which is 6 or
            // 9 steps.
            var lifted = contrast ? 89.0 : 92.0;
            var card = s.Mix(lifted, ink);
            while (lifted < 98.0 && label.Over(card).Contrast(card) < 4.5)
            {
                lifted += 1;
                card = s.Mix(lifted, ink);
            }

            return card;
        }

        // A light page below L* 97.5 takes the white mix if it differs by at least 2.2 in Lab
        // distance. That path skips the 4.5 check.
        if (s.LabL < 97.5)
        {
            var wOver = Rgba.White.Mix(85, s);
            if (wOver.LabDistance(s) >= 2.2)
            {
                return wOver;
            }
        }

        // Light starts at 95, or 93 with contrast, and climbs by 1 to at most 99.
        var mix = contrast ? 93.0 : 95.0;
        var c = s.Mix(mix, ink);
        while (mix < 99.0 && label.Over(c).Contrast(c) < 4.5)
        {
            mix += 1;
            c = s.Mix(mix, ink);
        }

        return c;
    }
}
