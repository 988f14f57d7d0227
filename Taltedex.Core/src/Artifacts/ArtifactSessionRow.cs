using System;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Artifacts;

/// <summary>
/// One session in an <c>artifacts.sessions</c> result, in the shape the host
/// emits: every field the session list knows, taken verbatim off the row.
/// </summary>
public sealed record ArtifactSessionRow
{
    // Identity and display.
    public required string Id { get; init; }
    /// <summary>The row's profile; falls back to the requested one.</summary>
    public string? Profile { get; init; }

    // Preview inputs, verbatim off the row, never pre-sliced.
    public string? Title { get; init; }
    public string? Preview { get; init; }
    public long? MessageCount { get; init; }

    // Sort key and created fallback.
    public double? LastActive { get; init; }
    public double? StartedAt { get; init; }

    /// <summary>
    /// The session's working directory, verbatim off the row.
    /// Cwd and CwdPresent let a consumer distinguish "the host served no
    /// cwd" from "the host served an empty one" rather than collapse the two.
    /// See LacksCwd.
    /// Nullable: null means the host served no cwd at all.
    /// </summary>
    public string? Cwd { get; init; }
    public bool CwdPresent { get; init; }

    /// <summary>
    /// A row with no usable id yields null.
    /// </summary>
    public static ArtifactSessionRow? FromJson(JsonNode json, string listedProfile)
    {
        var id = J.AsString(J.Get(json, "id"));
        if (string.IsNullOrEmpty(id)) return null;
        // "profile" wins over "profile_name" whenever it is a string, even an empty one. In that
        // case the requested profile is used instead.
        var profile = Str(J.Get(json, "profile")) ?? Str(J.Get(json, "profile_name"));
        string? cwd = null;
        var cwdPresent = false;
        // Presence is checked on the key itself. A "cwd" of null or a non-string value still sets
        // CwdPresent, with Cwd stored as "", so Cwd is never null when CwdPresent is true.
        if (json is JsonObject obj && obj.TryGetPropertyValue("cwd", out var cwdNode))
        {
            cwdPresent = true;
            cwd = Str(cwdNode) ?? "";
        }
        // message_count is cast to long, so 12.9 becomes 12.
        return new ArtifactSessionRow
        {
            Id = id,
            Profile = (string.IsNullOrEmpty(profile) ? null : profile) ?? listedProfile,
            Title = Str(J.Get(json, "title")),
            Preview = Str(J.Get(json, "preview")),
            MessageCount = Number(J.Get(json, "message_count")) is { } count ? (long)count : null,
            LastActive = Number(J.Get(json, "last_active")),
            StartedAt = Number(J.Get(json, "started_at")),
            Cwd = cwd,
            CwdPresent = cwdPresent,
        };
    }

    /// <summary>
    /// Only JSON strings count. A number or bool gives null.
    /// </summary>
    internal static string? Str(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    internal static double? Number(JsonNode? node)
    {
        if (node is not JsonValue v) return null;
        // The fallback reparses the JSON text in invariant culture for number values that
        // TryGetValue<double> does not convert. A numeric string such as "12" still yields null.
        if (v.TryGetValue<double>(out var d)) return d;
        return v.GetValueKind() == System.Text.Json.JsonValueKind.Number
               && double.TryParse(v.ToJsonString(), System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// The trimmed title-else-preview fallback shown under a session row,
    /// for consumers presenting their own list.
    /// </summary>
    public string DisplayTitle
    {
        get
        {
            // A whitespace-only title falls back to the preview.
            var title = Title?.Trim() ?? "";
            if (title.Length > 0) return title;
            var preview = Preview?.Trim() ?? "";
            return preview.Length == 0 ? "Untitled session" : preview;
        }
    }

    /// <summary>
    /// True when the host served the cwd key but left it empty or blank.
    /// </summary>
    public bool LacksCwd => CwdPresent && string.IsNullOrWhiteSpace(Cwd);

    /// <summary>
    /// The sort key: max of lastActive and startedAt, missing values as zero.
    /// </summary>
    public double Recency => Math.Max(LastActive ?? 0, StartedAt ?? 0);
}
