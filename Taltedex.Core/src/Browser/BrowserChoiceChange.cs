using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Browser;

/// <summary>
/// One browser transport choice — the Python browser_browse* Change variants.
/// </summary>
public abstract record BrowserChoiceChange
{
    /// <summary>
    /// The private constructor closes the hierarchy, so only the nested records can derive and a
    /// switch over them covers every choice.
    /// </summary>
    private BrowserChoiceChange() { }

    /// <summary>Python `Own` — a browser the runner launches itself.</summary>
    public sealed record Own : BrowserChoiceChange
    {
        /// <summary>The shared Own value (Python `Own()`).</summary>
        public static readonly Own Instance = new();
    }

    /// <summary>Python `Copy(source)` — the user's Chrome profile copied to a temp dir.</summary>
    /// <param name="Source">The Chrome user-data dir the profile was copied from (diagnostic).</param>
    public sealed record Copy(string Source) : BrowserChoiceChange;

    /// <summary>Python `Refresh` — re-snapshot the profile on each check.</summary>
    public sealed record Refresh : BrowserChoiceChange
    {
        /// <summary>The shared Refresh value (Python `Refresh()`).</summary>
        public static readonly Refresh Instance = new();
    }

    /// <summary>Python `Window` — show a dedicated small Chrome window.</summary>
    /// <param name="Normal">True = a normal window; false = an off-screen browser_popup window.</param>
    public sealed record Window(bool Normal) : BrowserChoiceChange;

    /// <summary>Python `TakeOver` — drive the already-open Chrome (and open a new tab per check).</summary>
    public sealed record TakeOver : BrowserChoiceChange
    {
        /// <summary>The shared TakeOver value (Python `TakeOver()`).</summary>
        public static readonly TakeOver Instance = new();
    }

    /// <summary>Python `Cloud` — a cloud browser (Browser Use).</summary>
    public sealed record Cloud : BrowserChoiceChange
    {
        /// <summary>The shared Cloud value (Python `Cloud()`).</summary>
        public static readonly Cloud Instance = new();
    }
}

/// <summary>One copyable Chrome profile (Python ChromeProfile).</summary>
public sealed record ChromeProfile(string Dir, string Name, string? Account = null)
{
    /// <summary>Python ProfileId.ProfileId = Directory (the `id` the python wire protocol carries).</summary>
    public string Id => Dir;

    /// <summary>Parses one camelCase profile object (skip-bad-entry style like the python item()); null
    /// if the node is not an object with a non-empty string dir.</summary>
    public static ChromeProfile? Parse(JsonNode? value)
    {
        // Arrays, scalars and null all give null, so the caller skips that entry.
        if (value is not JsonObject)
        {
            return null;
        }
        var dir = BrowserJson.Str(value, "dir");
        // Name falls back to dir and so is never null, while Account may stay null. For example,
        // {"dir":"Default"} gives Dir "Default", Name "Default" and Account null.
        return string.IsNullOrEmpty(dir) ? null : new ChromeProfile(dir, BrowserJson.Str(value, "name") ?? dir, BrowserJson.Str(value, "account"));
    }
}

/// <summary>
/// The toolbar Chrome-profile enumeration (Python ChromeProfiles). Python fields: supported bool 1:1;
/// browser str 1:1; profiles tuple->readonly list 1:1; reason str 1:1; python str? -> Program.
/// Parse copies the python from_json() normalization (lenient bool_field coercion + prefix(python, 300)).
/// </summary>
public sealed record ChromeProfiles(bool Supported, string? Browser, IReadOnlyList<ChromeProfile> Profiles, string? Reason, string? Program = null)
{
    /// <summary>Parses the 0.13 camelCase Chrome-profiles result (python from_json()).</summary>
    public static ChromeProfiles Parse(JsonNode? value)
    {
        // A missing or non-array "profiles" gives an empty list. Entries that fail
        // ChromeProfile.Parse are dropped without failing the whole result, and the others keep
        // their order.
        var items = value is JsonObject o && o["profiles"] is JsonArray p
            ? p.Select(ChromeProfile.Parse).OfType<ChromeProfile>().ToArray()
            : Array.Empty<ChromeProfile>();
        // A missing "supported" falls back to false. Program is read from the "python" key and
        // passed through Prefix with a limit of 300.
        return new ChromeProfiles(
            Supported: BrowserJson.Bool(value, "supported") ?? false,
            Browser: BrowserJson.Str(value, "browser"),
            Profiles: items,
            Reason: BrowserJson.Str(value, "reason"),
            Program: BrowserJson.Str(value, "python") is { } prog ? BrowserJson.Prefix(prog, 300) : null);
    }

    /// <summary>Value equality that compares the profile lists element by element.</summary>
    public bool Equals(ChromeProfiles? other) =>
        other is not null
        && Supported == other.Supported
        && Browser == other.Browser
        && Profiles.SequenceEqual(other.Profiles)
        && Reason == other.Reason
        && Program == other.Program;

    /// <summary>Hash over the scalar fields and the profile count.</summary>
    public override int GetHashCode() => HashCode.Combine(Supported, Browser, Profiles.Count, Reason, Program);
}
