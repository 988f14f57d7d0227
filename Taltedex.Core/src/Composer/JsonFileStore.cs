using System.Text.Json.Nodes;

namespace Taltedex.Core.Composer;

/// <summary>
/// An <see cref="IKeyValueStore"/> kept in one JSON file, an object of key to text. Read once,
/// rewritten whole on every change. A file that cannot be read reads as empty; one that cannot
/// be written keeps the value for this run only.
/// </summary>
public sealed class JsonFileStore(string path) : IKeyValueStore
{
    private readonly object _gate = new();
    private Dictionary<string, string>? _values;

    public string? Get(string key)
    {
        lock (_gate) return Values().GetValueOrDefault(key);
    }

    public void Set(string key, string? value)
    {
        lock (_gate)
        {
            var values = Values();
            if (value is null) { if (!values.Remove(key)) return; }
            else if (values.TryGetValue(key, out var held) && held == value) return;
            else values[key] = value;
            var o = new JsonObject();
            foreach (var (k, v) in values) o[k] = v;
            try
            {
                if (Path.GetDirectoryName(path) is { Length: > 0 } dir) Directory.CreateDirectory(dir);
                // Written beside and moved into place, so a crash mid-write never leaves half a file.
                File.WriteAllText(path + ".tmp", o.ToJsonString());
                File.Move(path + ".tmp", path, overwrite: true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    private Dictionary<string, string> Values()
    {
        if (_values != null) return _values;
        _values = new();
        try
        {
            if (J.Parse(File.ReadAllText(path)) is JsonObject o)
                foreach (var (k, v) in o)
                    if (J.AsString(v) is { } s) _values[k] = s;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return _values;
    }
}
