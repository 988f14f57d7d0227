namespace Taltedex.Core.Artifacts;

/// <summary>
/// What a file window shows for a file, by its extension and size: a note, an HTML page,
/// a PDF, a table, plain text, or — for anything else or anything too large — the file's
/// own app (<see cref="FileWindowShows.OwnApp"/>).
/// </summary>
public static class FileWindowRoute
{
    public static FileWindowShows For(string name, long bytes)
    {
        int dot = name.LastIndexOf('.');
        // Needs a dot after the first character, so ".csv" and "name." both get "" and go to the
        // file's own app.
        string ext = dot > 0 ? name[(dot + 1)..].ToLowerInvariant() : "";
        if (ArtifactFiles.MarkdownExtensions.Contains(ext))
            return bytes <= 2_097_152 ? FileWindowShows.Note : FileWindowShows.OwnApp;
        // HTML and PDF have no size limit here.
        if (ext is "html" or "htm")
            return FileWindowShows.Page;
        if (ext == "pdf")
            return FileWindowShows.Pdf;
        if (DelimitedFile.Extensions.Contains(ext))
            return DelimitedFile.Opens(name, bytes) ? FileWindowShows.Table : FileWindowShows.OwnApp;
        // Text over 2 MiB falls through to the file's own app.
        if (ArtifactFiles.TextExtensions.Contains(ext) && bytes <= 2_097_152)
            return FileWindowShows.Text;
        return FileWindowShows.OwnApp;
    }
}
