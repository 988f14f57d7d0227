using System.Text.Json.Nodes;
using Taltedex.Core.Sessions;

namespace Taltedex.Core.Shell;

/// One well-defined start for `New Chat Here`.
public sealed record NewChatHereStart(string Profile, string Folder);

/// The non-visual model for starting a new chat here: the open session's working directory,
/// else the selected row's.
public static class NewChatHere
{
    /// <summary>
    /// A live directory that is only whitespace counts as absent. The row's value is returned as it
    /// stands, even when empty.
    /// </summary>
    public static string WorkingDirectory(string liveCwd, string rowCwd) =>
        !string.IsNullOrWhiteSpace(liveCwd) ? liveCwd : rowCwd;

    /// <summary>
    /// Returns null when the key state yields no profile, so no folder is resolved.
    /// </summary>
    public static NewChatHereStart Plan(
        ChatKeyState state, string liveCwd, string rowCwd,
        IReadOnlyDictionary<string, List<SessionProject>> byProfile) =>
        ChatKeys.NewChatHereProfile(state) is { } profile
            ? new NewChatHereStart(profile, ChatKeys.NewChatHereFolder(WorkingDirectory(liveCwd, rowCwd), profile, byProfile))
            : null;

    /// A chord that should not start writes no session and no prompt.
    public static string StartedNothing(JsonNode fixtureState, int mark)
    {
        // A missing "rpc" array reads as no writes.
        var writes = J.Arr(fixtureState, "rpc") ?? [];
        // Only calls after the mark count, and a negative mark counts from the start. Null entries
        // are dropped before skipping.
        var written = writes.OfType<JsonNode>().Skip(Math.Max(0, mark))
            .Select(c => J.Str(c, "method") ?? "")
            .Where(m => m == "session.create" || WalkProof.PromptMethods.Contains(m))
            .ToList();
        return written.Count == 0 ? null : "New Chat Here, off, still sent " + string.Join(", ", written);
    }
}
