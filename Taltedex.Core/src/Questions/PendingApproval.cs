namespace Taltedex.Core.Questions;

/// <summary>What the bot is asking to do.</summary>
public enum ApprovalKind
{
    /// <summary>Run a shell command.</summary>
    Command,
    /// <summary>Read or change a file.</summary>
    Access,
    /// <summary>Reach out to a network address.</summary>
    Network
}

/// <summary>How much trust a rule is extended to grant.</summary>
public enum ApprovalAccessLevel
{
    /// <summary>Only looking, never changing.</summary>
    Read,
    /// <summary>Looking, and changing what's there.</summary>
    ReadWrite
}
