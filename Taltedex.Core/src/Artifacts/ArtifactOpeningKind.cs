namespace Taltedex.Core.Artifacts;

/// <summary>How an artifact opens.</summary>
public enum ArtifactOpeningKind { Text, Image, Link, Html, Pdf, Other }
