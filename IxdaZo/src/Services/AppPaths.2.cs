using System.IO;
using Taltedex.Core;

namespace IxdaZo.Services;

/// <summary>Where transcripts, lists and state live: under the local
/// application data folder, or beside the automation script when the app runs
/// under automation.</summary>
public static class AppPaths
{
    /// <summary>The transcripts folder under <see cref="Root"/>.</summary>
    public static string Transcripts => Path.Combine(Root, "transcripts");
    /// <summary>The lists folder under <see cref="Root"/>.</summary>
    public static string Lists => Path.Combine(Root, "lists");

    /// <summary>
    /// Set once, on first use. Under automation HQW_AUTOMATION must hold a file path, and the data
    /// goes in an "app-data" folder beside that file.
    /// </summary>
    public static string Root { get; } = Automation.AppOnly
        ? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(Environment.GetEnvironmentVariable("HQW_AUTOMATION")!))!, "app-data")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxdaZo");
}
