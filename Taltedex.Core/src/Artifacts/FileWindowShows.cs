namespace Taltedex.Core.Artifacts;

/// <summary>What a file window shows for a file.</summary>
public enum FileWindowShows { Note, Page, Pdf, Table, Text, OwnApp }
