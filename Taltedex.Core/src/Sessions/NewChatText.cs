/*
 * Holds New Chat's display text and element ids; headings and placeholders switch wording when any
 * entry is a folder, and row ids are built from an entry's kind and label.
 */
using System.Collections.Generic;
using System.Linq;

namespace Taltedex.Core.Sessions;

/// <summary>New Chat's copy and element ids.</summary>
public static class NewChatText
{
    public const string Title = "New Chat", BotHeading = "Bot", ProjectHeading = "In a project ",
        ProjectHeadingOptional = "(optional)", FolderHeading = "In a folder", Start = "Start Chat",
        NewProject = "New Project…", LastUsed = "Last used", AllProjects = "All Projects",
        AllProjectsAndFolders = "All Projects and Folders", SearchProjects = "Search projects",
        SearchProjectsAndFolders = "Search projects and folders", NoProjectsMatch = "No projects match.",
        NothingMatches = "Nothing matches.", ProjectsHeading = "Projects", FoldersHeading = "Folders";
    public static string StartSpoken(string botName) => $"Start Chat with {botName}";
    public static string StartsWith(string botName) => $"Starts the chat with {botName}.";

    /// The all-entries heading: it names folders only when the list holds one.
    public static string AllTitle(IEnumerable<NewChatEntry> entries) =>
        entries.Any(e => e.IsFolder) ? AllProjectsAndFolders : AllProjects;
    /// <summary>
    /// Uses the same folder test as AllTitle, so the heading and the search placeholder always
    /// change wording together.
    /// </summary>
    public static string SearchPlaceholder(IEnumerable<NewChatEntry> entries) =>
        entries.Any(e => e.IsFolder) ? SearchProjectsAndFolders : SearchProjects;
    // Element ids.
    public static string BotId(string bot) => $"new-chat-bot-{bot}";
    /// <summary>
    /// The label is inserted as is: a folder labeled api gives new-chat-folder-api, and a project
    /// with that label gives new-chat-project-api.
    /// </summary>
    public static string RowId(NewChatEntry e) => $"new-chat-{(e.IsFolder ? "folder" : "project")}-{e.Label}";
    /// <summary>
    /// The extra all- segment keeps a row in the full list from sharing an id with the same entry's
    /// sheet row.
    /// </summary>
    public static string AllRowId(NewChatEntry e) => $"new-chat-all-{(e.IsFolder ? "folder" : "project")}-{e.Label}";
    public const string StartId = "new-chat-start", NewProjectId = "new-chat-project-new",
        AllId = "new-chat-project-all", SearchId = "new-chat-all-search";
}
