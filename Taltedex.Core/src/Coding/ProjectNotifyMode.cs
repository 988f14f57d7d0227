namespace Taltedex.Core.Coding;

/// <summary>Which of a project's chats notify.</summary>
public enum ProjectNotifyMode { All, NeedsMe, Mute }
