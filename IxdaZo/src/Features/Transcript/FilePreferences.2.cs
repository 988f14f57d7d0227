using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using IxdaZo.Services;

namespace IxdaZo.Features.Transcript;

/// Desktop implementation of the core's `IPreferences` port: one JSON object
/// at the root of `preferences.json` under the app's data root, holding
/// string->string entries.
public sealed class FilePreferences : Taltedex.Core.Transcripts.IPreferences
{
    public static FilePreferences Shared { get; } = new(Path.Combine(AppPaths.Root, "preferences.json"));

    private readonly string _path;
    private Dictionary<string, string> _values;
    private readonly object _lock = new();

    /// Read from disk once at construction; a missing, unreadable or malformed
    /// file starts with no entries.
    public FilePreferences(string path)
    {
        _path = path;
        try
        {
            // A file whose JSON is the literal null deserializes to null, so this falls back to an
            // empty map and _values is never null.
            _values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            _values = new Dictionary<string, string>();
        }
    }

    public string Get(string key)
    {
        // Returns null for a key with no entry.
        lock (_lock) return _values.GetValueOrDefault(key);
    }
}
