namespace Taltedex.Core.Coding;

/// <summary>Why a repository link failed.</summary>
public enum SessionPRRepoErrorKind { NotARepository, InvalidPublicRepo, Offline, OlderAddOn, Other }
