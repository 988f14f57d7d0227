using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Insights;

/// The answer to a check for updates: the result and what to do about it.
public sealed record TaltedexUpdateCheck
{
    public long? Behind { get; set; }
    /// <summary>
    /// When the reply has no update_available flag, a nonzero behind count stands in for it.
    /// </summary>
    public bool UpdateAvailable { get; set; }
    public bool CanApply { get; init; }
    public string Message { get; init; }
    public string CurrentVersion { get; set; }
    public string Command { get; init; }
    public string InstallMethod { get; init; }
    public string Channel { get; init; }
    public string SourceVersion { get; init; }
    /// <summary>
    /// A true held flag becomes "held", false or empty becomes absent, and a string value is kept
    /// as it stands.
    /// </summary>
    public string Held { get; init; }
    public string RollbackTo { get; init; }
    /// <summary>
    /// Never null. Commits that parse to null are dropped.
    /// </summary>
    public IReadOnlyList<TaltedexUpdateCommit> Commits { get; init; } = Array.Empty<TaltedexUpdateCommit>();


    // An empty string is absent — `taltedex update --check --json` writes empty values, and a row is
    // kept or left out of a display (ADR 0023) by whether the value holds something.
    static string NonEmpty(string s) => string.IsNullOrEmpty(s) ? null : s;


    /// Parses the gateway's reply into an honest answer. A response that isn't a well-formed JSON body — a
    /// failed check run comes back as exactly that — gives an answer that says so in words, rather than nothing
    /// at all.
    public static TaltedexUpdateCheck Parse(JsonNode json) => new()
    {
        Behind = J.Int(json, "behind"),
        UpdateAvailable = J.Bool(json, "update_available") ?? ((J.Int(json, "behind") ?? 0) != 0),
        CanApply = J.Bool(json, "can_apply") ?? false,
        Message = NonEmpty(J.Get(json, "message") is JsonValue message && message.TryGetValue(out string s) ? s : null),
        CurrentVersion = NonEmpty(J.Str(json, "current_version")),
        Command = NonEmpty(J.Get(json, "update_command") is JsonValue command && command.TryGetValue(out string c) ? c : null),
        InstallMethod = NonEmpty(J.Get(json, "install_method") is JsonValue method && method.TryGetValue(out string m) ? m : null),
        Channel = NonEmpty(J.Get(json, "channel") is JsonValue channel && channel.TryGetValue(out string ch) ? ch : null),
        SourceVersion = NonEmpty(J.Str(json, "source_version")),
        Held = NonEmpty(J.Get(json, "held") is JsonValue held && held.TryGetValue(out bool b) ? b ? "held" : "" : J.Str(json, "held")),
        RollbackTo = NonEmpty(J.Str(json, "rollback_to")),
        Commits = [.. (J.Arr(json, "commits") ?? new JsonArray()).Select(TaltedexUpdateCommit.Parse).OfType<TaltedexUpdateCommit>()],
    };


    /// The result's whole meaning, as the tile reads it.
    public string Words
    {
        get
        {
            // With no count, the flag alone decides, and having neither means the check failed.
            if (Behind is not long b)
                return UpdateAvailable ? "Update Available" : "Couldn’t Check";
            if (b == 0 && !UpdateAvailable) return "Up to Date";
            // A positive count wins even when the flag is false, so 3 reads "3 Updates Available".
            // A zero count with the flag set reads as plain "Update Available".
            if (b > 0)
                return b == 1 ? "1 Update Available" : $"{b} Updates Available";
            return "Update Available";
        }
    }

    /// Whether Taltedex can take the update on itself.
    public bool CanUpdateNow => CanApply && UpdateAvailable;

    /// Whether the check itself could not be made or answered.
    public bool CouldNotCheck => Behind is null && !UpdateAvailable;

    /// The result, naming what is new when it can: "2026.7.16 Available · 12 changes".
    public string UpdateWords
    {
        get
        {
            // The source version is preferred over the rollback target. With neither, the plain
            // wording stands.
            if (!UpdateAvailable
                || (SourceVersion ?? RollbackTo) is not { } version)
                return Words;
            string words = TaltedexUpdateEnd.Normalized(version) + " Available";
            // A count of 1 adds "· 1 change". No count or a zero count adds nothing.
            return Behind is > 0
                ? $"{words} · {(Behind == 1 ? "1 change" : Behind + " changes")}"
                : words;
        }
    }
}
