/*
 * Holds one changed file's path, name, added and removed counts, and edit count.
 */
namespace Taltedex.Core.Transcripts;

public sealed record ChangedFile(string Path, string Name, int Added, int Removed, int Edits = 1);
