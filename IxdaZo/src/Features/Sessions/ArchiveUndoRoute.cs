/*
 * Creates the undo for a just-archived chat, records it as Last, and returns a callback that
 * restores it under an error prompt.
 */
using Taltedex.Core.Sessions;
using Microsoft.UI.Xaml;

namespace IxdaZo.Features.Sessions;

/// <summary>Puts an archived chat back. The core half, <see cref="ArchiveUndo"/>, lives in Taltedex.Core.</summary>
public static class ArchiveUndoRoute
{
    /// <summary>The last chat archived.</summary>
    public static ArchiveUndo? Last { get; private set; }

    public static Action For(Func<XamlRoot> root, SessionStore store, SessionSummary archived)
    {
        var undo = new ArchiveUndo(store, archived);
        Last = undo;
        // The root is fetched when the undo runs, not when it is created.
        return () => Bots.Prompts.RunAsync(root(), "Couldn’t Unarchive Chat", undo.RestoreAsync);
    }
}
