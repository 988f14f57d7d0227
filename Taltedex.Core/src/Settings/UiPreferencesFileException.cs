namespace Taltedex.Core.Settings;

/// <summary>The preferences file couldn't be read or written: unreadable, held by another writer, or refused by the disk.</summary>
public sealed class UiPreferencesFileException(string message, Exception? inner = null) : Exception(message, inner);
