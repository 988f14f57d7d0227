namespace Taltedex.Core.Coding;

/// <summary>Where the Coding store's repository list stands.</summary>
public enum SessionPRReposState { Unknown, Loading, Ready, Failed }
