namespace Taltedex.Core.Settings;

/// <summary>Contrast-driven mixes of a source color toward a text color over a page.</summary>
public static class ThemeMath
{
    /// <summary>How much of the source (percent, steps of 10) can stay while the mix still reaches
    /// 4.5:1 against the page over white; 0 when none can.</summary>
    public static int LegibleKeep(Rgba source, Rgba text, Rgba page)
    {
        // A translucent page is measured as it shows over white.
        var backdrop = page.Over(Rgba.White);
        for (int keep = 100; keep >= 0; keep -= 10)
            if (source.MixOklab(keep, text).Over(backdrop).Contrast(backdrop) >= 4.5) return keep;
        return 0;
    }
    public static Rgba Legible(Rgba source, Rgba text, Rgba page)
    {
        int keep = LegibleKeep(source, text, page);
        // At 100 the source is returned as is, skipping an OKLAB round trip that could shift its
        // channels.
        return keep == 100 ? source : source.MixOklab(keep, text);
    }
    /// <summary>The first mix (steps of 5) that reaches the ratio against the page over white;
    /// the text color when none does.</summary>
    public static Rgba Readable(Rgba source, Rgba text, Rgba page, double ratio = 4.5)
    {
        var backdrop = page.Over(Rgba.White);
        for (int keep = 100; keep >= 0; keep -= 5)
        {
            var mixed = source.MixOklab(keep, text);
            if (mixed.Over(backdrop).Contrast(backdrop) >= ratio) return mixed;
        }
        // The text is returned even when it fails the ratio itself.
        return text;
    }
}
