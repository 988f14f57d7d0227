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

    /// <summary>More than the main page to choose from.</summary>
    public bool HasMultiplePages => AllPages.Count > 1;

    /// <summary>The first tile with this id, or null.</summary>
    public QuickTile? Find(string id) => _tiles.FirstOrDefault(t => t.Id == id);

    /// <summary>The tiles on one page in list order. A tile naming a page that is gone shows on the
    /// main page, so deleting or not yet syncing a page never hides its tiles.</summary>
    public List<QuickTile> TilesOn(string pageId)
    {
        var known = AllPages.Select(p => p.Id).ToHashSet();
        return _tiles.Where(t => t.ResolvedPageId == pageId
            || (pageId == FavoritePage.MainId && !known.Contains(t.ResolvedPageId))).ToList();
    }

    /// <summary>The tiles a page shows: those under a collapsed section header are folded away,
    /// unless <paramref name="showCollapsed"/> (editing or searching) asks for every tile.</summary>
    public List<QuickTile> VisibleTiles(string pageId, bool showCollapsed)
    {
        var shown = new List<QuickTile>();
        var folded = false;
        foreach (var tile in TilesOn(pageId))
        {
            // A header always shows; whether the tiles after it show follows the header.
            if (tile.Known == QuickTileKind.Section) folded = tile.Collapsed == true;
            else if (folded && !showCollapsed) continue;
            shown.Add(tile);
        }
        return shown;
    }

    /// <summary>How many tiles sit under a section header on a page, up to the next header.</summary>
    public int SectionItemCount(string sectionId, string pageId) =>
        TilesOn(pageId).SkipWhile(t => t.Id != sectionId).Skip(1)
            .TakeWhile(t => t.Known != QuickTileKind.Section).Count();

    /// <summary>Folds or unfolds the tiles under a section header.</summary>
    public void ToggleSection(string id) =>
        Update(id, t => t with { Collapsed = t.Collapsed == true ? null : true });

    public void SetSize(string id, QuickTileSize size) => Update(id, t => QuickActionSetupDraft.ApplySize(t, size));

    public void SetShort(string id, bool isShort) => Update(id, t => t with { Short = isShort });

    /// <summary>Moves a tile to the end of another page; the main page is stored as no page.</summary>
    public void MoveTile(string id, string pageId)
    {
        if (Find(id) is not { } tile) return;
        _tiles.Remove(tile);
        _tiles.Add(tile with { PageId = pageId == FavoritePage.MainId ? null : pageId });
    }

    /// <summary>A copy of the tile under a new id, placed right after it; null for an unknown id.</summary>
    public QuickTile? Duplicate(string id)
    {
        var i = _tiles.FindIndex(t => t.Id == id);
        if (i < 0) return null;
        var copy = _tiles[i] with { Id = Guid.NewGuid().ToString("D").ToUpperInvariant() };
        _tiles.Insert(i + 1, copy);
        return copy;
    }

    /// <summary><see cref="Step"/> among the tiles of one page: the tile swaps places with its
    /// neighbour on that page, wherever the two sit in the whole list.</summary>
    public bool StepOnPage(string id, int delta, string pageId)
    {
        var onPage = TilesOn(pageId);
        var index = onPage.FindIndex(t => t.Id == id);
        var target = index + delta;
        if (index < 0 || target < 0 || target >= onPage.Count) return false;
        int a = _tiles.IndexOf(onPage[index]), b = _tiles.IndexOf(onPage[target]);
        (_tiles[a], _tiles[b]) = (_tiles[b], _tiles[a]);
        return true;
    }

    /// <summary>Appends the tiles the page doesn't have yet: a tile counts as had when one of the
    /// same kind on the same page acts on the same thing.</summary>
    public void AddMissing(IEnumerable<QuickTile> tiles)
    {
        foreach (var tile in tiles)
            if (!_tiles.Any(t => SameAction(t, tile)))
                _tiles.Add(tile);
    }

    /// <summary>Removes every tile on one page.</summary>
    public void RemoveOnPage(string pageId)
    {
        var ids = TilesOn(pageId).Select(t => t.Id).ToHashSet();
        _tiles.RemoveAll(t => ids.Contains(t.Id));
    }

    /// <summary>A new page after the others, with the main page made explicit first; null for a
    /// blank name.</summary>
    public FavoritePage? AddPage(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var page = new FavoritePage(Guid.NewGuid().ToString("D").ToLowerInvariant(), name.Trim());
        SetPages([.. AllPages, page]);
        return page;
    }

    public void RenamePage(string id, string name)
    {
        if (!string.IsNullOrWhiteSpace(name))
            SetPages(AllPages.Select(p => p.Id == id ? p with { Name = name.Trim() } : p));
    }

    public void SetPageSymbol(string id, string? symbol) =>
        SetPages(AllPages.Select(p => p.Id == id ? p with { Symbol = string.IsNullOrEmpty(symbol) ? null : symbol } : p));

    /// <summary>Deletes a page other than the main one; its tiles move back to the main page.</summary>
    public void DeletePage(string id)
    {
        if (id == FavoritePage.MainId) return;
        for (var i = 0; i < _tiles.Count; i++)
            if (_tiles[i].PageId == id) _tiles[i] = _tiles[i] with { PageId = null };
        SetPages(AllPages.Where(p => p.Id != id));
    }

    /// <summary>One step left or right along the pages bar; the main page stays first.</summary>
    public void MovePage(string id, int delta)
    {
        var pages = AllPages.ToList();
        var index = pages.FindIndex(p => p.Id == id);
        var target = index + delta;
        if (index <= 0 || target <= 0 || target >= pages.Count) return;
        (pages[index], pages[target]) = (pages[target], pages[index]);
        SetPages(pages);
    }

    /// <summary>A page dropped on another takes its place; the main page stays first.</summary>
    public void ReorderPage(string sourceId, string targetId)
    {
        var pages = AllPages.ToList();
        var source = pages.FindIndex(p => p.Id == sourceId);
        var target = pages.FindIndex(p => p.Id == targetId);
        if (source <= 0 || target <= 0 || source == target) return;
        var page = pages[source];
        pages.RemoveAt(source);
        pages.Insert(target, page);
        SetPages(pages);
    }

    /// <summary>The pages kept to the list's invariant: main first, each id once.</summary>
    private void SetPages(IEnumerable<FavoritePage> pages)
    {
        var normalized = FavoritesSync.NormalizedPages(pages);
        _pages.Clear();
        _pages.AddRange(normalized);
    }

    private void Update(string id, Func<QuickTile, QuickTile> change)
    {
        var i = _tiles.FindIndex(t => t.Id == id);
        if (i >= 0) _tiles[i] = change(_tiles[i]);
    }

    private static bool SameAction(QuickTile a, QuickTile b) =>
        a.Kind == b.Kind && a.ResolvedPageId == b.ResolvedPageId && a.Bot == b.Bot && a.Job == b.Job &&
        a.Page == b.Page && a.Pin == b.Pin && a.TaskView == b.TaskView && a.GoalId == b.GoalId &&
        a.RoomKey == b.RoomKey && a.SessionId == b.SessionId && a.Days == b.Days;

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
