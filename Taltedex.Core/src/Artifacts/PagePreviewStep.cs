namespace Taltedex.Core.Artifacts;

/// <summary>What an HTML file's preview pane does next.</summary>
public enum PagePreviewStep { Start, Watch, ShowPage, ShowFailure, Ignore }
