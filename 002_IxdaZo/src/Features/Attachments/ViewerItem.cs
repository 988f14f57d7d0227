namespace IxdaZo.Features.Attachments;

/// <summary>One photo the viewer pages through: its name, and how to get its file (a local path;
/// null when there is none to show).</summary>
internal sealed record ViewerItem(string Name, Func<Task<string?>> Load);
