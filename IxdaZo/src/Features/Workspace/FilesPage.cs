using Taltedex.Core.Workspace;

namespace IxdaZo.Features.Workspace;

/// <summary>The Files worktab: files this agent has read.</summary>
[Microsoft.UI.Xaml.Data.Bindable]
public sealed class FilesPage : WorkspaceListPage
{
    /// <summary>
    /// Both pages share one list page; only the visit kind given to the base differs.
    /// </summary>
    public FilesPage() : base(WorkspaceVisit.Kind.Files) { }
}

/// <summary>The Changes worktab: edits this agent has made.</summary>
[Microsoft.UI.Xaml.Data.Bindable]
public sealed class ChangesPage : WorkspaceListPage
{
    public ChangesPage() : base(WorkspaceVisit.Kind.Review) { }
}
