namespace Taltedex.Core.Insights;

/// <summary>
/// What the Tiles page says. English only, for now.
/// </summary>
public static class TileWords
{
    /// <summary>The sidebar's entry.</summary>
    public const string PageTitle = "Tiles";

    /// <summary>The search box's hint.</summary>
    public const string SearchPlaceholder = "Search Tiles";

    /// <summary>The filter's first entry.</summary>
    public const string AllBots = "All Bots";

    /// <summary>The empty state's title when no pin has ever been made.</summary>
    public const string NoTilesYet = "No Tiles Yet";

    /// <summary>The empty state's title on a page with no tiles.</summary>
    public const string ThisPageIsEmpty = "This Page Is Empty";

    /// <summary>How the empty state invites the first tile.</summary>
    public const string HowTo = "Pin the pages, pictures and files your bots make, and keep them one click away.";

    /// <summary>Where a pin is made, from chat.</summary>
    public const string HowToChat = "In a chat, right-click one and choose Pin as Tile.";

    /// <summary>Where a pin is made, from the artifacts page.</summary>
    public const string HowToArtifacts = "In Artifacts, right-click one and choose Pin as Tile.";

    /// <summary>The button that makes a new tile.</summary>
    public const string NewTile = "New Tile";

    /// <summary>The empty state's link to Artifacts.</summary>
    public const string OpenArtifacts = "Open Artifacts";

    /// <summary>The empty state's title when a search finds nothing.</summary>
    public const string NoResults = "No Results";

    /// <summary>The act that puts an older version back on the tile.</summary>
    public const string RollBack = "Roll Back";

    /// <summary>The same act, for a version that isn't older than the current one.</summary>
    public const string Restore = "Restore";

    /// <summary>The question asked before rolling back.</summary>
    public const string RollBackConfirmTitle = "Roll Back to This Version?";

    /// <summary>Said when the page's file has left the gateway.</summary>
    public const string GoneWords = "The page isn’t on your gateway anymore.";

    /// <summary>Said over a read-only gateway.</summary>
    public const string ReadOnly = "This gateway is read-only.";

    /// <summary>The title when sending to a tile fails.</summary>
    public const string CouldntSend = "Couldn’t Send to This Tile";

    /// <summary>Said when the tile's bot is gone.</summary>
    public const string BotGone = "This Tile’s Bot Is Gone";

    /// <summary>The longest a tile's intent may be.</summary>
    public const int MaxIntentLength = 500;

    /// <summary>A count of items.</summary>
    public static string ItemCount(int count) => count == 1 ? "1 Item" : $"{count} Items";

    /// <summary>The empty state's title when the bot filter leaves nothing.</summary>
    public static string NoTilesFor(string bot) => "No Tiles for " + bot;

    /// <summary>Said when a search finds no tile.</summary>
    public static string NoTileMatches(string words) => "No tile matches “" + words + "”.";

    /// <summary>The layout submenu's title.</summary>
    public const string ViewAs = "View As";

    /// <summary>The grid layout's name.</summary>
    public const string Grid = "Grid";

    /// <summary>The card layout's name.</summary>
    public const string Cards = "Cards";

    /// <summary>The list layout's name.</summary>
    public const string List = "List";

    /// <summary>The option that shows tile names.</summary>
    public const string ShowNames = "Show Names";

    /// <summary>The button that edits the page.</summary>
    public const string EditTiles = "Edit Tiles";

    /// <summary>The button that ends editing.</summary>
    public const string Done = "Done";

    /// <summary>The name of a layout.</summary>
    public static string ViewTitle(TilesView v) => v switch
    {
        TilesView.Grid => Grid,
        TilesView.Cards => Cards,
        _ => List,
    };

    /// <summary>The menu's item for making another page for the tiles to sit on.</summary>
    public const string NewPage = "New Page…";

    /// <summary>The size menu's title.</summary>
    public const string Size = "Size";

    /// <summary>The menu's activation.</summary>
    public const string Open = "Open";

    /// <summary>A chat tile's menu's activation.</summary>
    public const string OpenChat = "Open Chat";

    /// <summary>The menu's items for a tile's file or link.</summary>
    public const string ShowInChat = "Show in Chat";
    /// <summary>
    /// The doc comment on ShowInChat covers only that member. Share, SaveAs, CopyPath and CopyLink
    /// belong to the same group but have none of their own. The ellipsis is the single … character,
    /// as in the other menu items, not three dots.
    /// </summary>
    public const string Share = "Share…";
    public const string SaveAs = "Save As…";
    public const string CopyPath = "Copy Path";
    public const string CopyLink = "Copy Link";

    /// <summary>Said after a copy.</summary>
    public const string Copied = "Copied";

    /// <summary>The menu's items for changing a tile.</summary>
    public const string Change = "Change…";
    /// <summary>
    /// Same text as TileVersionsModel.Title but a separate constant, so changing one leaves the
    /// other as it is.
    /// </summary>
    public const string Versions = "Versions";
    public const string Rename = "Rename…";
    public const string MoveToPage = "Move to Page";
    /// <summary>
    /// Unpin pairs with the Unpinned toast and its Undo action. Remove pairs with RemoveTitle and
    /// RemoveMessage, whose text says it can't be undone.
    /// </summary>
    public const string Unpin = "Unpin";
    public const string Remove = "Remove";

    /// <summary>The toast's action.</summary>
    public const string Undo = "Undo";

    /// <summary>Said when a tile has moved to another page.</summary>
    public static string MovedTo(string page) => $"Moved to {page}";

    /// <summary>Said when a tile has been unpinned.</summary>
    public static string Unpinned(string name) => "Unpinned “" + name + "”";

    /// <summary>How often a tile is updated.</summary>
    public static string UpdatesEvery(string frequencyTitle) => "Updates " + frequencyTitle;

    /// <summary>The rename popover's message, by what the tile shows.</summary>
    public static string RenameMessage(TilePin pin)
    {
        // IsPage is tested first, so a page pin says page’s whatever its Kind. Any kind not named
        // here, File included, falls through to file’s.
        string own = pin.IsPage ? "page’s"
            : pin.Kind == TileKind.Image ? "picture’s"
            : pin.Kind == TileKind.Link ? "link’s"
            : "file’s";
        // For a link pin this gives "Leave it empty to use the link’s own name." The apostrophes
        // are typographic, matching the rest of the text.
        return "Leave it empty to use the " + own + " own name.";
    }

    /// <summary>The remove question's title.</summary>
    public static string RemoveTitle(string name)
        => name.Length != 0 ? "Remove “" + name + "”?" : "Remove This Artifact?";

    /// <summary>The delete-page question's title.</summary>
    public static string DeletePageTitle(string name) => "Delete “" + name + "”?";

    /// <summary>The delete-page question's message.</summary>
    public static string DeletePageMessage(int count, string main)
        => $"Its {(count == 1 ? "tile moves" : $"{count} tiles move")} to {main}. Nothing is unpinned.";

    /// <summary>Said after a version has been put on a tile.</summary>
    public static string VersionShownToast(string name, int number) => $"{name} Is on Version {number}";

    /// <summary>What a tile's action asks its bot.</summary>
    public static string ActionPrompt(string path, string name, string prompt)
        => $"{prompt}\n\n(Asked from my IxdaZo tile “{name}”, {path}. Do it, then give that tile its new data in place so it "
            + "shows the result (the way the ixdazo-push:dashboard-tile skill says); keep its look, its name and its job. Reply in a line or two.)";

    /// <summary>A heading in the tile maker.</summary>
    public const string OnTheTile = "On the Tile";

    /// <summary>The intent card's question.</summary>
    public const string WhatShouldItShow = "What should it show?";

    /// <summary>What the tile maker says it does.</summary>
    public const string NewTileFooter = "The bot makes a live tile that fits any size and keeps it up to date. It pins itself here when it’s ready.";

    /// <summary>The section naming which bot makes the tile.</summary>
    public const string MadeBy = "Made By";

    /// <summary>Said under that section.</summary>
    public const string MadeByFooter = "Pick a bot that can reach the data, for example one signed in to your mail or calendar.";

    /// <summary>The chips strip above the prompt.</summary>
    public const string Ideas = "Ideas";

    /// <summary>The chip strip's last chip.</summary>
    public const string MoreIdeas = "More Ideas";

    /// <summary>The option that fits a tile's page to its size.</summary>
    public const string Fit = "Fit";

    /// <summary>The menu section header for layout and updates.</summary>
    public const string LayoutAndUpdates = "Layout & Updates";

    /// <summary>The menu's item for copying a tile.</summary>
    public const string Duplicate = "Duplicate…";

    /// <summary>The view of one tile's updates.</summary>
    public const string TileActivity = "Tile Activity";

    /// <summary>The multi-select bar's actions.</summary>
    public const string UpdateAllNow = "Update All Now";
    /// <summary>
    /// Part of the multi-select bar group whose summary sits on UpdateAllNow; these five carry no
    /// doc comment. The pause and resume wording mirrors the single-tile PauseUpdates and
    /// ResumeUpdates.
    /// </summary>
    public const string PauseAllUpdates = "Pause All Updates";
    public const string ResumeAllUpdates = "Resume All Updates";
    public const string UnpinSelected = "Unpin Selected";
    public const string SelectAll = "Select All";
    public const string ClearSelection = "Clear Selection";

    /// <summary>One tile's header popover's sections.</summary>
    public const string Updates = "Updates";

    /// <summary>Their empty states.</summary>
    public const string NotKeptUpdated = "Not Kept Updated";
    /// <summary>Their empty states.</summary>
    public const string NoJobRewrites = "No job rewrites this tile";

    /// <summary>Said when the updates couldn't be read.</summary>
    public const string CouldntReadUpdates = "Couldn’t Read Updates";

    /// <summary>Said when the gateway can't be reached.</summary>
    public const string CantReachGateway = "Can’t reach your gateway";

    /// <summary>The update section's frequency popover's own title.</summary>
    public const string HowOften = "How Often";

    /// <summary>Both shared with the jobs page.</summary>
    public const string UpdateNow = "Update Now";
    /// <summary>Both shared with the jobs page.</summary>
    public const string PauseUpdates = "Pause Updates";
    /// <summary>Both shared with the jobs page.</summary>
    public const string ResumeUpdates = "Resume Updates";
    /// <summary>The failed section's heading.</summary>
    public const string LastUpdateFailed = "Last Update Failed";

    /// <summary>Names the job that updates a tile.</summary>
    public const string UpdatesTile = "Updates this tile";
    /// <summary>Said while a tile is being updated.</summary>
    public const string Updating = "Updating…";

    /// <summary>Confirmations of pausing and resuming.</summary>
    public const string UpdatesPaused = "Updates Paused";
    /// <summary>
    /// Shares the pausing-and-resuming summary above but has no doc comment of its own.
    /// </summary>
    public const string UpdatesResumed = "Updates Resumed";
    /// <summary>Said when changing or running updates fails.</summary>
    public const string CouldntChangeUpdates = "Couldn’t Change Updates";
    /// <summary>
    /// Has no doc comment. The summary above, which also names running updates, is attached only to
    /// CouldntChangeUpdates.
    /// </summary>
    public const string CouldntUpdate = "Couldn’t Update";

    /// <summary>The rename popover's title.</summary>
    public const string RenameTile = "Rename Tile";

    /// <summary>Reused as the popover's way out too.</summary>
    public const string Cancel = "Cancel";

    /// <summary>The rename popover's button.</summary>
    public const string RenameAction = "Rename";

    /// <summary>The remove question's message.</summary>
    public const string RemoveMessage = "It’s removed from Artifacts, Tiles and Bot Info in every chat that names it. The file or link itself isn’t deleted. This can’t be undone.";

    /// <summary>The remove question's button.</summary>
    public const string RemoveArtifact = "Remove Artifact";

    /// <summary>Said after a removal.</summary>
    public const string Removed = "Removed";

    /// <summary>The page sheet's words.</summary>
    public const string NewPageTitle = "New Page";
    /// <summary>
    /// These five belong to the page sheet summary on NewPageTitle. NewPageTitle has no ellipsis,
    /// unlike the separate NewPage menu item.
    /// </summary>
    public const string Add = "Add";
    public const string RenamePage = "Rename Page";
    public const string DeletePageAction = "Delete Page";
    /// <summary>
    /// Named PageIcon, though its text is just Icon.
    /// </summary>
    public const string PageIcon = "Icon";
    public const string NoIcon = "No Icon";

    /// <summary>The tile maker's button.</summary>
    public const string Make = "Make";
}
