using System;
using System.Collections.Generic;
using System.Linq;

namespace Taltedex.Core.QuickActions;

/// <summary>The ribbon itself: an ordered collection of <see cref="QuickTile"/>
/// with the mutations the app's store performs, and <see cref="Seeded"/> for the
/// one marker fact.</summary>
public sealed class QuickTileList : IEquatable<QuickTileList?>
{
    private readonly List<QuickTile> _tiles;
    private readonly List<FavoritePage> _pages;

    public QuickTileList() : this(Array.Empty<QuickTile>(), seeded: false)
    {
    }

    public QuickTileList(IEnumerable<QuickTile> tiles, bool seeded = false)
        : this(tiles, seeded, Array.Empty<FavoritePage>())
    {
    }

    public QuickTileList(IEnumerable<QuickTile> tiles, bool seeded, IEnumerable<FavoritePage> pages)
    {
        // The sequence is copied, so later changes to the caller's collection do not reach this
        // list. Copy shares the init-only tile records.
        _tiles = tiles.ToList();
        _pages = pages.ToList();
        Seeded = seeded;
    }

    public IReadOnlyList<QuickTile> Tiles => _tiles;

    /// <summary>The favorites pages made beyond the main one; empty while there is only the main page.</summary>
    public IReadOnlyList<FavoritePage> Pages => _pages;

    /// <summary>Every page, the main one first even when none was made.</summary>
    public IReadOnlyList<FavoritePage> AllPages =>
        _pages.Count == 0 ? [FavoritePage.Main]
        : _pages[0].Id == FavoritePage.MainId ? _pages : [FavoritePage.Main, .. _pages.Where(p => p.Id != FavoritePage.MainId)];

    /// <summary>True once the ribbon has been populated, EVEN for an empty list.</summary>
    public bool Seeded { get; set; }

    /// <summary>A copy of the list's entire mutable state.</summary>
    public QuickTileList Copy() => new(_tiles, Seeded, _pages);

    /// <summary>
    /// Duplicate ids are not checked here. Replace, SetWide and Step act on the first match, while
    /// Remove drops every match.
    /// </summary>
    public void Add(QuickTile tile) => _tiles.Add(tile);

    /// <summary>Replace the tile with the same id in place, or append it when
    /// the id has never been seen.</summary>
    public void Replace(QuickTile tile)
    {
        var i = _tiles.FindIndex(t => t.Id == tile.Id);
        if (i >= 0)
        {
            _tiles[i] = tile;
        }
        else
        {
            _tiles.Add(tile);
        }
    }

    public void Remove(string id) => _tiles.RemoveAll(t => t.Id == id);

    public void SetWide(string id, bool wide)
    {
        var i = _tiles.FindIndex(t => t.Id == id);
        if (i >= 0)
        {
            // A new record goes into the same slot, so the tile keeps its position.
            _tiles[i] = _tiles[i] with { Wide = wide };
        }
    }

    /// <summary>Move to an index, clamped to the list. Unknown ids are a
    /// no-op: a stale id after a removal must not relocate anything.</summary>
    public void Move(string id, int index)
    {
        var from = _tiles.FindIndex(t => t.Id == id);
        if (from < 0)
        {
            return;
        }

        var tile = _tiles[from];
        _tiles.RemoveAt(from);
        // The clamp applies to the list after removal. With three tiles, Move(first, 10) lands it
        // at index 2 and Move(first, -5) at index 0.
        _tiles.Insert(Math.Max(0, Math.Min(index, _tiles.Count)), tile);
    }

    /// <summary>One step along the ribbon: <c>-1</c> for Move up, <c>+1</c> for
    /// Move down. A tile already at that end is a no-op.</summary>
    public bool Step(string id, int delta)
    {
        var index = _tiles.FindIndex(t => t.Id == id);
        var target = index + delta;
        // The unknown-id check comes first. Moving off either end returns false and leaves the
        // list as it was.
        if (index < 0 || target < 0 || target >= _tiles.Count)
        {
            return false;
        }

        (_tiles[index], _tiles[target]) = (_tiles[target], _tiles[index]);
        return true;
    }

    /// <summary>
    /// Rearrange to exactly the order the ribbon is now showing. Ids that are
    /// unknown are skipped, and tiles the order does not name keep their
    /// relative order after the named ones. <see cref="Step"/> models only
    /// Move up/Move down, so a drag across the ribbon goes through here.
    /// </summary>
    public void Reorder(IEnumerable<string> order)
    {
        var byId = new Dictionary<string, QuickTile>();
        foreach (var tile in _tiles)
        {
            byId.TryAdd(tile.Id, tile);
        }

        var reordered = new List<QuickTile>();
        foreach (var id in order)
        {
            // Remove means an id repeated in the order is placed only once.
            if (byId.Remove(id, out var tile))
            {
                reordered.Add(tile);
            }
        }

        // Whatever is left in byId was not named, and filtering the old list keeps those tiles in
        // their original relative order.
        reordered.AddRange(_tiles.Where(t => byId.ContainsKey(t.Id)));
        _tiles.Clear();
        _tiles.AddRange(reordered);
    }

    /// <summary>
    /// Seeded is part of equality, so marking an empty list as seeded counts as a change.
    /// </summary>
    public bool Equals(QuickTileList? other) =>
        other is not null && Seeded == other.Seeded && _tiles.SequenceEqual(other._tiles) && _pages.SequenceEqual(other._pages);

    public override bool Equals(object? obj) => Equals(obj as QuickTileList);
    /// <summary>
    /// Only the count is hashed. That stays consistent with Equals because equal lists always have
    /// equal counts.
    /// </summary>
    public override int GetHashCode() => System.HashCode.Combine(Seeded, _tiles.Count);
}
