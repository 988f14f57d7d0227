namespace Taltedex.Core.Artifacts;

/// <summary>What an artifact is: a picture, a file on the gateway's machine, or a web link.</summary>
public enum ArtifactKind { Image, File, Link }
