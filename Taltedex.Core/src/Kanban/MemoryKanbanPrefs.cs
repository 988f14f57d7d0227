/*
 * Keeps preferences in a dictionary for the object's lifetime. An unknown key reads as null, and
 * Set replaces any earlier value.
 */
using System.Collections.Generic;

namespace Taltedex.Core.Kanban;

/// <summary>An in-memory preference store.</summary>
public sealed class MemoryKanbanPrefs : IKanbanPrefs
{
    private readonly Dictionary<string, string> _values = new();
    public string? Get(string key) => _values.GetValueOrDefault(key);
    public void Set(string key, string value) => _values[key] = value;
}
