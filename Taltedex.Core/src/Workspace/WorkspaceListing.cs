namespace Taltedex.Core.Workspace;

/// <summary>
/// What a workspace listing shows.
/// </summary>
public abstract record ListingContent
{
    /// <summary>Being fetched.</summary>
    public sealed record Loading : ListingContent;

    /// <summary>The folder’s files; empty means an empty folder.</summary>
    public sealed record Entries(IReadOnlyList<WorkspaceEntry> Rows) : ListingContent;

    /// <summary>The folder’s changes, inside the project they belong to.</summary>
    public sealed record Changes(IReadOnlyList<WorkspaceChange> Rows, string RepoRoot) : ListingContent;

    /// <summary>What couldn’t be shown, though the page is otherwise alive.</summary>
    public sealed record State(WorkspaceRoot.Words Words, string Glyph, bool Retry, bool Choose) : ListingContent;
}

/// <summary>
/// Loads what a workspace listing shows through a workspace visit.
/// </summary>
public static class WorkspaceListing
{
    /// <summary>
    /// The folder a chat listing opens on: where it was last left while it’s still
    /// under the chat’s folder, the chat’s own folder otherwise.
    /// </summary>
    public static async Task<(ListingContent Content, string Directory)> LoadRootAsync(WorkspaceVisit visit, string? browsed, CancellationToken ct = default)
    {
        string? path;
        try
        {
            // Cancellation is not caught here and reaches the caller.
            path = (await visit.ResolveRootAsync(ct))?.Path;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            var missing = WorkspaceRoot.IsMissingRoute(ex);
            // A missing route offers neither retry nor choosing another folder; any other failure
            // offers both.
            return (new ListingContent.State(new(missing ? "Not Available on This Taltedex" : visit.PageKind == WorkspaceVisit.Kind.Files ? "Couldn’t Load Files" : "Couldn’t Load Changes", missing ? WorkspaceRoot.NotAvailableBody(visit.Title) : ChatWorkspace.Reason(ex)), "exclamationmark.triangle", !missing, !missing), null);
        }

        // A previously browsed folder is kept only while it is under the chat's folder; otherwise
        // the listing reopens at the chat's folder.
        var directory = browsed is not null && path is not null && WorkspaceRoot.IsUnder(browsed, path) ? browsed : path;
        if (directory is null)
            return (new ListingContent.State(WorkspaceRoot.NoFolderYet, "folder.badge.questionmark", false, true), null);
        return (await ReadAsync(visit, directory, isRoot: true, chooser: false, ct), directory);
    }

    /// <summary>
    /// Whatever a listing holds at one folder: its changes on a review page, its
    /// subfolders in a chooser, its files otherwise.
    /// </summary>
    public static async Task<ListingContent> ReadAsync(WorkspaceVisit visit, string directory, bool isRoot, bool chooser, CancellationToken ct = default)
    {
        // Review content applies only at the root and never in a chooser, so subfolders opened
        // from a review page list files instead.
        var review = isRoot && !chooser && visit.PageKind == WorkspaceVisit.Kind.Review;
        var workspace = visit.Workspace;
        try
        {
            if (review)
            {
                var changes = WorkspaceRoot.Deduped(await workspace.ChangesAsync(directory, ct));
                if (changes.Count == 0)
                    return (await workspace.IsRepositoryAsync(directory, ct)) == false
                        ? new ListingContent.State(WorkspaceRoot.NotGit, "arrow.triangle.branch", false, true)
                        : new ListingContent.State(WorkspaceRoot.NoChanges, "checkmark.circle", false, false);
                var repoRoot = await workspace.GitRootAsync(directory, ct);
                return new ListingContent.Changes(changes, repoRoot);
            }
            var entries = WorkspaceRoot.Deduped(await workspace.ListAsync(directory, ct));
            if (chooser)
                entries = entries.Where(e => e.IsDirectory).ToList();
            // A chooser with no subfolders still gets an empty Entries rather than the
            // empty-folder state.
            if (entries.Count == 0 && !chooser)
                return new ListingContent.State(WorkspaceRoot.EmptyFolder, "folder", false, false);
            return new ListingContent.Entries(entries);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            var body = ChatWorkspace.Reason(ex);
            // A missing route is reported as unavailable only at the root and never for a
            // WorkspaceReadException; elsewhere it falls through to the ordinary error states.
            if ((ex is not WorkspaceReadException) && WorkspaceRoot.IsMissingRoute(ex) && isRoot)
                return new ListingContent.State(new("Not Available on This Taltedex", WorkspaceRoot.NotAvailableBody(visit.Title)), "exclamationmark.triangle", false, false);
            if (review)
                return WorkspaceRoot.IsNotGit(body)
                    ? new ListingContent.State(WorkspaceRoot.NotGit, "arrow.triangle.branch", false, true)
                    : new ListingContent.State(new("Couldn’t Load Changes", body), "exclamationmark.triangle", true, false);
            // Choosing another folder is offered only at the root and outside a chooser.
            return new ListingContent.State(WorkspaceRoot.FolderErrorText(body, chatFolder: isRoot && visit.Root?.Source == WorkspaceRoot.Source.Chat), "exclamationmark.triangle", true, isRoot && !chooser);
        }
    }
}
