using System;
using Taltedex.Core.Sessions;
using Microsoft.UI.Xaml;

namespace IxdaZo.Features.Sessions;

/// <summary>
/// Creates the Unarchive callback for a just-archived chat, and remembers
/// the last one.
/// </summary>
public static class ArchiveUndoRoute
{
    /// <summary>The most recent archive, or null if nothing
    ///  has been archived yet.</summary>
    public static ArchiveUndo? Last { get; private set; }

    public static Action For(Func<XamlRoot?> root, SessionStore store, SessionSummary archived)
    {
        var undo = new ArchiveUndo(store, archived);
        // Each call replaces Last, so only the newest archive is remembered.
        Last = undo;
        // root() is evaluated when the action runs, not when it is built.
        return () => _ = Bots.Prompts.RunAsync(
            root(), "Couldn’t Unarchive Chat", undo.RestoreAsync);
    }
}
