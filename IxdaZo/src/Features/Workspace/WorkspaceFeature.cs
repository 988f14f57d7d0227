using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Taltedex.Core;
using Taltedex.Core.Chat;
using Taltedex.Core.Model;
using Taltedex.Core.Workspace;
using IxdaZo.Features.Transcript;
using IxdaZo.Services;
using IxdaZo.Shell;

namespace IxdaZo.Features.Workspace;

/// <summary>
/// Module entrance for listing agent files and recent changes. It
/// registers its pages with the shell and adds a hook for each opened
/// chat context.
/// </summary>
public static class WorkspaceFeature
{
    public static void Register()
    {
        Places.Register("files", typeof(FilesPage));
        Places.Register("review", typeof(ChangesPage));
        Places.Register("terminal", typeof(TerminalPage));
        ChatExtensions.OnOpen.Add(ChatFolders.Note);
        ChatInspector.FilesView = InspectorFiles.For;
    }
}

/// <summary>
/// Each chat's folder is remembered so a relaunch can offer to reopen
/// it. A session can change folders mid-run, so the chat's own info
/// changes are followed for whichever folder is current.
///
/// Two records: the open chat notes its folder when it opens, and the
/// saved record keeps what earlier runs wrote. <see cref="Current"/> is
/// their join.
/// </summary>
internal static class ChatFolders
{
    // Keyed by the chat session object, not by position, so a rename
    // cannot move a folder under a different chat. The table holds no
    // strong reference of its own; the box goes with its session.
    private static readonly ConditionalWeakTable<ChatSession, Box> Folders = new();

    private sealed class Box { public string? Cwd; }

    /// <summary>The folder the open chat is in, for everything that
    /// asks "where is this chat" on its behalf.</summary>
    public static string? FolderOf(ChatSession session) =>
        Folders.TryGetValue(session, out var box) ? WorkspaceRoot.Folder(box.Cwd) : null;

    public static event Action<ChatSession>? FolderChanged;

    /// <summary>
    /// Nothing is noted, written or hooked while no account is known; the session then has no
    /// folder box.
    /// </summary>
    public static void Note(ChatContext ctx)
    {
        var session = ctx.Session;
        var account = AppState.Client?.AccountId;
        if (account is null) return;

        var bots = AppState.Client?.Bots ?? [];
        // A bot chat is one titled "Bot Chat" or matching a bot by profile name and display name;
        // its record stores no title.
        var isBotChat = session.Title == "Bot Chat" || bots.Any(b => b.Name == session.Profile && b.DisplayName == session.Title);
        var box = Folders.GetOrCreateValue(session);

        // Reads box.Cwd on each call, so every record carries the latest folder. An empty profile
        // is stored as "default".
        ChatFolderRecord Record() => new ChatFolderRecord(
            session.Profile.Length == 0 ? "default" : session.Profile,
            session.StoredId,
            WorkspaceRoot.Folder(box.Cwd),
            isBotChat ? null : session.Title);

        // The note and its account change together under the lock, so Current never pairs a note
        // with another account's record.
        lock (Gate) { _live = Record(); _liveAccount = account; _live.Write(FilePreferences.Shared, account); }
        session.InfoChanged += Changed;
        // Unhooked on close so a closed chat stops rewriting the shared preferences.
        ctx.Closed += () => session.InfoChanged -= Changed;

        void Changed(JsonNode info)
        {
            // A missing cwd or a repeat of the current one writes nothing and raises no event.
            if (J.Text(info, "cwd") is not { } cwd || cwd == box.Cwd) return;
            box.Cwd = cwd;

            var mine = Record();
            // Replaced only while the live note is still this session's; a chat opened later owns
            // it otherwise.
            lock (Gate) if (_live is not null && _live.SessionId == mine.SessionId) _live = mine;
            var saved = ChatFolderRecord.Read(FilePreferences.Shared, account);
            // With nothing saved for the account there is nothing to join into, so the change is
            // not written.
            if (saved is not null) ChatFolderRecord.Merge(saved, mine).Write(FilePreferences.Shared, account);
            FolderChanged?.Invoke(session);
        }
    }

    /// <summary>
    /// The saved record for the account, joined with the live note when
    /// both exist and belong to the same account. A changed join is
    /// written back.
    /// </summary>
    public static ChatFolderRecord? Current(string account)
    {
        var saved = ChatFolderRecord.Read(FilePreferences.Shared, account);
        lock (Gate)
        {
            // No saved record means null even with a live note, and a note from another account
            // leaves the saved record as read.
            if (saved is null || _live is null || _liveAccount != account) return saved;
            var m = ChatFolderRecord.Merge(saved, _live);
            // Written back only when the join differs from what was read.
            if (m != saved) m.Write(FilePreferences.Shared, account);
            return m;
        }
    }

    private static ChatFolderRecord? _live;
    private static string? _liveAccount;
    private static readonly object Gate = new();
}
