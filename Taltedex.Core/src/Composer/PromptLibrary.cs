using System.Text.Json;
using Taltedex.Core;

namespace Taltedex.Core.Composer;

/// <summary>
/// A removed prompt together with its position at removal,
/// so undo can put the row back where it was.
/// </summary>
public sealed record DeletedPrompt(int Index, SavedPrompt Prompt);

public sealed record SavedPrompt(Guid Id, string Title, string Text, DateTimeOffset Updated)
{
    /// <summary>
    /// Every new prompt gets a fresh id, and its time is kept in UTC.
    /// </summary>
    public static SavedPrompt New(string title, string text) => new(Guid.NewGuid(), title, text, DateTimeOffset.UtcNow);

    /// <summary>The title as the list draws it: the typed title, else the first line.</summary>
    public string DisplayTitle
    {
        get
        {
            var typed = Title.Trim();
            if (typed.Length > 0) return typed;
            // Splitting on both '\r' and '\n' leaves empty pieces for CRLF text; the length test
            // drops them.
            var first = Text.Split('\n', '\r').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
            // A 120-character first line shows as its first 80 characters.
            return first is null ? "Untitled Prompt" : first[..Math.Min(80, first.Length)];
        }
    }

    /// <summary>What the list draws under the title: the prompt's lines, joined.
    /// For a prompt saved without a title the body's first line is also the title,
    /// so drawing it twice reads as a doubled heading.</summary>
    public string Preview
    {
        get
        {
            var lines = Text.Split('\n', '\r').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            // An untitled prompt already shows its first line as the title, so the preview starts
            // at the second line.
            if (Title.Trim().Length == 0 && lines.Count > 0) lines.RemoveAt(0);
            return string.Join(" ", lines);
        }
    }
}

/// <summary>
/// The user's saved prompts: persisted like the rest of the shell's preferences.
///
/// Not tied to the current chat or profile, so one prompt serves every chat
/// and every bot. Order is the order the user last put them in (most recently
/// saved first, unless they dragged one):
/// the list is consulted far more than it is edited.
/// </summary>
public sealed class PromptLibrary
{
    public const string StoreKey = "hq.prompts.library";
    public const string Title = "Prompts";
    public const string EmptyTitle = "No Prompts Yet";
    public const string EmptyText = "Keep the prompts you use often here. A click puts one in the message box.";
    public const string Footer = "A click puts the prompt in the message box. Kept on this PC, for every bot and chat.";
    public const string NewPrompt = "New Prompt…";
    public const string EditPrompt = "Edit Prompt";
    public const string TitlePlaceholder = "Title (optional)";
    public const string TextPlaceholder = "Write the prompt…";
    public const string SaveCurrent = "Save Current Message";
    public const string PutInBox = "Put in Message Box";
    public const string Saved = "Saved to Prompts";

    private readonly IKeyValueStore _store;
    private List<SavedPrompt> _prompts;

    /// <summary>Fires after the library changes, so an open list redraws.</summary>
    public event Action? Changed;

    public PromptLibrary(IKeyValueStore store)
    {
        _store = store;
        _prompts = Load();
    }

    private List<SavedPrompt> Load()
    {
        // Unreadable stored JSON starts an empty library, and the next Save overwrites it. A
        // stored null or JSON "null" also gives an empty library.
        try
        {
            var json = _store.Get(StoreKey);
            return json is null ? [] : JsonSerializer.Deserialize<List<SavedPrompt>>(json) ?? [];
        }
        catch (JsonException) { return []; }
    }

    public IReadOnlyList<SavedPrompt> Prompts => _prompts;

    /// <summary>Saves <paramref name="text"/> as a prompt, returning the stored
    /// entry; null when there is nothing worth keeping. An empty body is
    /// nothing, however deep its title: a titled nothing would sit in the
    /// list as a blank row nothing could select.</summary>
    public SavedPrompt? Add(string text, string title = "")
    {
        var body = text.Trim();
        if (body.Length == 0) return null;
        var named = title.Trim();
        // The same text comes out as the same prompt, not a second row.
        var existing = _prompts.FindIndex(p => p.Text.Trim() == body);
        // Re-saving keeps the prompt's id, and it keeps the old title when no new title is typed.
        var prompt = existing >= 0
            ? _prompts[existing] with { Title = named.Length > 0 ? named : _prompts[existing].Title, Updated = DateTimeOffset.UtcNow }
            : SavedPrompt.New(named, body);
        // The match is moved to the top, so saving the same text again makes it the first row.
        if (existing >= 0) _prompts.RemoveAt(existing);
        _prompts.Insert(0, prompt);
        Save();
        return prompt;
    }

    /// <summary>Rewrites a saved prompt in place. Empty text removes it:
    /// an untitled prompt with no body is not something worth keeping.</summary>
    public void Update(Guid id, string title, string text)
    {
        var index = _prompts.FindIndex(p => p.Id == id);
        if (index < 0) return;
        var body = text.Trim();
        // Delete saves and raises Changed itself. Its returned positions are dropped here, so this
        // path gives Restore nothing.
        if (body.Length == 0) { Delete([id]); return; }
        // A title trimmed to empty makes DisplayTitle fall back to the first line of the text.
        _prompts[index] = _prompts[index] with { Title = title.Trim(), Text = body, Updated = DateTimeOffset.UtcNow };
        Save();
    }

    /// <summary>Removes the prompts, returning them with their positions so
    /// <see cref="Restore"/> can put them back.</summary>
    public IReadOnlyList<DeletedPrompt> Delete(IReadOnlyCollection<Guid> ids)
    {
        // Indices are positions before anything is removed. Restore depends on this when it
        // inserts in ascending order.
        var deleted = _prompts.Select((p, i) => new DeletedPrompt(i, p))
            .Where(d => ids.Contains(d.Prompt.Id)).ToList();
        if (deleted.Count == 0) return deleted;
        _prompts.RemoveAll(p => ids.Contains(p.Id));
        Save();
        return deleted;
    }

    /// <summary>Puts removed prompts back where they were.
    /// A prompt is skipped when one with its id exists again, so no prompt
    /// shows up as two rows.</summary>
    public void Restore(IEnumerable<DeletedPrompt> deleted)
    {
        var changed = false;
        // Ascending order rebuilds the list. For example, removing rows 1 and 3 from [a,b,c,d]
        // leaves [a,c]. Restoring b at 1 gives [a,b,c], and then d at 3 gives [a,b,c,d].
        foreach (var item in deleted.OrderBy(d => d.Index))
        {
            if (_prompts.Any(p => p.Id == item.Prompt.Id)) continue;
            // If the list has shrunk since the removal, the prompt goes at the end.
            _prompts.Insert(Math.Min(item.Index, _prompts.Count), item.Prompt);
            changed = true;
        }
        if (changed) Save();
    }

    /// <summary>Moves a prompt from one position to another, as a drag does.</summary>
    public void Move(int from, int to)
    {
        // A bad source index is ignored; the target is clamped into range.
        if (from < 0 || from >= _prompts.Count) return;
        var prompt = _prompts[from];
        _prompts.RemoveAt(from);
        // The target is a position in the list after the removal. For example, moving 0 to 2 in
        // [a,b,c] gives [b,c,a].
        _prompts.Insert(Math.Max(0, Math.Min(to, _prompts.Count)), prompt);
        Save();
    }

    /// <summary>
    /// This uses Add's duplicate rule (trimmed text), so true means Add would update the existing
    /// row rather than add a new one.
    /// </summary>
    public bool Contains(string text) => _prompts.Any(p => p.Text.Trim() == text.Trim());

    /// <summary>Empties the library and clears its stored copy.</summary>
    public void RemoveAll()
    {
        _prompts = [];
        // Stores null rather than "[]"; Load reads null back as an empty library.
        _store.Set(StoreKey, null);
        Changed?.Invoke();
    }

    private void Save()
    {
        // The whole list is rewritten on every change. Changed fires only after the write.
        _store.Set(StoreKey, JsonSerializer.Serialize(_prompts));
        Changed?.Invoke();
    }

    /// <summary>The count under the Prompts entry in the saved section's menu;
    /// nothing when the library is empty (there is nothing to count or clear).</summary>
    public string? MenuSubtitle => _prompts.Count switch { 0 => null, 1 => "1 saved", var n => $"{n} saved" };
}
