namespace IxdaZo.Shell;

/// Hands a file to the operating system's own viewer. One implementation is wired at startup;
/// it returns true when the file was taken.
public static class FileWindows
{
    /// <summary>
    /// Stays null until startup wires it, so callers must check before invoking.
    /// </summary>
    public static Func<string, string, string, bool>? Open { get; set; }
}
