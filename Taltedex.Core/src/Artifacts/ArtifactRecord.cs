using System.Text.Json.Nodes;

namespace Taltedex.Core.Artifacts;

/// <summary>
/// One artifact a chat produced: its kind, the value it stands for (a path on the gateway's
/// machine, a web address or a <c>data:</c> URL), the label a tile shows, and the session it was
/// found in. <see cref="Timestamp"/> is the message's time in Unix milliseconds.
/// </summary>
public sealed record ArtifactRecord(
    ArtifactKind Kind,
    string Value,
    string Label,
    string? Profile,
    string SessionId,
    string SessionTitle,
    double Timestamp)
{
    /// <summary>How many times the chats showed this artifact; <see cref="ArtifactCollector.Unique"/>
    /// counts them.</summary>
    public int Repeats { get; init; } = 1;

    /// <summary>The tile's repeat mark ("×3"), or null for an artifact shown once.</summary>
    public string? RepeatBadge => Repeats > 1 ? $"×{Repeats}" : null;

    /// <summary>The repeat mark as spoken, or null for an artifact shown once.</summary>
    public string? RepeatSpoken => Repeats > 1 ? $"shared {Repeats} times" : null;

    /// <summary>The artifact's identity: its session scope, kind and value.</summary>
    public string Id => ArtifactIndex.Key(Profile ?? "", SessionId) + "\u001F" + Kind.Raw() + "\u001F" + Value;

    public JsonObject ToJson()
    {
        var o = new JsonObject
        {
            ["kind"] = Kind.Raw(),
            ["value"] = Value,
            ["label"] = Label,
            ["sessionId"] = SessionId,
            ["sessionTitle"] = SessionTitle,
            ["timestamp"] = Timestamp,
        };
        if (Profile is not null) o["profile"] = Profile;
        return o;
    }

    /// <summary>Null for a node without a known kind, a value or a session.</summary>
    public static ArtifactRecord? FromJson(JsonNode? n)
    {
        if (n is not JsonObject
            || ArtifactKinds.Parse(J.Str(n, "kind") ?? "") is not { } kind
            || J.Str(n, "value") is not { Length: > 0 } value
            || J.Str(n, "sessionId") is not { Length: > 0 } session)
            return null;
        // A missing label is derived again from the value.
        return new ArtifactRecord(kind, value, J.Str(n, "label") ?? ArtifactCollector.Label(value, kind),
            J.Str(n, "profile"), session, J.Str(n, "sessionTitle") ?? "", J.Num(n, "timestamp") ?? 0);
    }
}
