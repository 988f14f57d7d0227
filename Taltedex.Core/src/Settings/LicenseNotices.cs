using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Settings;

// LicenseNotice stands in LicenseNotice.cs (the same record with Meta); the repeat that stood here is left out (LicenseNotices.2.cs).

/// Pure decision rules for the license viewer. The generated bundle (`licenses.json`) is
/// decoded and validated here so a corrupt asset degrades to a friendly inline row.
public static class LicenseNotices
{
    public const string PageTitle = "Open-Source Licenses";

    /// The notice for Taltedex Agent itself; it always sorts first.
    public const string First = "Taltedex Agent (Quavavan Research)";

    public static string Intro =>
        "This app is built on Taltedex Agent by Quavavan Research and the open-source software below. " +
        "Click one to read its license.";

    public const string Failure = "The licenses couldn’t load.";

    /// Test seam for the bundle's shape — the reader is the real one.
    public static IReadOnlyList<LicenseNotice>? Decode(string json)
    {
        JsonArray? array;
        // A malformed document throws JsonException and is reported as null; a valid root that
        // isn't an array also becomes null through the cast.
        try { array = JsonNode.Parse(json) as JsonArray; }
        catch (JsonException) { return null; }
        if (array is null) return null;

        var seen = new HashSet<string>();
        var notices = new List<LicenseNotice>();
        foreach (var node in array)
        {
            if (node is not JsonObject obj) continue;
            var name = Str(obj, "name");
            var text = Str(obj, "text");
            // Entries without a name or with blank text are skipped. A later entry whose name
            // matches an earlier one (case-sensitive) is dropped, so the first one wins.
            if (string.IsNullOrEmpty(name) || string.IsNullOrWhiteSpace(text) || !seen.Add(name!)) continue;
            notices.Add(new LicenseNotice(name!, Str(obj, "version") ?? "", Str(obj, "license") ?? "", text!));
        }
        // An array with no usable entries counts as a failed load, the same as bad JSON.
        if (notices.Count == 0) return null;

        var ordered = new List<LicenseNotice>();
        // The First notice leads. The rest sort by name, ignoring case.
        ordered.AddRange(notices.OrderBy(n => n.Name == First ? 0 : 1)
                                .ThenBy(n => n.Name, StringComparer.OrdinalIgnoreCase));
        return ordered.AsReadOnly();
    }

    /// <summary>
    /// A missing key, a JSON null or a non-string value all read as null, so a numeric "version"
    /// becomes "".
    /// </summary>
    static string? Str(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// What the app actually loads at runtime: the embedded bundle, decoded and checked.
    public static IReadOnlyList<LicenseNotice>? Load()
    {
        using var stream = typeof(LicenseNotices).Assembly
            .GetManifestResourceStream("Taltedex.Core.Settings.licenses.json");
        // A missing embedded resource reports failure the same way as a bad bundle.
        if (stream is null) return null;
        using var reader = new StreamReader(stream);
        return Decode(reader.ReadToEnd());
    }

    /// Reflows hard-wrapped license text into readable prose: a blank line between
    /// paragraphs. Word wrap soft-wraps the text again to whatever width the window has.
    public static string Reflow(string text)
    {
        var paragraphs = new List<string>();
        var current = new List<string>();
        // CRLF is normalized first because the trim below keeps '\r', so a blank CRLF line would
        // not count as blank.
        foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
        {
            var trimmed = line.Trim(' ', '\t');
            if (trimmed.Length == 0)
            {
                // Runs of blank lines give a single paragraph break. Example: "a\n  b\n\n\nc"
                // becomes "a b\n\nc".
                if (current.Count > 0) { paragraphs.Add(string.Join(' ', current)); current.Clear(); }
                continue;
            }
            current.Add(trimmed);
        }
        if (current.Count > 0) paragraphs.Add(string.Join(' ', current));
        return string.Join("\n\n", paragraphs);
    }
}
