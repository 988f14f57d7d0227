/*
 * Fixes the app's data root once, then derives the transcript and list folders from it on each
 * read.
 */
using System;
using System.IO;

namespace IxdaZo.Services;

/// <summary>
/// Everywhere the app keeps its own files on this computer.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// In automation mode the root is an app-data folder beside the file HQW_AUTOMATION names, e.g.
    /// C:\t\run.json gives C:\t\app-data.
    /// </summary>
    public static string Root { get; } = Automation.AppOnly
        ? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(Environment.GetEnvironmentVariable("HQW_AUTOMATION")!))!, "app-data")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxdaZo");

    public static string Transcripts => Path.Combine(Root, "transcripts");

    public static string Lists => Path.Combine(Root, "lists");
}
