namespace Taltedex.Core.Artifacts;

/// <summary>The navigation intent an artifact href classifies as.</summary>
public enum ArtifactLinkKind
{
    /// <summary>An http or https address, opened outside the app.</summary>
    External,
    /// <summary>A path on the gateway's machine.</summary>
    File,
    /// <summary>A heading anchor in the note showing.</summary>
    Hash,
    /// <summary>Recognized but deliberately not actionable.</summary>
    Inert,
}
