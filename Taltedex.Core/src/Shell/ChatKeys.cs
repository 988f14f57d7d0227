using System.Text.Json.Nodes;
using Taltedex.Core.Sessions;

namespace Taltedex.Core.Shell;
/// <summary>What the open chat answers on this machine.</summary>
public sealed record ChatKeyState(
    OpenPane Pane,
    string Profile,
    string StoredId,
    bool Online = true,
    bool Archived = false,
    bool TaskChat = false,
    bool Group = false);

/// <summary>The open chat's keyboard rules: which chords close it or open a new chat, which profile and folder a new chat takes, and whether the chat can be archived or unarchived.</summary>
public static class ChatKeys
{
    /// <summary>Whether the open chat closes on a chord: the chat itself or the chat switcher over it.</summary>
    public static bool CanCloseChat(ChatKeyState s) => s.Pane is OpenPane.Chat or OpenPane.ChatSwitcher;

    /// <summary>Whether a new chat may open right here: the chat or its switcher, and not a group.</summary>
    public static bool CanNewChatHere(ChatKeyState s) => s.Pane is OpenPane.Chat or OpenPane.ChatSwitcher && !s.Group;

    /// <summary>
    /// Returns null wherever a new chat can't open here. An empty profile falls back to "default".
    /// </summary>
    public static string? NewChatHereProfile(ChatKeyState s)
        => CanNewChatHere(s) ? (string.IsNullOrEmpty(s.Profile) ? "default" : s.Profile) : null;

    /// <summary>Where a new chat made here lands its folder: the root of the project that owns the open chat's working directory, and <c>null</c> when the chat isn't in a project folder.</summary>
    public static string? NewChatHereFolder(string? cwd, string profile, IReadOnlyDictionary<string, List<SessionProject>> byProfile)
    {
        // The "home" key means the directory is in no project. This must return first, because the
        // next lines assume a non-null cwd and that the profile has a list in byProfile.
        if (SessionProjects.KeyOf(cwd, profile, byProfile) == "home") return null;
        var ownerId = SessionProject.OwnerOf(cwd!, byProfile[profile]);
        // A root of only whitespace trims to empty and gives null below, the same as no owner
        // found.
        var root = byProfile[profile].FirstOrDefault(p => p.Id == ownerId)?.Root.Trim();
        return string.IsNullOrEmpty(root) ? null : root;
    }

    /// <summary>What Cmd+Shift+W does on the open chat: archive or unarchive an online, stored, non-task, non-group chat; nothing otherwise.</summary>
    public static ArchiveStep Archive(ChatKeyState s)
        => s.Pane == OpenPane.Chat && !s.TaskChat && !s.Group && s.Online && !string.IsNullOrEmpty(s.StoredId)
            ? (s.Archived ? ArchiveStep.Unarchive : ArchiveStep.Archive)
            : ArchiveStep.None;

    /// <summary>The archive action's title.</summary>
    public static string ArchiveTitle(bool archived) => archived ? "Unarchive Chat" : "Archive Chat";

    /// <summary>The failure window's title.</summary>
    public static string FailureTitle(ArchiveStep step) => step == ArchiveStep.Unarchive ? "Couldn’t Unarchive Chat" : "Couldn’t Archive Chat";

    /// <summary>The archived notice: the chat's own title when it has one.</summary>
    public static string ArchivedLabel(string? title)
        => "Archived “" + ((title?.Trim() is { Length: > 0 } t ? t : "Untitled Chat")) + "”";

    /// <summary>Whether a chord is taken as a chat command: not a ctrl+alt chord pressed with the right alt key, which on some layouts types a character.</summary>
    public static bool Takes(KeyChord chord, bool rightAltDown) => !(chord.Ctrl && chord.Alt && rightAltDown);

    /// <summary>How many REST calls the stand-in has recorded so far.</summary>
    public static int RestCount(JsonNode? menusState)
        => ((menusState?["rest"] as JsonArray)?.Count) ?? 0;

    /// <summary>Whether a PATCH of <paramref name="storedId"/> setting <c>archived</c> to <paramref name="archived"/> was recorded after <paramref name="mark"/>.</summary>
    public static string? ArchivedOverRest(JsonNode? menusState, int mark, string storedId, bool archived)
    {
        // The mark is a count of records, as returned by RestCount before the action, so only
        // records made since then are checked. A state with no "rest" array gives an empty
        // sequence and fails.
        var since = (menusState?["rest"] as JsonArray)?.Skip(mark) ?? Array.Empty<JsonNode?>();
        // The path must equal the one SessionWrite builds for the id exactly.
        var path = SessionWrite.PathOf(storedId);
        // "archived" must be a JSON boolean. The string "true" doesn't match.
        bool Held(JsonNode c) => J.Str(c, "method") == "PATCH" && J.Str(c, "path") == path
            && c["body"] is JsonObject b && b["archived"] is JsonValue v && v.TryGetValue<bool>(out var flag) && flag == archived;
        return since.OfType<JsonObject>().Any(Held) ? null
            : $"no PATCH of {storedId} with archived {(archived ? "true" : "false")} reached the gateway";
    }
}
