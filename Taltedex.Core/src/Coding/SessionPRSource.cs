namespace Taltedex.Core.Coding;

/// <summary>Where a PR entry came from: GitHub, or a plain git remote.</summary>
public enum SessionPRSource { Github, Git }
