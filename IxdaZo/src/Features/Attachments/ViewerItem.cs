namespace IxdaZo.Features.Attachments;

/// <summary>One photo the viewer pages through: its name, how to get its file (a local path;
/// null when there is none to show), and how a failed load reads, when not as a chat photo's.</summary>
internal sealed record ViewerItem(string Name, Func<Task<string?>> Load, Func<Exception, string>? Failure = null);
