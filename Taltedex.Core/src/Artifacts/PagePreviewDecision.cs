namespace Taltedex.Core.Artifacts;

/// <summary>
/// What an HTML file's preview pane does next: the step, which attempt it is, and why.
/// </summary>
public readonly record struct PagePreviewDecision(PagePreviewStep Step, int Attempt = 0, string Reason = null);
