namespace Taltedex.Core.Coding;

/// <summary>The orders a project's pipeline list can take inside each bucket.</summary>
public enum ProjectPageSort { LastActive, DateCreated, Alphabetically }
