namespace Taltedex.Core.Artifacts;

/// <summary>What opening a file's window did.</summary>
public enum FileWindowOutcome
{
    /// <summary>A new window was made and filed.</summary>
    Opened,
    /// <summary>The window was already open and came to the front.</summary>
    BroughtForward,
    /// <summary>The file is no longer there.</summary>
    Gone,
    /// <summary>Making the window failed; nothing was filed.</summary>
    Failed,
}
