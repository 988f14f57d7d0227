namespace Taltedex.Core.Artifacts;

/// <summary>Where an HTML file's preview pane is: waiting to start, loading, showing the page, failed, or closed.</summary>
public enum PagePreviewPhase { Pending, Loading, Shown, Failed, Closed }
