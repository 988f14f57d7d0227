namespace Taltedex.Core.Coding;

using System.Globalization;
using System.Text.Json.Nodes;

/// <summary>Which side of a diff a line number counts on: the old file's lines or the new file's.</summary>
public enum DiffLineSide { New, Old }

/// <summary>One comment on a diff line, as <see cref="DiffCommentStore"/> keeps it.</summary>
public sealed record DiffComment(
    string Id,
    string FilePath,
    DiffLineSide Side,
    int LineNumber,
    string Body,
    string Author,
    DateTimeOffset CreatedAt,
    bool Resolved)
{
    public JsonObject ToJson() => new()
    {
        ["id"] = Id,
        ["file"] = FilePath,
        ["side"] = Side == DiffLineSide.Old ? "old" : "new",
        ["line"] = LineNumber,
        ["body"] = Body,
        ["author"] = Author,
        ["created_at"] = CreatedAt.ToString("O", CultureInfo.InvariantCulture),
        ["resolved"] = Resolved,
    };

    /// <summary>Null for an entry without an id, a path, a positive line or a body.</summary>
    public static DiffComment? FromJson(JsonNode? n)
    {
        if (n is not JsonObject
            || J.Text(n, "id") is not { } id
            || J.Text(n, "file") is not { } file
            || J.Int(n, "line") is not { } line || line <= 0
            || J.Text(n, "body") is not { } body)
            return null;
        // An unreadable time sorts first rather than dropping the comment.
        var created = DateTimeOffset.TryParse(J.Str(n, "created_at"), CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var at) ? at : DateTimeOffset.MinValue;
        return new DiffComment(id, file, J.Str(n, "side") == "old" ? DiffLineSide.Old : DiffLineSide.New,
            (int)line, body, J.Text(n, "author") ?? "You", created, J.Bool(n, "resolved") ?? false);
    }
}
