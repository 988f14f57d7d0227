namespace Taltedex.Core.Coding;

using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taltedex.Core.Composer;

/// <summary>
/// Store of comments on diff lines. Edits raise <see cref="Changed"/> for UI refresh.
/// Optional app preferences persistence.
/// </summary>
public sealed class DiffCommentStore
{
    private readonly IKeyValueStore? _prefs;
    private readonly string? _storageKey;
    private readonly List<DiffComment> _comments = [];
    public event Action? Changed;

    public DiffCommentStore(IKeyValueStore? prefs = null, string? storageKey = null)
    {
        _prefs = prefs;
        _storageKey = storageKey;
        // Loads before any handler can subscribe, so restored comments raise no Changed.
        Load();
    }
    public IReadOnlyList<DiffComment> All => _comments;

    public int OpenCount => _comments.Count(c => !c.Resolved);

    /// <summary>Comments on <paramref name="filePath"/>, ordered by line then creation.</summary>
    public IReadOnlyList<DiffComment> ForFile(string filePath) => _comments
        .Where(c => string.Equals(c.FilePath, filePath, StringComparison.Ordinal))
        .OrderBy(c => c.LineNumber)
        .ThenBy(c => c.CreatedAt)
        .ToList();

    /// <summary>Comments anchored to one line on one side, oldest first.</summary>
    public IReadOnlyList<DiffComment> ForLine(string filePath, DiffLineSide side, int lineNumber) => _comments
        .Where(c => string.Equals(c.FilePath, filePath, StringComparison.Ordinal)
                    && c.Side == side && c.LineNumber == lineNumber)
        .OrderBy(c => c.CreatedAt)
        .ToList();

    /// <summary>Per-file comment counts (open only by default), keyed by file path.</summary>
    public IReadOnlyDictionary<string, int> CountsByFile(bool openOnly = true)
    {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var c in _comments)
        {
            if (openOnly && c.Resolved) continue;
            // A missing path starts at 0, so each file's first comment counts as 1.
            counts[c.FilePath] = counts.GetValueOrDefault(c.FilePath) + 1;
        }
        return counts;
    }

    /// <summary>Adds a comment to a line. Blank bodies are ignored (returns null).</summary>
    public DiffComment? Add(string filePath, DiffLineSide side, int lineNumber,
                            string body, string author = "You", DateTimeOffset? now = null)
    {
        // Trimming first rejects whitespace-only bodies and stores the trimmed text.
        var text = body.Trim();
        // Line numbers start at 1. The stored path is trimmed, so ForFile and ForLine must be
        // given the trimmed path to match.
        if (string.IsNullOrWhiteSpace(filePath) || lineNumber <= 0 || text.Length == 0) return null;

        // "N" yields 32 hex digits with no hyphens; the first 12 are kept as the id.
        var comment = new DiffComment(
            Id: Guid.NewGuid().ToString("N")[..12],
            FilePath: filePath.Trim(),
            Side: side,
            LineNumber: lineNumber,
            Body: text,
            Author: author,
            CreatedAt: now ?? DateTimeOffset.UtcNow,
            Resolved: false);
        _comments.Add(comment);
        Save();
        Changed?.Invoke();
        return comment;
    }

    /// <summary>Replaces a comment's body in place. Returns false for unknown ids or blank text.</summary>
    public bool Edit(string id, string body)
    {
        var text = body.Trim();
        if (text.Length == 0) return false;
        var index = _comments.FindIndex(c => c.Id == id);
        if (index < 0) return false;
        // The record is replaced at the same index, so list order and CreatedAt stay unchanged.
        _comments[index] = _comments[index] with { Body = text };
        Save();
        Changed?.Invoke();
        return true;
    }

    /// <summary>Marks a comment resolved or open. Returns false for unknown ids.</summary>
    public bool SetResolved(string id, bool resolved)
    {
        var index = _comments.FindIndex(c => c.Id == id);
        if (index < 0) return false;
        _comments[index] = _comments[index] with { Resolved = resolved };
        Save();
        Changed?.Invoke();
        return true;
    }

    /// <summary>Removes a comment. Returns whether it existed.</summary>
    public bool Delete(string id)
    {
        // Saves and notifies only when something was removed.
        var removed = _comments.RemoveAll(c => c.Id == id) > 0;
        if (removed)
        {
            Save();
            Changed?.Invoke();
        }
        return removed;
    }

    /// <summary>Removes every comment.</summary>
    public void Clear()
    {
        // Clearing an empty store skips both the save and Changed.
        if (_comments.Count == 0) return;
        _comments.Clear();
        Save();
        Changed?.Invoke();
    }

    /// <summary>
    /// Formats the unresolved comments as a chat review message, grouped by file then
    /// line order, optionally preceded by an overall note. Returns "" when there is
    /// nothing to send at all.
    /// </summary>
    public string FormatReviewMessage(string? prLabel = null, string? overallNote = null)
    {
        // OrderBy is stable, so comments on the same line keep their stored order whatever their
        // side.
        var lives = _comments
            .Where(c => !c.Resolved)
            .OrderBy(c => c.FilePath, StringComparer.Ordinal)
            .ThenBy(c => c.LineNumber)
            .ToList();
        // A note with no open comments still makes a message.
        if (lives.Count == 0 && string.IsNullOrWhiteSpace(overallNote)) return "";

        var builder = new StringBuilder();
        builder.Append(string.IsNullOrWhiteSpace(prLabel)
            ? "Review comments:"
            : $"Review comments for {prLabel}:");
        if (!string.IsNullOrWhiteSpace(overallNote))
        {
            // A blank line separates each block from the one before.
            builder.AppendLine().AppendLine();
            builder.Append(overallNote.Trim());
        }
        // GroupBy keeps first-seen order, so files come out in the ordinal order sorted above.
        foreach (var file in lives.GroupBy(c => c.FilePath))
        {
            builder.AppendLine().AppendLine();
            builder.Append($"### `{file.Key}`");
            foreach (var c in file)
            {
                var side = c.Side == DiffLineSide.Old ? "old " : "";
                builder.AppendLine().Append($"- **Line {side}{c.LineNumber}:** {c.Body}");
            }
        }

        return builder.ToString();
    }

    /// <summary>Loads persisted comments (resolved included) so they survive a restart.</summary>
    private void Load()
    {
        // Without preferences or a key, the store lives in memory only.
        if (_prefs is null || string.IsNullOrEmpty(_storageKey)) return;
        var raw = _prefs.Get(_storageKey);
        if (raw is null || raw.Length <= 0) return;
        // Non-array JSON is ignored, and entries FromJson rejects are skipped.
        if (J.Parse(raw) is not JsonArray arr) return;
        foreach (var item in arr)
        {
            var comment = DiffComment.FromJson(item);
            if (comment is not null) _comments.Add(comment);
        }
    }

    private void Save()
    {
        if (_prefs is null || string.IsNullOrEmpty(_storageKey)) return;
        // An empty list clears the key instead of writing "[]", and Load returns early on null.
        if (_comments.Count == 0)
        {
            _prefs.Set(_storageKey, null);
            return;
        }
        // Every change rewrites the whole list under the one key.
        var json = new JsonArray(_comments.Select(c => c.ToJson()).ToArray())
            .ToJsonString();
        _prefs.Set(_storageKey, json);
    }
}
