namespace Taltedex.Core.Sessions;

// What the New Chat sheet shows: the project rows and the folder rows, where the "All" entry
// sits, whether New Project goes among the projects, and the title and count of the full list.
public sealed record NewChatLayout(
    IReadOnlyList<NewChatRow> Projects,
    IReadOnlyList<NewChatRow> Folders,
    bool AllUnderProjects,
    bool AllUnderFolders,
    bool NewProjectInProjects,
    string AllTitle,
    int AllCount);
