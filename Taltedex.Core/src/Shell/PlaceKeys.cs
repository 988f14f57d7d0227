namespace Taltedex.Core.Shell;

/// The numbered places, by position: the Bots button first, then
/// the shown places and every tool after it. `bots` is the name of
/// the button’s place.
public static class PlaceKeys
{
    public const int Keys = 9;
    public const string Bots = "bots";

    /// The Bots button’s title.
    public const string BotsTitle = "Bots";

    /// The place a number means at its index, null past the places
    /// that exist. With more than nine, the ninth key is the last
    /// place.
    public static int? Place(int index, int places)
    {
        // With 12 places, key index 8 gives 11, the last place; with 9 places it gives 8.
        if (index is < 0 or >= Keys || index >= places) return null;
        return index == Keys - 1 && places > Keys ? places - 1 : index;
    }

    /// The places in number order: Bots first, then the shown ids
    /// and the tool ids, each without `bots`.
    public static List<string> Numbered(IEnumerable<string> shown, IEnumerable<string> tools)
    {
        List<string> ids = [Bots];
        // Bots is removed here so it appears once, at index 0; other ids repeated across shown and
        // tools are kept.
        ids.AddRange(shown.Where(id => id != Bots));
        ids.AddRange(tools.Where(id => id != Bots));
        return ids;
    }

    /// The number key a place answers, null when it has none.
    public static int? Number(int index, int places)
    {
        // With 12 places, index 11 answers key 9 and indexes 8 to 10 answer none.
        for (var key = 0; key < Keys; key++)
        {
            if (Place(key, places) == index) return key + 1;
        }

        return null;
    }
}
