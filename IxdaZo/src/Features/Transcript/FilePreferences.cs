/*
 * Loads a JSON object of string pairs once at construction and serves lookups from that in-memory
 * copy under a lock, so later edits to the file are not seen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using IxdaZo.Services;
using Taltedex.Core.Transcripts;

namespace IxdaZo.Features.Transcript;

/// <summary>
/// A single JSON file of key-value preferences. Implements the shared
/// <see cref="IPreferences"/> contract so the shared transcript services can read
/// user prefs without knowing the app's storage.
/// </summary>
public sealed class FilePreferences : IPreferences
{
    private readonly string _path;
    private Dictionary<string, string> _values;
    private readonly object _lock = new();

    public FilePreferences(string path)
    {
        _path = path;
        try
        {
            // A file holding JSON null deserializes to null, so it also falls back to an empty
            // map.
            _values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            _values = new();
        }
    }

    public static FilePreferences Shared { get; }
        = new FilePreferences(Path.Combine(AppPaths.Root, "preferences.json"));

    public string Get(string key)
    {
        // A key that is absent returns null rather than throwing.
        lock (_lock) return _values.GetValueOrDefault(key);
    }

    /// <summary>Stores the pair and writes the whole file back; a null value removes the key. A
    /// file that can't be written keeps the value for this run only.</summary>
    public void Set(string key, string value)
    {
        lock (_lock)
        {
            if (value is null) _values.Remove(key);
            else _values[key] = value;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path, JsonSerializer.Serialize(_values));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
