namespace Taltedex.Core.Artifacts;

/// <summary>The keys a file window routes: Escape, and Ctrl+W.</summary>
public enum FileWindowKeyPress { Escape, CtrlW }
