/*
 * Holds one static catalogue of keyboard shortcuts, grouped into titled sections. Each row pairs a
 * title and its Mac glyph chords with zero or more Windows `KeyChord`s; a row with none carries a
 * reason instead. `Sections` walks the catalogue to build the Windows list, expanding the Places
 * row through `PlaceKeys.Place` and relabelling rows through `Titled` from a `ShortcutState`.
 * `Gaps` filters the same catalogue for rows with no Windows chord. `Registered` separately ties
 * each Windows chord to a source path and the text of the declaration that binds it.
 */
namespace Taltedex.Core.Shell;

/// <summary>
/// Every keyboard shortcut the app has, written the way a Mac names chords and shaped
/// like Messages’ own Keyboard Shortcuts window.
///
/// Two lists live here: <see cref="MacCatalogue"/> is the window’s content, sections and
/// all, and <see cref="Registered"/> names the source file and declaration where each
/// Windows chord is actually bound.
/// </summary>
public static class KeyShortcuts
{
    /// <summary>
    /// Splitting on spaces lets one string carry several Mac chords, so "⌘+ ⌘=" becomes two glyphs;
    /// the params array holds alternative Windows chords, as Find Next does with Ctrl+G and F3.
    /// </summary>
    private static MacKeyRow Row(string title, string mac, params KeyChord[] windows) => new(title, mac.Split(' '), windows);
    /// <summary>
    /// Static initializers run in text order, and `Gap` reads this while `MacCatalogue` is being
    /// built, so it must stay declared above `MacCatalogue` or gap rows would get a null Windows
    /// list.
    /// </summary>
    private static readonly KeyChord[] None = [];
    /// <summary>
    /// The empty Windows list is what marks a row as a gap: `Gaps` selects rows whose Windows count
    /// is zero, and `Sections` leaves them out; the fourth argument is the reason shown for the
    /// gap.
    /// </summary>
    private static MacKeyRow Gap(string title, string mac, string why) => new(title, mac.Split(' '), None, why);
    private const string NotYet = "not on Windows yet";

    /// <summary>
    /// Section and row order here is the display order. Some titles are matched as strings
    /// elsewhere: "Window" in `Sections`, and "New Chat", "Hide Sidebar" and "Show Inspector" in
    /// `Titled`. Renaming any of them drops the match, so the title would pass through unchanged.
    /// The Places row lists only `Place(1)` so that it does not count as a gap; `Sections` builds
    /// its real rows.
    /// </summary>
    public static readonly IReadOnlyList<MacKeySection> MacCatalogue =
    [
        new("IxdaZo", [Row("Settings…", "⌘,", ShellKeys.Settings)]),
        new("File", [
            Row("New Chat", "⌘N", ShellKeys.NewChat),
            Row("New Chat Here", "⌥⌘N", ShellKeys.NewChatHere),
            Row("New Chat With…", "⇧⌘N", ShellKeys.NewChatWith),
            Row("Close Chat", "⌘W", ShellKeys.CloseChat),
            Gap("Close Window", "⇧⌘W", "one window on Windows; closing it quits the app"),
            Row("Archive Chat", "⌃⌘A", ShellKeys.ArchiveChat),
        ]),
        new("Edit", [
            Row("Find…", "⌘F", Keys.Find),
            Row("Find Next", "⌘G", Keys.FindNext, Keys.FindNextAlt),
            Row("Find Previous", "⇧⌘G", Keys.FindPrevious, Keys.FindPreviousAlt),
            Gap("Search Sessions", "⇧⌘F", NotYet),
            Row("Open Quickly…", "⌘K", ShellKeys.OpenQuickly),
            Row("Favorites…", "⇧⌘K", ShellKeys.QuickActions),
        ]),
        new("View", [
            Row("Hide Sidebar", "⌃⌘S", ShellKeys.HideSidebar),
            Row("Show Inspector", "⌘I", Keys.Inspector),
            new MacKeyRow("Places", ["⌘1…⌘9"], [ShellKeys.Place(1)], IsPlaces: true),
            new MacKeyRow("Next Chat", ["⌘↓", "⌃⇥", "↓"], [ShellKeys.NextChat]),
            new MacKeyRow("Previous Chat", ["⌘↑", "⌃⇧⇥", "↑"], [ShellKeys.PreviousChat]),
            Gap("Back", "⌘[", "Alt+Left goes back only inside some pages; no app-wide Back yet"),
            Row("Refresh", "⌘R", ShellKeys.Refresh, ShellKeys.RefreshAlt),
            Row("Make Text Bigger", "⌘+ ⌘=", Keys.TextBigger),
            Row("Actual Size", "⌘0", Keys.TextActual),
            Row("Make Text Smaller", "⌘-", Keys.TextSmaller),
        ]),
        new("Chat", [
            Gap("Go to Message Field", "⌘L ↩", NotYet),
            Row("Send", "⌘↩", Keys.Send),
            new MacKeyRow("Stop Reply, Close or Go Back", ["⎋", "⌘."], [Keys.Escape]),
            Gap("Message Actions", "⌃↩", NotYet),
            Row("Attach Files…", "⇧⌘A", Keys.AttachFiles),
            Gap("Record Voice Memo", "⇧⌘R", NotYet),
            Gap("Dictate with Taltedex", "⇧⌘D", NotYet),
            Gap("Talk", "⇧⌘T", NotYet),
            Gap("Mute Talk", "⇧⌘M", NotYet),
            Gap("End Talk", "⇧⌘E", NotYet),
            Gap("Pin", "⇧⌘P", NotYet),
            Gap("Mark as Unread", "⇧⌘U", NotYet),
            Gap("Choose Model…", "⌃⌘M", NotYet),
            Gap("Delete Chat…", "⌘⌫", NotYet),
        ]),
        // Carried by the Terminal itself - it is the only page with tabs.
        new("Window", [
            Row("New Tab", "⌘T", Keys.TerminalNewTab),
            Row("Show Previous Tab", "⇧⌘[", Keys.TerminalPreviousTab),
            Row("Show Next Tab", "⇧⌘]", Keys.TerminalNextTab),
        ], "While the Terminal is in front, Make Text Bigger, Actual Size and Make Text Smaller (Ctrl+Plus Ctrl+0 Ctrl+-) size its text, not the app’s."),
        new("Help", [Row("Keyboard Shortcuts", "⌘/", ShellKeys.KeyboardShortcuts)]),
    ];

    /// <summary>
    /// Evaluated lazily on each enumeration, so every call rescans the catalogue.
    /// </summary>
    public static IEnumerable<MacKeyRow> Gaps => MacCatalogue.SelectMany(s => s.Rows).Where(r => r.Windows.Count == 0);

    /// <summary>
    /// The Windows column: every catalogue row that has a Windows chord, titled for the
    /// current state, with the Places row expanded into one row per numbered place. Rows
    /// without a Windows chord are left out, and so is a section left empty. The Terminal’s
    /// tab rows are kept only when <paramref name="terminal"/> is set.
    /// </summary>
    /// <param name="state">What the two toggles and <c>New Chat</c> say, or <c>null</c> to keep <see cref="MacCatalogue"/>’s plain titles.</param>
    public static IReadOnlyList<ShortcutSection> Sections(IReadOnlyList<string> numbered, bool terminal, ShortcutState? state = null)
    {
        // With a null state there is no bot, the sidebar is not folded and the inspector is
        // hidden, so `Titled` yields "New Chat…", "Hide Sidebar" and "Show Inspector".
        state ??= new(null, false, false);
        var sections = new List<ShortcutSection>();
        foreach (var s in MacCatalogue)
        {
            // The Terminal's tab rows live in the "Window" section, so without `terminal` the
            // whole section, footer included, is skipped.
            if (s.Title == "Window" && !terminal) continue;
            var rows = new List<ShortcutRow>();
            foreach (var row in s.Rows)
            {
                // The Places row's own Windows list is ignored here; it is replaced by one row per
                // slot.
                if (row.IsPlaces)
                {
                    // For slots 0 to 8, `PlaceKeys.Place` gives an index into `numbered` or null.
                    // Null slots are dropped, and each kept slot is titled `numbered[index]` under
                    // chord `Place(slot + 1)`. For example, if slot 0 maps to index 2, the row
                    // reads `numbered[2]` with `Place(1)`.
                    rows.AddRange(Enumerable.Range(0, 9)
                        .Select(n => (n, at: PlaceKeys.Place(n, numbered.Count)))
                        .Where(p => p.at is not null)
                        .Select(p => new ShortcutRow(numbered[p.at!.Value], [ShellKeys.Place(p.n + 1)])));
                }
                else if (row.Windows.Count > 0)
                {
                    // Rows with a Windows chord keep their whole chord list, alternatives
                    // included; gap rows fall through both branches and are not shown.
                    rows.Add(new(Titled(row.Title, state), row.Windows));
                }
            }
            // A section whose rows all lack a Windows chord, or whose Places expand to nothing, is
            // omitted rather than shown with no rows.
            if (rows.Count > 0) sections.Add(new(s.Title, rows, s.Footer));
        }
        // A fresh list is built on every call, so callers may hold it without it changing under
        // them.
        return sections;
    }

    /// <summary>
    /// The label the app would put on the row right now: <c>New Chat</c> names the bot it
    /// opens with, and <c>Hide Sidebar</c> and <c>Show Inspector</c> flip with their toggles.
    /// Every other title passes through unchanged.
    /// </summary>
    private static string Titled(string title, ShortcutState state) => title switch
    {
        "New Chat" => state.NewChatBot is { } name ? $"New Chat with {name}" : "New Chat…",
        "Hide Sidebar" when state.SidebarFolded => "Show Sidebar",
        "Hide Sidebar" => "Hide Sidebar",
        "Show Inspector" when state.InspectorShown => "Hide Inspector",
        "Show Inspector" => "Show Inspector",
        _ => title,
    };

    /// <summary>
    /// The chords that are not in <see cref="ShellKeys"/>: those the pages and features
    /// bind themselves.
    /// </summary>
    private static class Keys
    {
        /// <summary>
        /// This is a nested type, so its fields are initialized before `MacCatalogue` first reads
        /// them; the order of the two classes in the file does not matter. Key names are the
        /// strings `KeyChord` is given, such as "Plus", "Enter" and "Esc".
        /// </summary>
        public static readonly KeyChord Inspector = new("I", Ctrl: true, Alt: false, Shift: false);
        public static readonly KeyChord TextBigger = new("Plus", Ctrl: true, Alt: false, Shift: false);
        public static readonly KeyChord TextActual = new("0", Ctrl: true, Alt: false, Shift: false);
        public static readonly KeyChord TextSmaller = new("-", Ctrl: true, Alt: false, Shift: false);
        public static readonly KeyChord Send = new("Enter", Ctrl: true, Alt: false, Shift: false);
        public static readonly KeyChord Escape = new("Esc", Ctrl: false, Alt: false, Shift: false);
        public static readonly KeyChord AttachFiles = new("A", Ctrl: true, Alt: false, Shift: true);
        public static readonly KeyChord TerminalNewTab = new("T", Ctrl: true, Alt: false, Shift: true);
        /// <summary>
        /// Previous and next tab share the Tab key and differ only by Shift, which matches the
        /// single `Cycle(shift ? -1 : 1)` binding listed in `Registered`.
        /// </summary>
        public static readonly KeyChord TerminalPreviousTab = new("Tab", Ctrl: true, Alt: false, Shift: true);
        public static readonly KeyChord TerminalNextTab = new("Tab", Ctrl: true, Alt: false, Shift: false);
        public static readonly KeyChord Find = new("F", Ctrl: true, Alt: false, Shift: false);
        public static readonly KeyChord FindNext = new("G", Ctrl: true, Alt: false, Shift: false);
        /// <summary>
        /// F3 and Shift+F3 are the alternatives to Ctrl+G and Ctrl+Shift+G. They carry no Ctrl, so
        /// they appear as second chords on the Find Next and Find Previous rows.
        /// </summary>
        public static readonly KeyChord FindNextAlt = new("F3", Ctrl: false, Alt: false, Shift: false);
        public static readonly KeyChord FindPrevious = new("G", Ctrl: true, Alt: false, Shift: true);
        public static readonly KeyChord FindPreviousAlt = new("F3", Ctrl: false, Alt: false, Shift: true);
    }

    /// <summary>
    /// Each entry names a chord, a path relative to the app's source, and a snippet of the binding
    /// line expected in that file; nothing in this class reads those files. The nine Place entries
    /// are generated for 1 to 9 and all share one snippet, because a single
    /// `AddShortcut(ShellKeys.Place(n),` call binds them. The two Terminal tab chords likewise
    /// share one snippet.
    /// </summary>
    public static readonly IReadOnlyList<RegisteredKey> Registered =
    [
        new(ShellKeys.Settings, "Pages/ShellPage.xaml.cs", "AddShortcut(ShellKeys.Settings,"),
        new(ShellKeys.NewChat, "Pages/ShellPage.xaml.cs", "AddShortcut(ShellKeys.NewChat,"),
        new(ShellKeys.NewChatHere, "Pages/ShellPage.xaml.cs", "AddShortcut(ShellKeys.NewChatHere,"),
        new(ShellKeys.NewChatWith, "Pages/ShellPage.xaml.cs", "AddShortcut(ShellKeys.NewChatWith,"),
        new(ShellKeys.CloseChat, "Pages/ShellPage.xaml.cs", "AddShortcut(ShellKeys.CloseChat,"),
        new(ShellKeys.ArchiveChat, "Pages/ShellPage.xaml.cs", "AddShortcut(ShellKeys.ArchiveChat,"),
        new(ShellKeys.OpenQuickly, "Pages/ShellPage.xaml.cs", "AddShortcut(ShellKeys.OpenQuickly, ShowOpenQuickly);"),
        new(ShellKeys.QuickActions, "Pages/ShellPage.xaml.cs", "AddShortcut(ShellKeys.QuickActions,"),
        new(ShellKeys.HideSidebar, "Pages/ShellPage.xaml.cs", "AddShortcut(ShellKeys.HideSidebar,"),
        new(ShellKeys.NextChat, "Pages/ShellPage.xaml.cs", "AddShortcut(ShellKeys.NextChat,"),
        new(ShellKeys.PreviousChat, "Pages/ShellPage.xaml.cs", "AddShortcut(ShellKeys.PreviousChat,"),
        new(ShellKeys.Refresh, "Pages/ShellPage.xaml.cs", "AddShortcut(ShellKeys.Refresh,"),
        new(ShellKeys.RefreshAlt, "Pages/ShellPage.xaml.cs", "AddShortcut(ShellKeys.RefreshAlt,"),
        new(ShellKeys.KeyboardShortcuts, "Pages/ShellPage.xaml.cs", "AddShortcut(ShellKeys.KeyboardShortcuts,"),
        .. Enumerable.Range(1, 9).Select(n => new RegisteredKey(ShellKeys.Place(n), "Pages/ShellPage.xaml.cs", "AddShortcut(ShellKeys.Place(n),")),
        new(Keys.Inspector, "Pages/ChatPage.xaml", @"<KeyboardAccelerator Key=""I"" Modifiers=""Control"" />"),
        new(Keys.TextBigger, "Features/Settings/ThemeService.cs", "AddKey(root, (VirtualKey)187, +1);"),
        new(Keys.TextActual, "Features/Settings/ThemeService.cs", "AddKey(root, VirtualKey.Number0, 0);"),
        new(Keys.TextSmaller, "Features/Settings/ThemeService.cs", "AddKey(root, (VirtualKey)189, -1);"),
        new(Keys.Send, "Features/Composer/ComposerController.cs", "if (e.Key == VirtualKey.Enter && Down(VirtualKey.Control) && _editingId == null)"),
        new(Keys.Escape, "Pages/ChatPage.xaml.cs", "else if (e.Key == VirtualKey.Escape && _vm?.Busy == true)"),
        new(Keys.AttachFiles, "Features/Attachments/ChatAttachments.cs", "new KeyboardAccelerator { Key = VirtualKey.A, Modifiers = VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift }"),
        new(Keys.TerminalNewTab, "Features/Workspace/TerminalPage.cs", "case VirtualKey.T when shift: NewTab();"),
        new(Keys.TerminalPreviousTab, "Features/Workspace/TerminalPage.cs", "case VirtualKey.Tab: Cycle(shift ? -1 : 1);"),
        new(Keys.TerminalNextTab, "Features/Workspace/TerminalPage.cs", "case VirtualKey.Tab: Cycle(shift ? -1 : 1);"),
        new(Keys.Find, "Features/ChatFind/ChatFindFeature.cs", "Accelerator(page, VirtualKey.F, VirtualKeyModifiers.Control, bar.Open);"),
        new(Keys.FindNext, "Features/ChatFind/ChatFindFeature.cs", "Accelerator(page, VirtualKey.G, VirtualKeyModifiers.Control, () => bar.Step(forward: true));"),
        new(Keys.FindNextAlt, "Features/ChatFind/ChatFindFeature.cs", "Accelerator(page, VirtualKey.F3, VirtualKeyModifiers.None, () => bar.Step(forward: true));"),
        new(Keys.FindPrevious, "Features/ChatFind/ChatFindFeature.cs", "Accelerator(page, VirtualKey.G, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift, () => bar.Step(forward: false));"),
        new(Keys.FindPreviousAlt, "Features/ChatFind/ChatFindFeature.cs", "Accelerator(page, VirtualKey.F3, VirtualKeyModifiers.Shift, () => bar.Step(forward: false));"),
    ];
}
