using System.Text.Json.Nodes;

namespace Taltedex.Core.Insights;

/// <summary>
/// A pinned output. Keyed by <see cref="Id"/> so the same value can be pinned in many profiles
/// without collision.
/// </summary>
public sealed record TilePin
{
    /// <summary>The same value may be pinned in many profiles simultaneously without collision.</summary>
    public static string Key(string? profile, string value) =>
        string.IsNullOrWhiteSpace(profile) ? $"default\u001f{value}" : $"{profile.Trim()}\u001f{value}";

    /// <summary>
    /// Builds a pin. <paramref name="label"/> defaults to a label derived from the value.
    /// </summary>
    public static TilePin Make(TileKind kind, string value, string label,
        string profile, string sessionId = "", string sessionTitle = "", double? pinnedAt = null)
    {
        // An empty profile is stored as "default", the same fallback that Key applies.
        var p = string.IsNullOrWhiteSpace(profile) ? "default" : profile.Trim();
        return new TilePin
        {
            Id = Key(p, value),
            Kind = kind,
            Value = value,
            Label = label.Length == 0 ? TileFiles.Label(value, kind) : label,
            Profile = p,
            SessionId = sessionId,
            SessionTitle = sessionTitle,
            PinnedAt = pinnedAt ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0,
        };
    }

    public required string Id { get; init; }
    public TileKind Kind { get; init; }
    public required string Value { get; init; }
    public string Label { get; init; } = "";
    public string Profile { get; init; } = "default";
    public string SessionId { get; init; } = "";
    public string SessionTitle { get; init; } = "";
    /// <summary>
    /// Unix seconds with a millisecond fraction, so Make turns 1234 ms into 1.234.
    /// </summary>
    public double PinnedAt { get; init; }
    public TileSize? Size { get; init; }
    /// <summary>Preserves an unknown persisted size across inert edits.</summary>
    public string? RawSize { get; init; }
    public string? Page { get; init; }
    /// <summary>User-chosen display name. More specific than any file, so it wins.</summary>
    public string? Title { get; init; }
    /// <summary>A generated HTML page's own title, used before the filename fallback.</summary>
    public string? PageTitle { get; init; }
    public string? JobId { get; init; }
    public int? Version { get; init; }
    public double? ChatAt { get; init; }
    private string? ExtraJson { get; init; }
    /// <summary>
    /// With no Size set, this is the enum's default member.
    /// </summary>
    public TileSize TileSize => Size.GetValueOrDefault();

    /// <summary>
    /// The headline. Explicit user titles win. Otherwise an HTML page uses its document
    /// title; everything else keeps the filesystem fallback untouched.
    /// </summary>
    public string Name => string.IsNullOrEmpty(Title) ? AutomaticName : Title!;

    /// <summary>
    /// Links show their label verbatim, while files and images get the prettified form.
    /// </summary>
    public string AutomaticName =>
        string.IsNullOrEmpty(PageTitle)
            ? (Kind == TileKind.Link ? Label : TileNames.Pretty(Label))
            : PageTitle!;

    /// <summary>True when no user or document title overrides the filename-derived name.</summary>
    public bool NamedByFile =>
        string.IsNullOrEmpty(Title) &&
        string.IsNullOrEmpty(PageTitle) &&
        Kind != TileKind.Link;

    /// <summary>True for generated HTML pages.</summary>
    public bool IsPage => Kind == TileKind.File && TileFiles.Extension(Value) is "html" or "htm";

    /// <summary>
    /// Path Taltedex serves the file at, or null if it has no gateway URL
    /// (a link, or a <c>file://</c> of unknown host).
    /// </summary>
    public string? GatewayPath
    {
        get
        {
            // Web and data values are not served by Taltedex, so they have no path.
            if (Kind == TileKind.Link ||
                Value.StartsWith("http://") || Value.StartsWith("https://") || Value.StartsWith("data:"))
                return null;
            if (Value.StartsWith("file://"))
                return Uri.TryCreate(Value, UriKind.Absolute, out var u)
                    ? Uri.UnescapeDataString(u.AbsolutePath) : null;
            // Any other value is taken to be the served path already.
            return Value;
        }
    }

    public JsonObject ToJson()
    {
        var o = new JsonObject();
        // Unknown fields are written first so the known fields below overwrite any same-named
        // entry. The Remove calls stop an absent optional from surviving through that copy.
        TileExtraJson.ApplyTo(o, ExtraJson);
        o["id"] = Id;
        o["kind"] = Kind.ToString().ToLowerInvariant();
        o["value"] = Value;
        o["label"] = Label;
        o["profile"] = Profile;
        o["sessionId"] = SessionId;
        o["sessionTitle"] = SessionTitle;
        o["pinnedAt"] = PinnedAt;
        // A recognised size is written in its canonical form; otherwise an unrecognised raw string
        // is written back unchanged.
        if (Size is TileSize size) o["size"] = TileSizes.Raw(size);
        else if (!string.IsNullOrEmpty(RawSize)) o["size"] = RawSize;
        else o.Remove("size");
        if (Page is not null) o["page"] = Page; else o.Remove("page");
        if (Title is not null) o["title"] = Title; else o.Remove("title");
        if (PageTitle is not null) o["pageTitle"] = PageTitle; else o.Remove("pageTitle");
        if (JobId is not null) o["jobId"] = JobId; else o.Remove("jobId");
        if (Version is not null) o["version"] = Version; else o.Remove("version");
        if (ChatAt is not null) o["chatAt"] = ChatAt; else o.Remove("chatAt");
        return o;
    }

    public static TilePin? FromJson(JsonNode? n)
    {
        var value = J.Str(n, "value");
        // Entries with no value or an unrecognised kind are dropped rather than guessed.
        if (string.IsNullOrEmpty(value)) return null;
        var kind = J.Str(n, "kind") switch
        {
            "image" => TileKind.Image,
            "link" => TileKind.Link,
            "file" => TileKind.File,
            _ => (TileKind?)null,
        };
        if (kind is null) return null;
        var profile = J.Text(n, "profile") ?? "default";
        var rawSize = J.Str(n, "size");
        // RawSize is kept only when the stored size does not parse, so a recognised size is held
        // once, in Size.
        var size = TileSizes.FromRaw(rawSize);
        // A missing id is rebuilt with Key from the profile and value.
        return new TilePin
        {
            Id = J.Text(n, "id") ?? Key(profile, value),
            Kind = kind.Value, Value = value,
            Label = J.Str(n, "label") ?? TileFiles.Label(value, kind.Value),
            Profile = profile,
            SessionId = J.Str(n, "sessionId") ?? "",
            SessionTitle = J.Str(n, "sessionTitle") ?? "",
            PinnedAt = J.Num(n, "pinnedAt") ?? 0,
            Size = size, RawSize = size is null && !string.IsNullOrEmpty(rawSize) ? rawSize : null,
            Page = J.Str(n, "page"), Title = J.Str(n, "title"),
            PageTitle = J.Str(n, "pageTitle"),
            JobId = J.Str(n, "jobId"),
            Version = J.Int(n, "version") is long v ? (int)v : null,
            ChatAt = J.Num(n, "chatAt"),
            ExtraJson = TileExtraJson.Capture(n, KnownKeys),
        };
    }
    /// <summary>
    /// Every key ToJson writes belongs here. Any other key is carried through ExtraJson and written
    /// back.
    /// </summary>
    private static readonly HashSet<string> KnownKeys = new()
    {
        "id", "kind", "value", "label", "profile", "sessionId", "sessionTitle",
        "pinnedAt", "size", "page", "title", "pageTitle", "jobId", "version", "chatAt",
    };
}
