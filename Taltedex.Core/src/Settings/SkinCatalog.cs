// Taltedex.Core.Settings.SkinCatalog — the app's curated skin set. Skins that
// only exist in a dark rendering carry no separate dark seeds.

using System.Threading;

namespace Taltedex.Core.Settings;

/// <summary>The app's curated skin set.</summary>
public static class SkinCatalog
{
    /// <summary>
    /// Resolved falls back to the literal "quavavan", not to this constant. Changing DefaultId
    /// alone does not move that fallback. Whatever id it names must have both a Meta row and a
    /// Seeds entry, or Find returns null for it.
    /// </summary>
    public const string DefaultId = "quavavan";
    /// <summary>
    /// Holds the same string as DefaultId and DesktopDefaultId, so Find returns the same catalog
    /// entry for all three. If it is given a different value, that id needs both a Meta row and a
    /// Seeds entry, because Build only admits ids present in both. For any other id Find returns
    /// null.
    /// </summary>
    public const string OldDefaultId = "quavavan";
    /// <summary>
    /// Keys both the last Meta row and a Seeds entry, so renaming it keeps the Apple System label
    /// and its seeds paired through Build. With the current fourteen Meta rows this skin sits at
    /// the end of All, at index 13. Unlike the five dark-only skins, it supplies a full dark
    /// SkinSeeds row. It has no OwnLooks entry, so Build hands Skin the dictionary default for it.
    /// </summary>
    public const string IosId = "ios";
    /// <summary>
    /// Also holds the literal quavavan. Resolved reads neither this constant nor DefaultId, so
    /// giving this one a new value changes only the places that read it. Resolved's fallback stays
    /// on quavavan.
    /// </summary>
    public const string DesktopDefaultId = "quavavan";

    /// <summary>
    /// The order of this array is the order of All, so quavavan at the top becomes All[0], the last
    /// fallback in Resolved. Build keeps a row only when Seeds has its id, so a row without seeds
    /// drops out with no error, and a Seeds key with no row here never appears. Each of the
    /// fourteen ids here currently has seeds. If an id were repeated, Build would emit two skins,
    /// and Find, via FirstOrDefault, would return the earlier one. MonoFont is null on every row
    /// except cyberpunk's.
    /// </summary>
    private static readonly (string Id, string Label, string Description, string? MonoFont)[] Meta =
    {
        ("quavavan", "Quavavan", "Neutral greys with Quavavan blue", null),
        ("paper", "Paper", "Warm ivory and ink, easy on the eyes", null),
        ("github", "GitHub", "GitHub Light Default and Dark Default", null),
        ("catppuccin", "Catppuccin", "Soothing pastels — Latte and Mocha", null),
        ("everforest", "Everforest", "Warm, low-contrast forest greens", null),
        ("solarized", "Solarized", "Fixed-contrast light and dark", null),
        ("rose-pine", "Rosé Pine", "Muted pine, rosé and iris — Dawn and Main", null),
        ("quavavan-alt", "Quavavan Alt", "Glass neutrals, cream on mission-blue", null),
        ("midnight", "Midnight", "Deep blue-violet with cool accents", null),
        ("ember", "Ember", "Warm crimson and bronze — forge vibes", null),
        ("mono", "Mono", "Clean grayscale — minimal and focused", null),
        ("slate", "Slate", "Cool slate blue — focused developer theme", null),
        ("cyberpunk", "Cyberpunk", "Neon green on black — matrix terminal", "Courier New"),
        (IosId, "Apple System",
            "Apple’s system colors, true black in dark, system blue", null),
    };

    // Rosé Pine — Dawn (light) and Main (dark).
    private static readonly Rgba DawnBase = Rgba.Hex(0xfaf4ed), DawnSurface = Rgba.Hex(0xfffaf3),
        DawnOverlay = Rgba.Hex(0xf2e9e1), DawnMuted = Rgba.Hex(0x9893a5), DawnSubtle = Rgba.Hex(0x797593);

    /// <summary>
    /// Rosé Pine Main, used only by the dark half of the rose-pine OwnLooks pair, with Dawn above
    /// it feeding the light half. Read as RRGGBB bytes, these values repeat colours from
    /// rose-pine's Seeds rows. For example, MainBase 0x191724 splits into 25, 23, 36, the first
    /// colour of the dark row, and 0x4d3357 in OwnLooks matches that row's eighteenth colour, 77,
    /// 51, 87. Editing one side does not update the other.
    /// </summary>
    private static readonly Rgba MainBase = Rgba.Hex(0x191724), MainSurface = Rgba.Hex(0x1f1d2e),
        MainOverlay = Rgba.Hex(0x26233a), MainMuted = Rgba.Hex(0x6e6a86), MainSubtle = Rgba.Hex(0x908caa);

    // Paper — the warm light (Ivory) and the near-black dark (Charcoal).
    private static readonly Rgba IvoryPage = Rgba.Hex(0xf8f9f3), IvoryCard = Rgba.Hex(0xfdfdfa),
        IvoryDrawer = Rgba.Hex(0xf2f3ee), IvorySelected = Rgba.Hex(0xe4e5dd), IvoryBox = Rgba.Hex(0xe9eae2),
        IvoryGrey = Rgba.Hex(0x86857b), IvorySubtle = Rgba.Hex(0x4a4a47), IvoryMuted = Rgba.Hex(0x8a897f);

    /// <summary>
    /// Static fields initialise in textual order, and OwnLooks reads these colours, so all the
    /// palette fields must stay above OwnLooks. Below it, they would still hold their default
    /// values when the dictionary is built. Charcoal mirrors paper's dark Seeds row: CharcoalPage
    /// 0x000000 matches its first colour 0, 0, 0, and CharcoalCard 0x161615 reads as 22, 22, 21,
    /// its third. Ivory does the same for the light row, with IvoryPage 0xf8f9f3 giving 248, 249,
    /// 243.
    /// </summary>
    private static readonly Rgba CharcoalPage = Rgba.Hex(0x000000), CharcoalCard = Rgba.Hex(0x161615),
        CharcoalDeep = Rgba.Hex(0x0e0e0d), CharcoalSelected = Rgba.Hex(0x1e1e1c), CharcoalBox = Rgba.Hex(0x242422),
        CharcoalGrey = Rgba.Hex(0x8e8d84), CharcoalSubtle = Rgba.Hex(0xb7b5ac), CharcoalMuted = Rgba.Hex(0x8a8980);

    /// <summary>
    ///  Own bundled looks, keyed by skin id, light then dark.
    /// </summary>
    private static readonly Dictionary<string, SkinOwnLookPair> OwnLooks = new()
    {
        ["paper"] = new SkinOwnLookPair(
            new SkinOwnLook(
                IvoryPage, IvoryCard, IvorySelected, IvoryBox, IvoryDrawer, IvoryGrey,
                new[] { 0.2, 0.16, 0.12, 0.08 }, IvoryGrey.Alpha(0.3), Rgba.Clear, IvoryDrawer,
                0.85, IvorySubtle, IvoryMuted, IvoryPage, IvorySelected, true, IvoryGrey),
            new SkinOwnLook(
                CharcoalPage, CharcoalCard, CharcoalSelected, CharcoalBox, CharcoalDeep, CharcoalGrey,
                new[] { 0.36, 0.32, 0.24, 0.12 }, CharcoalGrey.Alpha(0.3), Rgba.Clear,
                CharcoalGrey.Alpha(0.2), 0.85, CharcoalSubtle, CharcoalMuted, CharcoalPage,
                CharcoalSelected, true, CharcoalGrey)),
        // Rosé Pine Dawn/Main.
        ["rose-pine"] = new SkinOwnLookPair(
            new SkinOwnLook(
                DawnBase, DawnSurface, DawnOverlay, Rgba.Hex(0xeadcef), DawnOverlay, DawnMuted,
                new[] { 0.2, 0.16, 0.12, 0.08 }, DawnMuted.Alpha(0.35), DawnMuted.Alpha(0.35), DawnOverlay,
                0.85, DawnSubtle, DawnMuted),
            new SkinOwnLook(
                MainBase, MainSurface, MainOverlay, Rgba.Hex(0x4d3357), MainBase, MainMuted,
                new[] { 0.36, 0.32, 0.24, 0.12 }, MainMuted.Alpha(0.3), MainMuted.Alpha(0.3),
                MainMuted.Alpha(0.2), 0.85, MainSubtle, MainMuted)),
    };

    /// <summary>
    ///  The full catalog — every seed-table skin, in front-end order.
    /// </summary>
    public static IReadOnlyList<Skin> All => AllSkins.Value;

    /// <summary>
    /// ExecutionAndPublication runs Build at most once. Threads that read All during the first
    /// build wait and then share the one list. Because Build runs only when All is first read,
    /// after the type's static initialisers have finished, it can safely read Seeds even though
    /// Seeds is declared further down. If Build throws, Lazy keeps that exception, and every later
    /// read of All or call to Find or Resolved rethrows it.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<Skin>> AllSkins =
        new(Build, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    ///  Stable id lookup. <c>null</c> for an id that isn't in the catalog.
    /// </summary>
    public static Skin? Find(string? id) => id is null ? null : All.FirstOrDefault(s => s.Id == id);

    /// <summary>
    ///  The skin <paramref name="id"/> names, falling back to Quavavan then the first skin in the catalog.
    /// </summary>
    /// <param name="id">The id the user's setting names.</param>
    /// <returns>The skin; never null.</returns>
    public static Skin Resolved(string? id) => Find(id) ?? Find("quavavan") ?? All[0];

    /// <summary>
    /// Joins the three static tables into Skin objects. Meta supplies id, label, description, font
    /// and order; Seeds supplies the light and dark colours; OwnLooks supplies an optional bundled
    /// look. For the five dark-only ids, the null Dark in their Seeds tuple goes straight into
    /// Skin. Only paper and rose-pine have OwnLooks entries, so GetValueOrDefault yields the
    /// default for the other twelve.
    /// </summary>
    private static IReadOnlyList<Skin> Build()
    {
        // The lambdas below capture this local and index it twice per row. Both seeds[m.Id]
        // lookups are safe only because Where has already checked ContainsKey for the same id.
        // Dropping that filter would turn a Meta row without seeds into a KeyNotFoundException,
        // which Lazy would then cache for every later read.
        var seeds = Seeds;
        // Walks Meta once, in array order. For example, the midnight row passes the filter, takes
        // its light SkinSeeds and a null dark, and gets no OwnLooks entry. The paper row takes
        // both seed rows and its light and dark pair from OwnLooks. ToList materialises the query,
        // so the fourteen skins are built once and the list in AllSkins is never re-evaluated on
        // later reads of All.
        return Meta
            .Where(m => seeds.ContainsKey(m.Id))
            .Select(m => new Skin(
                m.Id, m.Label, m.Description, m.MonoFont, seeds[m.Id].Light, seeds[m.Id].Dark,
                OwnLooks.GetValueOrDefault(m.Id)))
            .ToList();
    }

    /// <summary>
    ///  The bundled seed values, keyed by id, light then dark.
    /// </summary>
    /// <remarks>
    ///  Midnight, Ember, Mono, Slate and Cyberpunk have no dark seeds.
    /// </remarks>
    public static readonly IReadOnlyDictionary<string, (SkinSeeds Light, SkinSeeds Dark)> Seeds =
        new Dictionary<string, (SkinSeeds Light, SkinSeeds Dark)>
        {
            // Each SkinSeeds takes nineteen colours by position, and a slot means the same thing
            // in every row. Reorder one row and that skin's colours land in the wrong slots with
            // no compile error. The five dark-only skins pass default in the fourteenth slot and
            // null for Dark. quavavan-alt's light row uses fractional channels and a fourth
            // argument on some colours.
            ["quavavan"] = (
                new SkinSeeds(Rgba.C(255, 255, 255), Rgba.C(31, 35, 40), Rgba.C(246, 248, 250), Rgba.C(246, 246, 246), Rgba.C(101, 109, 118), Rgba.C(255, 255, 255), Rgba.C(0, 83, 253), Rgba.C(222, 234, 255), Rgba.C(227, 237, 255), Rgba.C(208, 215, 222), Rgba.C(255, 255, 255), Rgba.C(0, 83, 253), Rgba.C(0, 83, 253), Rgba.C(0, 83, 253), Rgba.C(207, 34, 46), Rgba.C(246, 248, 250), Rgba.C(208, 215, 222), Rgba.C(218, 231, 253), Rgba.C(208, 215, 222)),
                new SkinSeeds(Rgba.C(13, 17, 23), Rgba.C(230, 237, 243), Rgba.C(1, 4, 9), Rgba.C(26, 30, 36), Rgba.C(125, 133, 144), Rgba.C(22, 27, 34), Rgba.C(74, 132, 254), Rgba.C(29, 46, 79), Rgba.C(23, 36, 58), Rgba.C(48, 54, 61), Rgba.C(13, 17, 23), Rgba.C(74, 132, 254), Rgba.C(74, 132, 254), Rgba.C(74, 132, 254), Rgba.C(248, 81, 73), Rgba.C(1, 4, 9), Rgba.C(48, 54, 61), Rgba.C(7, 22, 44), Rgba.C(48, 54, 61))),
            ["paper"] = (
                new SkinSeeds(Rgba.C(248, 249, 243), Rgba.C(20, 20, 16), Rgba.C(253, 253, 250), Rgba.C(242, 243, 238), Rgba.C(74, 74, 71), Rgba.C(253, 253, 250), Rgba.C(34, 34, 31), Rgba.C(228, 229, 221), Rgba.C(236, 237, 230), Rgba.C(220, 221, 211), Rgba.C(253, 253, 250), Rgba.C(34, 34, 31), Rgba.C(34, 34, 31), Rgba.C(34, 34, 31), Rgba.C(207, 34, 46), Rgba.C(242, 243, 238), Rgba.C(220, 221, 211), Rgba.C(233, 234, 226), Rgba.C(220, 221, 211)),
                new SkinSeeds(Rgba.C(0, 0, 0), Rgba.C(245, 244, 238), Rgba.C(22, 22, 21), Rgba.C(18, 18, 17), Rgba.C(183, 181, 172), Rgba.C(22, 22, 21), Rgba.C(237, 236, 230), Rgba.C(30, 30, 28), Rgba.C(26, 26, 25), Rgba.C(46, 46, 43), Rgba.C(14, 14, 13), Rgba.C(237, 236, 230), Rgba.C(237, 236, 230), Rgba.C(237, 236, 230), Rgba.C(248, 81, 73), Rgba.C(14, 14, 13), Rgba.C(46, 46, 43), Rgba.C(36, 36, 34), Rgba.C(51, 51, 47))),
            ["github"] = (
                new SkinSeeds(Rgba.C(255, 255, 255), Rgba.C(31, 35, 40), Rgba.C(246, 248, 250), Rgba.C(246, 246, 246), Rgba.C(101, 109, 118), Rgba.C(255, 255, 255), Rgba.C(25, 109, 49), Rgba.C(223, 235, 226), Rgba.C(227, 237, 230), Rgba.C(208, 215, 222), Rgba.C(255, 255, 255), Rgba.C(25, 109, 49), Rgba.C(25, 109, 49), Rgba.C(25, 109, 49), Rgba.C(207, 34, 46), Rgba.C(246, 248, 250), Rgba.C(208, 215, 222), Rgba.C(219, 231, 226), Rgba.C(208, 215, 222)),
                new SkinSeeds(Rgba.C(13, 17, 23), Rgba.C(230, 237, 243), Rgba.C(1, 4, 9), Rgba.C(26, 30, 36), Rgba.C(125, 133, 144), Rgba.C(22, 27, 34), Rgba.C(79, 158, 94), Rgba.C(31, 56, 43), Rgba.C(25, 42, 36), Rgba.C(48, 54, 61), Rgba.C(13, 17, 23), Rgba.C(79, 158, 94), Rgba.C(79, 158, 94), Rgba.C(79, 158, 94), Rgba.C(248, 81, 73), Rgba.C(1, 4, 9), Rgba.C(48, 54, 61), Rgba.C(15, 32, 24), Rgba.C(48, 54, 61))),
            ["catppuccin"] = (
                new SkinSeeds(Rgba.C(239, 241, 245), Rgba.C(76, 79, 105), Rgba.C(230, 233, 239), Rgba.C(232, 235, 239), Rgba.C(76, 79, 105), Rgba.C(230, 233, 239), Rgba.C(109, 46, 191), Rgba.C(221, 214, 237), Rgba.C(223, 218, 239), Rgba.C(172, 176, 190), Rgba.C(204, 208, 218), Rgba.C(109, 46, 191), Rgba.C(109, 46, 191), Rgba.C(109, 46, 191), Rgba.C(210, 15, 57), Rgba.C(230, 233, 239), Rgba.C(172, 176, 190), Rgba.C(215, 211, 233), Rgba.C(172, 176, 190)),
                new SkinSeeds(Rgba.C(30, 30, 46), Rgba.C(205, 214, 244), Rgba.C(24, 24, 37), Rgba.C(41, 41, 58), Rgba.C(205, 214, 244), Rgba.C(24, 24, 37), Rgba.C(203, 166, 247), Rgba.C(78, 68, 102), Rgba.C(61, 54, 82), Rgba.C(88, 91, 112), Rgba.C(49, 50, 68), Rgba.C(203, 166, 247), Rgba.C(203, 166, 247), Rgba.C(203, 166, 247), Rgba.C(243, 139, 168), Rgba.C(24, 24, 37), Rgba.C(88, 91, 112), Rgba.C(56, 50, 75), Rgba.C(88, 91, 112))),
            ["everforest"] = (
                new SkinSeeds(Rgba.C(253, 246, 227), Rgba.C(92, 106, 114), Rgba.C(253, 246, 227), Rgba.C(247, 240, 222), Rgba.C(147, 159, 145), Rgba.C(253, 246, 227), Rgba.C(88, 107, 53), Rgba.C(230, 227, 203), Rgba.C(233, 229, 206), Rgba.C(253, 246, 227), Rgba.C(253, 246, 227), Rgba.C(88, 107, 53), Rgba.C(88, 107, 53), Rgba.C(88, 107, 53), Rgba.C(241, 112, 111), Rgba.C(253, 246, 227), Rgba.C(253, 246, 227), Rgba.C(233, 229, 206), Rgba.C(253, 246, 227)),
                new SkinSeeds(Rgba.C(45, 53, 59), Rgba.C(211, 198, 170), Rgba.C(45, 53, 59), Rgba.C(55, 62, 66), Rgba.C(133, 146, 137), Rgba.C(45, 53, 59), Rgba.C(167, 192, 128), Rgba.C(79, 92, 78), Rgba.C(67, 78, 71), Rgba.C(45, 53, 59), Rgba.C(45, 53, 59), Rgba.C(167, 192, 128), Rgba.C(167, 192, 128), Rgba.C(167, 192, 128), Rgba.C(218, 99, 98), Rgba.C(45, 53, 59), Rgba.C(45, 53, 59), Rgba.C(67, 78, 71), Rgba.C(45, 53, 59))),
            ["solarized"] = (
                new SkinSeeds(Rgba.C(253, 246, 227), Rgba.C(31, 31, 31), Rgba.C(211, 203, 183), Rgba.C(244, 237, 219), Rgba.C(156, 168, 166), Rgba.C(238, 232, 213), Rgba.C(103, 94, 52), Rgba.C(232, 225, 203), Rgba.C(235, 228, 206), Rgba.C(221, 214, 193), Rgba.C(221, 214, 193), Rgba.C(103, 94, 52), Rgba.C(103, 94, 52), Rgba.C(103, 94, 52), Rgba.C(226, 85, 99), Rgba.C(238, 232, 213), Rgba.C(221, 214, 193), Rgba.C(198, 190, 167), Rgba.C(221, 214, 193)),
                new SkinSeeds(Rgba.C(0, 43, 54), Rgba.C(131, 148, 150), Rgba.C(0, 43, 54), Rgba.C(8, 49, 60), Rgba.C(88, 110, 117), Rgba.C(0, 31, 38), Rgba.C(110, 161, 196), Rgba.C(31, 76, 94), Rgba.C(20, 64, 80), Rgba.C(35, 71, 81), Rgba.C(7, 54, 66), Rgba.C(110, 161, 196), Rgba.C(110, 161, 196), Rgba.C(110, 161, 196), Rgba.C(227, 89, 87), Rgba.C(0, 31, 38), Rgba.C(35, 71, 81), Rgba.C(20, 64, 80), Rgba.C(35, 71, 81))),
            ["rose-pine"] = (
                new SkinSeeds(Rgba.C(250, 244, 237), Rgba.C(70, 66, 97), Rgba.C(255, 250, 243), Rgba.C(244, 237, 232), Rgba.C(121, 117, 147), Rgba.C(255, 250, 243), Rgba.C(144, 122, 169), Rgba.C(223, 218, 217), Rgba.C(242, 233, 225), Rgba.C(206, 202, 205), Rgba.C(255, 250, 243), Rgba.C(144, 122, 169), Rgba.C(144, 122, 169), Rgba.C(144, 122, 169), Rgba.C(180, 99, 122), Rgba.C(250, 244, 237), Rgba.C(206, 202, 205), Rgba.C(234, 220, 239), Rgba.C(206, 202, 205)),
                new SkinSeeds(Rgba.C(25, 23, 36), Rgba.C(224, 222, 244), Rgba.C(31, 29, 46), Rgba.C(33, 32, 46), Rgba.C(144, 140, 170), Rgba.C(31, 29, 46), Rgba.C(196, 167, 231), Rgba.C(64, 61, 82), Rgba.C(38, 35, 58), Rgba.C(82, 79, 103), Rgba.C(31, 29, 46), Rgba.C(196, 167, 231), Rgba.C(196, 167, 231), Rgba.C(196, 167, 231), Rgba.C(235, 111, 146), Rgba.C(25, 23, 36), Rgba.C(82, 79, 103), Rgba.C(77, 51, 87), Rgba.C(82, 79, 103))),
            ["quavavan-alt"] = (
                new SkinSeeds(Rgba.C(248, 250, 255), Rgba.C(23, 23, 26), Rgba.C(255, 255, 255), Rgba.C(242.25, 246.4, 254.9), Rgba.C(102, 102, 120), Rgba.C(255, 255, 255), Rgba.C(0, 83, 253), Rgba.C(237.15, 242.96, 254.86), Rgba.C(229.5, 237.8, 254.8), Rgba.C(0, 83, 253, 0.22), Rgba.C(0, 83, 253, 0.3), Rgba.C(0, 83, 253), Rgba.C(0, 83, 253), Rgba.C(0, 83, 253), Rgba.C(199, 46, 77), Rgba.C(243, 247, 255), Rgba.C(0, 83, 253, 0.18), Rgba.C(239.7, 244.68, 254.88), Rgba.C(0, 83, 253, 0.24)),
                new SkinSeeds(Rgba.C(13, 47, 134), Rgba.C(255, 230, 203), Rgba.C(18, 55, 143), Rgba.C(24, 63, 154), Rgba.C(181, 199, 243), Rgba.C(18, 58, 150), Rgba.C(255, 230, 203), Rgba.C(27, 69, 164), Rgba.C(21, 64, 177), Rgba.C(49, 88, 173), Rgba.C(11, 37, 102), Rgba.C(255, 230, 203), Rgba.C(0, 83, 253), Rgba.C(255, 230, 203), Rgba.C(192, 71, 58), Rgba.C(9, 40, 111), Rgba.C(35, 74, 156), Rgba.C(20, 59, 145), Rgba.C(58, 99, 189))),
            ["midnight"] = (
                new SkinSeeds(Rgba.C(8, 8, 28), Rgba.C(221, 214, 255), Rgba.C(13, 13, 40), Rgba.C(19, 19, 58), Rgba.C(124, 122, 176), Rgba.C(15, 15, 46), Rgba.C(221, 214, 255), Rgba.C(26, 26, 74), Rgba.C(26, 26, 68), Rgba.C(30, 30, 82), Rgba.C(30, 30, 82), Rgba.C(139, 128, 232), Rgba.C(139, 128, 232), default, Rgba.C(176, 48, 96), Rgba.C(6, 6, 26), Rgba.C(18, 18, 58), Rgba.C(20, 20, 58), Rgba.C(36, 36, 102)),
                null),
            ["ember"] = (
                new SkinSeeds(Rgba.C(22, 8, 0), Rgba.C(255, 216, 176), Rgba.C(30, 14, 4), Rgba.C(42, 20, 8), Rgba.C(170, 122, 86), Rgba.C(34, 16, 8), Rgba.C(255, 216, 176), Rgba.C(52, 24, 0), Rgba.C(48, 22, 0), Rgba.C(58, 28, 8), Rgba.C(58, 28, 8), Rgba.C(217, 115, 22), Rgba.C(217, 115, 22), default, Rgba.C(196, 48, 16), Rgba.C(16, 6, 0), Rgba.C(42, 16, 4), Rgba.C(42, 16, 0), Rgba.C(74, 32, 16)),
                null),
            ["mono"] = (
                new SkinSeeds(Rgba.C(14, 14, 14), Rgba.C(234, 234, 234), Rgba.C(20, 20, 20), Rgba.C(30, 30, 30), Rgba.C(128, 128, 128), Rgba.C(24, 24, 24), Rgba.C(234, 234, 234), Rgba.C(38, 38, 38), Rgba.C(34, 34, 34), Rgba.C(42, 42, 42), Rgba.C(42, 42, 42), Rgba.C(154, 154, 154), Rgba.C(154, 154, 154), default, Rgba.C(168, 64, 64), Rgba.C(10, 10, 10), Rgba.C(32, 32, 32), Rgba.C(26, 26, 26), Rgba.C(54, 54, 54)),
                null),
            ["slate"] = (
                new SkinSeeds(Rgba.C(13, 17, 23), Rgba.C(201, 209, 217), Rgba.C(22, 27, 34), Rgba.C(33, 38, 45), Rgba.C(139, 148, 158), Rgba.C(28, 33, 40), Rgba.C(201, 209, 217), Rgba.C(42, 48, 56), Rgba.C(30, 37, 48), Rgba.C(48, 54, 61), Rgba.C(48, 54, 61), Rgba.C(88, 166, 255), Rgba.C(88, 166, 255), default, Rgba.C(207, 72, 72), Rgba.C(9, 13, 19), Rgba.C(28, 34, 40), Rgba.C(30, 42, 56), Rgba.C(46, 64, 96)),
                null),
            ["cyberpunk"] = (
                new SkinSeeds(Rgba.C(0, 10, 0), Rgba.C(0, 255, 65), Rgba.C(0, 18, 0), Rgba.C(0, 26, 0), Rgba.C(26, 138, 48), Rgba.C(0, 16, 0), Rgba.C(0, 255, 65), Rgba.C(0, 40, 0), Rgba.C(0, 32, 0), Rgba.C(0, 48, 0), Rgba.C(0, 48, 0), Rgba.C(0, 255, 65), Rgba.C(0, 255, 65), default, Rgba.C(255, 0, 60), Rgba.C(0, 6, 0), Rgba.C(0, 24, 0), Rgba.C(0, 20, 0), Rgba.C(0, 72, 0)),
                null),
            [IosId] = (
                new SkinSeeds(Rgba.C(255, 255, 255), Rgba.C(0, 0, 0), Rgba.C(242, 242, 247), Rgba.C(242, 242, 247), Rgba.C(138, 138, 142), Rgba.C(255, 255, 255), Rgba.C(0, 122, 255), Rgba.C(229, 241, 255), Rgba.C(229, 241, 255), Rgba.C(198, 198, 200), Rgba.C(255, 255, 255), Rgba.C(0, 122, 255), Rgba.C(0, 122, 255), Rgba.C(0, 122, 255), Rgba.C(255, 59, 48), Rgba.C(242, 242, 247), Rgba.C(198, 198, 200), Rgba.C(218, 231, 253), Rgba.C(208, 215, 222)),
                new SkinSeeds(Rgba.C(0, 0, 0), Rgba.C(255, 255, 255), Rgba.C(28, 28, 30), Rgba.C(28, 28, 30), Rgba.C(141, 141, 147), Rgba.C(28, 28, 30), Rgba.C(10, 132, 255), Rgba.C(11, 37, 69), Rgba.C(16, 35, 59), Rgba.C(56, 56, 58), Rgba.C(28, 28, 30), Rgba.C(10, 132, 255), Rgba.C(10, 132, 255), Rgba.C(10, 132, 255), Rgba.C(255, 69, 58), Rgba.C(0, 0, 0), Rgba.C(56, 56, 58), Rgba.C(7, 22, 44), Rgba.C(48, 54, 61))),
        };
}
