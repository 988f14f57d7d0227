using System;
using IxdaZo.Services;

namespace IxdaZo.Shell;

/// <summary>
/// Opens a runtime file as a window — spreadsheet / docx / code / text / markdown. The handler is supplied by
/// whichever feature wires it; while nothing has wired it, file preview is unavailable.
/// </summary>
public static class FileWindows
{
    /// <summary>
    /// The open-file handler; null until a feature wires it.
    /// </summary>
    public static Func<string, string, string, bool>? Open { get; set; }
}
