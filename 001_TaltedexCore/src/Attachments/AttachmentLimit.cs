namespace Taltedex.Core.Attachments;

/// <summary>The largest file sent or opened here.</summary>
public static class AttachmentLimit
{
    public const long Bytes = 512L * 1024 * 1024;

    /// <summary>Why <paramref name="name"/> can't go: it is over <paramref name="limit"/> (the app's own limit when null).</summary>
    public static string Refusal(string name, long? limit, string app) =>
        $"“{name}” is larger than {Workspace.WorkspaceRoot.FileSize(limit ?? Bytes)}, the most {app} can send.";
}
