namespace Taltedex.Core.Artifacts;

/// <summary>Which surface the artifacts page shows.</summary>
public enum ArtifactsView { Loading, List, Empty, Error }
