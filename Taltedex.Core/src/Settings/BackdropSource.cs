using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Settings;

// Backdrop model, catalog, and color math — the portable half of the cross-platform
// backdrop system.

/// <summary>What a key (app or chat) shows behind the conversation. <c>Preset</c> covers both the
/// solid colors and the classic gradients.</summary>
public abstract record BackdropSource
{
    public sealed record Preset(string Id) : BackdropSource;
    public sealed record CustomColor(uint Hex) : BackdropSource;
    public sealed record Photo(string FileName) : BackdropSource;

    /// <summary>The Blur switch locks off for anything that resolves to a solid backdrop
    /// (blur-before-dim on a flat fill reads as a milky wash). Unknown preset ids are not
    /// treated as solid.</summary>
    public bool IsSolid => this is CustomColor || this is Preset p && (BackdropCatalog.Find(p.Id)?.IsSolid ?? false);
}

/// <summary>The shared backdrop catalog.</summary>
public static class BackdropCatalog
{
    /// <summary>Studio Matte: one muted quiet hex per family.</summary>
    public static readonly IReadOnlyList<BackdropPresetInfo> Solids =
    [
        new("solidStone", "Stone", BackdropGroup.Solids, 0xDCD6CB, 0x312F2B, 0, 0),
        new("solidGraphite", "Graphite", BackdropGroup.Solids, 0xBDC2CA, 0x23272F, 0, 0),
        new("solidSlate", "Slate", BackdropGroup.Solids, 0xAEC1D2, 0x223447, 0, 0),
        new("solidCobalt", "Cobalt", BackdropGroup.Solids, 0x8AB0EA, 0x1B3669, 0, 0),
        new("solidSpruce", "Spruce", BackdropGroup.Solids, 0x8CC2BC, 0x143F40, 0, 0),
        new("solidSage", "Sage", BackdropGroup.Solids, 0xA5C59F, 0x203E2C, 0, 0),
        new("solidSand", "Sand", BackdropGroup.Solids, 0xE3C692, 0x47361E, 0, 0),
        new("solidTerracotta", "Terracotta", BackdropGroup.Solids, 0xDC9C84, 0x502920, 0, 0),
        new("solidRosewood", "Rosewood", BackdropGroup.Solids, 0xE0AEBA, 0x4A2434, 0, 0),
        new("solidPlum", "Plum", BackdropGroup.Solids, 0xBFAEDE, 0x322450, 0, 0),
        new("solidTint", "Theme Tint", BackdropGroup.Solids, 0x8AB0EA, 0x1B3669, 0, 0),
    ];

    public static readonly IReadOnlyList<BackdropPresetInfo> Classic =
    [
        new("aurora", "Aurora", BackdropGroup.Classic, 0xCFE8F3, 0x10253A, 0xC6EBD8, 0x1A4B4F),
        new("sunset", "Sunset", BackdropGroup.Classic, 0xFAD7C5, 0x3A1E2B, 0xF4B5C8, 0x592C3A),
        new("ocean", "Ocean", BackdropGroup.Classic, 0xC7E0F4, 0x0F253E, 0xA4D4E6, 0x16415E),
        new("meadow", "Meadow", BackdropGroup.Classic, 0xD3E8CF, 0x183123, 0xE5EED1, 0x284733),
        new("blossom", "Blossom", BackdropGroup.Classic, 0xF5D6E3, 0x3A1D2D, 0xEAD4F2, 0x4A2744),
        new("dunes", "Dunes", BackdropGroup.Classic, 0xEFE0C8, 0x382A1E, 0xE3C7A3, 0x4F3A26),
        new("nebula", "Nebula", BackdropGroup.Classic, 0xDDD4F0, 0x1E1736, 0xC6D2F5, 0x332259),
        new("paper", "Paper", BackdropGroup.Classic, 0xF3EEE4, 0x282623, 0xEAE2D3, 0x33302C),
        new("contours", "Contours", BackdropGroup.Classic, 0xDCE3E8, 0x1E252B, 0xCBD5DC, 0x2A343D),
        new("glow", "Theme Glow", BackdropGroup.Classic, 0xD5E2FA, 0x18253E, 0xE6EEFD, 0x223659),
    ];

    /// <summary>
    /// Find returns the first match, so the order of Classic and Solids only matters if an id is
    /// ever duplicated across the two lists.
    /// </summary>
    public static readonly IReadOnlyList<BackdropPresetInfo> All = [.. Classic, .. Solids];

    /// <summary>
    /// Null, empty and unknown ids all give null, and the match is exact and case-sensitive.
    /// Callers such as IsSolid and Load therefore treat a stale id as "no preset".
    /// </summary>
    public static BackdropPresetInfo? Find(string? id)
        => string.IsNullOrEmpty(id) ? null : All.FirstOrDefault(p => p.Id == id);

    /// <summary>The full-strength solid base color for a source (custom = the color itself,
    /// theme-adapted; presets map through their authored hex). Anything else falls back to
    /// Stone (light) or Graphite (dark).</summary>
    public static Rgba ResolveSolidBase(BackdropSource source, bool dark, Rgba themeTint) => source switch
    {
        BackdropSource.CustomColor c => OkLabSolidAdapt.Adapt(Rgba.Hex(c.Hex), dark),
        BackdropSource.Preset p when p.Id == "solidTint" => OkLabSolidAdapt.Adapt(themeTint, dark, isTint: true),
        BackdropSource.Preset p when Find(p.Id) is { } info =>
            // Matte swatches are authored for their single theme: light value,
            // or the dedicated dark value.
            Rgba.Hex(dark ? info.DarkHex : info.LightHex),
        _ => dark ? Rgba.Hex(0x23272F) : Rgba.Hex(0xDCD6CB),
    };

    /// <summary>Studio-Matte stops: breath → resolved solid → bevel. Deterministic and
    /// theme-explicit.</summary>
    public static (Rgba Start, Rgba Mid, Rgba End) StudioMatteStops(Rgba baseColor, bool dark)
    {
        // Each channel moves a fixed fraction toward the target. In light mode a channel at 0.5
        // gives a start of 0.5 + 0.5 × 0.24 = 0.62. The end leans 8% toward a cool near-black in
        // light mode and 22% toward black in dark mode.
        var start = Lerp(baseColor, Rgba.White, dark ? 0.08 : 0.24);
        var bevel = dark ? Rgba.Black : Rgba.Hex(0x12161E);
        var end = Lerp(baseColor, bevel, dark ? 0.22 : 0.08);
        return (start, baseColor, end);
    }

    private static Rgba Lerp(Rgba a, Rgba b, double t)
    {
        // The clamp keeps every result between a and b, so a stray t can't push a channel outside
        // the two inputs.
        t = Math.Clamp(t, 0, 1);
        return new(
            a.R + ((b.R - a.R) * t),
            a.G + ((b.G - a.G) * t),
            a.B + ((b.B - a.B) * t));
    }
}

/// <summary>OKLab gamut mapping and the per-theme solid adaptation: translate the authored
/// chroma (L,a,b) into the theme's luminance by chroma-limited gamut mapping, preserving
/// hue and reducing chroma only as far as the RGB cube requires.</summary>
public static class OkLabSolidAdapt
{
    /// <summary>
    /// This is the sRGB transfer curve from linear to encoded. The clamp removes the small
    /// overshoot that Fits tolerates.
    /// </summary>
    private static double ToGamma(double v) =>
        Math.Clamp(v <= 0.0031308 ? 12.92 * v : 1.055 * Math.Pow(v, 1.0 / 2.4) - 0.055, 0, 1);

    /// <summary>
    /// This is the OKLab inverse: cube the LMS values, then apply the linear-sRGB matrix. The
    /// results may fall outside 0-1 when the colour is out of gamut.
    /// </summary>
    private static (double R, double G, double B) OklabToLinear(double L, double a, double b)
    {
        var l_ = Math.Pow(L + (0.3963377774 * a) + (0.2158037573 * b), 3);
        var m_ = Math.Pow(L - (0.1055613458 * a) - (0.0638541728 * b), 3);
        var s_ = Math.Pow(L - (0.0894841775 * a) - (1.2914855480 * b), 3);
        return (
            (4.0767416621 * l_) - (3.3077115913 * m_) + (0.2309699292 * s_),
            (-1.2684380046 * l_) + (2.6097574011 * m_) - (0.3413193965 * s_),
            (-0.0041960863 * l_) - (0.7034186147 * m_) + (1.7076147010 * s_));
    }

    /// <summary>A true OKLab colour mapped into sRGB; chroma is reduced only as far as
    /// needed to stay physical. This rescues saturated palette colours in the other
    /// colour space without shifting their luminance or hue.</summary>
    public static Rgba FromOklabInGamut(double L, double a, double b)
    {
        // Fits scales only a and b, which keeps L and the hue angle fixed. The 0.0005 tolerance
        // absorbs float error at the cube faces.
        bool Fits(double m)
        {
            var (r, g, bl) = OklabToLinear(L, a * m, b * m);
            const double eps = 0.0005;
            return r >= -eps && g >= -eps && bl >= -eps && r <= 1 + eps && g <= 1 + eps && bl <= 1 + eps;
        }
        // Fits reads L when it runs, so this clamp must come before the first Fits call.
        L = Math.Clamp(L, 0, 1);
        var chroma = 1.0; // full authored chroma when the cube permits
        if (!Fits(1.0))
        {
            var lo = 0.0; var hi = 1.0;
            // Fourteen halvings narrow the chroma factor to within 2^-14 (about 0.00006). Taking
            // lo keeps the last factor that fitted. If none did, lo is 0, a grey, which is always
            // in gamut for L in 0-1.
            for (var i = 0; i < 14; i++)
            {
                var mid = (lo + hi) / 2;
                if (Fits(mid)) lo = mid; else hi = mid;
            }
            chroma = lo;
        }
        var (r0, g0, b0) = OklabToLinear(L, a * chroma, b * chroma);
        return new Rgba(ToGamma(r0), ToGamma(g0), ToGamma(b0));
    }

    public static Rgba Adapt(Rgba input, bool dark, bool isTint = false)
    {
        var (okL, a, b) = input.Oklab;
        var C = Math.Sqrt((a * a) + (b * b));
        var tL = Math.Clamp(okL, 0, 1);
        // Target lightness depends only on the input's lightness, so the input's hue and chroma
        // never shift it. In dark mode a tL of 0.5 gives 0.16 + 0.22 × 0.5^0.45 ≈ 0.32, and the
        // range is 0.16-0.38. In light mode it gives 0.72 + 0.16 × 0.5 = 0.80, and the range is
        // 0.72-0.88. The tint ignores the input lightness entirely.
        var L = dark
            ? (isTint ? 0.33 : 0.16 + (0.22 * Math.Pow(tL, 0.45)))   // dark: near-black, ordered by luminance
            : (isTint ? 0.78 : 0.72 + (0.16 * tL));                 // light: high-key, ordered by luminance
        // Max-chroma cap: visible hue personality, never above the source's chroma.
        var chromaCap = isTint ? 0.085 : 0.092;
        var newC = Math.Min(C, chromaCap);
        double newA;
        double newB;
        // Below this chroma the hue is undefined and dividing by C would amplify noise, so a
        // near-grey input stays grey.
        if (C > 1e-4)
        {
            // Dividing by C and multiplying by newC rescales chroma while keeping the hue angle.
            newA = a / C * newC;
            newB = b / C * newC;
        }
        else
        {
            newA = 0;
            newB = 0;
        }
        return FromOklabInGamut(L, newA, newB);
    }
}

/// <summary>The backdrop settings of one place (app or chats); dim is a percent in 0-80.</summary>
public sealed record BackdropState(
    BackdropPlace Place,
    BackdropSource? Source,
    int Dim,                  // percent 0-80: 45 app, 30 chats
    bool Blur,
    bool SameAsApp,           // chats follow the app; ignored for the app place
    bool Cards)               // app options only
{
    public const int MinDim = 0;
    public const int MaxDim = 80;

    /// <summary>
    /// SetDim stores nothing when the value equals this default. Changing these numbers therefore
    /// also moves every user who never picked a dim.
    /// </summary>
    public static int DefaultDim(BackdropPlace place) => place == BackdropPlace.App ? 45 : 30;

    /// <summary>The source a key actually shows: Same as App resolves through the app state.</summary>
    public BackdropSource? EffectiveSource(BackdropState? appState) =>
        Place == BackdropPlace.Chats && SameAsApp ? appState?.Source : Source;

    /// <summary>Solid backdrops lock the Blur switch off (blur-before-dim turns a flat fill
    /// into a milky wash); <c>Blur</c> is retained underneath so switching back restores it.</summary>
    public bool EffectiveIsSolid(BackdropState? appState) => EffectiveSource(appState)?.IsSolid ?? false;
    /// <summary>
    /// An inherited solid source also disables blur, because EffectiveSource follows the app for
    /// chats.
    /// </summary>
    public bool EffectiveBlur(BackdropState? appState) => Blur && !EffectiveIsSolid(appState);

    /// <summary>One-line status for a place.</summary>
    public string Summary(BackdropState? appState)
    {
        // A chats place that follows the app reads "None" when the app itself has no source.
        if (Place == BackdropPlace.Chats && SameAsApp) return appState?.Source is not null ? "Same as App" : "None";
        return Source switch
        {
            BackdropSource.Preset { Id: var id } => BackdropCatalog.Find(id)?.Label ?? id,
            BackdropSource.CustomColor c => BackdropPrefs.HexString(c.Hex),
            BackdropSource.Photo => "Your Photo",
            _ => "None",
        };
    }
}

/// <summary>Backdrop preference reads and writes.</summary>
public sealed class BackdropPrefs(IPreferences prefs)
{
    /// <summary>Invoked on every set.</summary>
    public static event Action? Changed;

    public const string Target = "backgrounds";
    public const string Title = "Backgrounds";

    private readonly IPreferences _prefs = prefs;

    /// <summary>
    /// Both places use the same key suffixes and differ only in this prefix.
    /// </summary>
    private static string Prefix(BackdropPlace place) => place == BackdropPlace.App ? "hqn.appBackground" : "hqn.chatBackground";

    /// <summary>The canonical form "#RRGGBB" or "RRGGBB" → 0xRRGGBB, case-insensitive; null otherwise.</summary>
    public static uint? ParseHex(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var s = value.Trim();
        if (s.StartsWith('#')) s = s[1..];
        // Requiring exactly six characters rejects shorthand like "FFF" and eight-digit ARGB
        // values. With six hex digits the mask changes nothing.
        return s.Length == 6 && uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex)
            ? hex & 0xFFFFFF
            : null;
    }

    /// <summary>0xRRGGBB → "#RRGGBB".</summary>
    public static string HexString(uint hex) => $"#{hex & 0xFFFFFF:X6}";

    /// <summary>
    /// Parses a raw dim preference value (a stored pref string or an <c>x-set</c> request value):
    /// a finite number, rounded ties-away-from-zero to integer percent, into 0-80. A missing,
    /// non-numeric, non-finite, or out-of-range value falls back to the per-place default.
    /// </summary>
    public static int ClampedDim(string? raw, BackdropPlace place)
    {
        // The Float style accepts exponents, and "NaN" or "Infinity" parse but fail the finite
        // check. For example "45.5" gives 46 and "-0.4" gives 0. "80.5" rounds to 81, which is out
        // of range, so it falls back to the default rather than clamping to 80.
        if (raw is null || !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            return BackdropState.DefaultDim(place);
        var rounded = Math.Round(number, MidpointRounding.AwayFromZero);
        if (!double.IsFinite(rounded) || rounded < BackdropState.MinDim || rounded > BackdropState.MaxDim)
            return BackdropState.DefaultDim(place);
        return (int)rounded;
    }

    public BackdropState Load(BackdropPlace place)
    {
        var prefix = Prefix(place);
        // If several source keys are stored, a photo wins, then a known preset, then a custom
        // colour. A preset id missing from the catalog is skipped.
        var photo = _prefs.Get(prefix + ".photo");
        var preset = _prefs.Get(prefix + ".preset");
        var custom = ParseHex(_prefs.Get(prefix + ".color"));
        BackdropSource? source =
            !string.IsNullOrEmpty(photo) ? new BackdropSource.Photo(photo) :
            BackdropCatalog.Find(preset) is not null ? new BackdropSource.Preset(preset!) :
            custom is { } hex ? new BackdropSource.CustomColor(hex) : null;
        var dim = ClampedDim(_prefs.Get(prefix + ".dim"), place);
        // Reads go through the shared clamp too, so no code path must re-check for larger values.
        var blur = _prefs.Get(prefix + ".blur") == "true";
        var cards = place == BackdropPlace.App && _prefs.Get(prefix + ".cards") == "true";
        // When the flag was never stored, chats follow the app only if they have no source of
        // their own. The app place always ends up false.
        var sameAsApp = _prefs.Get(prefix + ".sameAsApp") is { } raw ? raw == "true" : source is null;
        return new BackdropState(place, source, dim, blur, place == BackdropPlace.Chats && sameAsApp, cards);
    }

    /// <summary>
    /// The other two source keys are cleared so Load's precedence can't revive an older choice.
    /// Picking a source for chats also turns off Same as App.
    /// </summary>
    public void SetPreset(BackdropPlace place, string presetId)
    {
        var prefix = Prefix(place);
        _prefs.Set(prefix + ".preset", presetId);
        _prefs.Set(prefix + ".photo", null);
        _prefs.Set(prefix + ".color", null);
        if (place == BackdropPlace.Chats) _prefs.Set(prefix + ".sameAsApp", "false");
        Changed?.Invoke();
    }

    public void SetCustomColor(BackdropPlace place, uint hex)
    {
        var prefix = Prefix(place);
        _prefs.Set(prefix + ".color", HexString(hex));
        _prefs.Set(prefix + ".preset", null);
        _prefs.Set(prefix + ".photo", null);
        if (place == BackdropPlace.Chats) _prefs.Set(prefix + ".sameAsApp", "false");
        Changed?.Invoke();
    }

    public void SetPhoto(BackdropPlace place, string fileName)
    {
        var prefix = Prefix(place);
        _prefs.Set(prefix + ".photo", fileName);
        _prefs.Set(prefix + ".preset", null);
        _prefs.Set(prefix + ".color", null);
        if (place == BackdropPlace.Chats) _prefs.Set(prefix + ".sameAsApp", "false");
        Changed?.Invoke();
    }

    public void Clear(BackdropPlace place)
    {
        var prefix = Prefix(place);
        _prefs.Set(prefix + ".preset", null);
        _prefs.Set(prefix + ".photo", null);
        _prefs.Set(prefix + ".color", null);
        // Writing "false" rather than removing the key makes chats show nothing instead of falling
        // back to following the app.
        if (place == BackdropPlace.Chats) _prefs.Set(prefix + ".sameAsApp", "false");
        Changed?.Invoke();
    }

    public void SetSameAsApp(bool on)
    {
        _prefs.Set(Prefix(BackdropPlace.Chats) + ".sameAsApp", on ? "true" : "false");
        Changed?.Invoke();
    }

    public void SetDim(BackdropPlace place, int percent)
    {
        // Unlike ClampedDim, this clamps out-of-range input to the nearest bound rather than
        // resetting to the default.
        var clamped = Math.Clamp(percent, BackdropState.MinDim, BackdropState.MaxDim);
        _prefs.Set(
            Prefix(place) + ".dim",
            clamped == BackdropState.DefaultDim(place) ? null : clamped.ToString(CultureInfo.InvariantCulture));
        Changed?.Invoke();
    }

    public void SetBlur(BackdropPlace place, bool on)
    {
        // Off is stored as a removed key, which Load reads as false.
        _prefs.Set(Prefix(place) + ".blur", on ? "true" : null);
        Changed?.Invoke();
    }

    public void SetCards(bool on)
    {
        _prefs.Set(Prefix(BackdropPlace.App) + ".cards", on ? "true" : null);
        Changed?.Invoke();
    }

    public void Reset(BackdropPlace place)
    {
        var prefix = Prefix(place);
        // Removing sameAsApp and every source key makes chats follow the app again, through Load's
        // default.
        foreach (var key in new[] { ".photo", ".preset", ".color", ".dim", ".blur", ".sameAsApp", ".cards", ".cardStyle" })
            _prefs.Set(prefix + key, null);
        Changed?.Invoke();
    }
}
