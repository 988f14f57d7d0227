/*
 * Automated proof walks that drive the app's own UI and check what it shows, mostly for the
 * Settings page's About buttons. SettingsFileAsync swaps the file pickers for in-memory hooks, and
 * SettingsFileStepsAsync then opens Settings and presses Export, Import, Clear Model Favorites and
 * Reset in turn. It reaches Reset, Clear Model Favorites and Export again through Search Settings.
 * Before each action that might reach the server, the steps take a mark from the state StandIn
 * returns for the session URL. Afterwards a SettingsFileWalkProof check compares the newer state
 * against that mark, and any message a check returns is thrown as InvalidOperationException. A
 * separate pair of helpers measures the Working chip in the Sessions header.
 */
using Taltedex.Core;
using Taltedex.Core.Composer;
using Taltedex.Core.Sessions;
using Taltedex.Core.Settings;
using Taltedex.Core.Shell;
using IxdaZo.Features.Composer;
using IxdaZo.Features.Settings;
using IxdaZo.Pages;
using IxdaZo.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace IxdaZo.Services;

internal static partial class ProofWalks
{
    // --------------------------------------------------------------
    // Working chip in the Sessions header (chat)

    /// <summary>What the Working chip's text blocks read.</summary>
    private static string ChipWords(SessionsPage page)
    {
        var chip = WorkingChip(page);
        // A missing chip reads as an empty string rather than null, so callers can compare the
        // text directly.
        if (chip is null) return "";
        // Every shown text block of the chip is joined with single spaces, so a number and a label
        // held in separate blocks come back as one string, in tree order.
        return string.Join(" ", Shown(chip).OfType<TextBlock>().Select(t => t.Text));
    }

    /// <summary>What's wrong with the Working chip's count or its place inside the list, or null.</summary>
    private static string? ChipWhole(SessionsPage page, Grid pane)
    {
        var chip = WorkingChip(page);
        // The negated comparison also treats a NaN width as not drawn, as well as zero, so a
        // collapsed or unmeasured chip is reported before any position is read.
        if (chip is null || !(chip.ActualWidth > 0)) return "no Working count is drawn";
        var whole = ChipWords(page);
        // Either form of the text for a count of 1 is accepted, with or without its words.
        if (whole != SessionsHeaderRow.CountText(SessionStatusChip.Working, 1, words: true)
            && whole != SessionsHeaderRow.CountText(SessionStatusChip.Working, 1, words: false)) return $"the Working count says \"{whole}\"";
        // The chip's origin in pane coordinates gives its left edge measured from the pane's own
        // top-left corner.
        var at = chip.TransformToVisual(pane).TransformPoint(new Point());
        var right = at.X + chip.ActualWidth;
        // The usable right edge is the pane's width less its right padding and right border; for
        // example, width 320, padding 12 and border 1 give 307.
        var edge = pane.ActualWidth - pane.Padding.Right - pane.BorderThickness.Right;
        // A half-pixel tolerance absorbs layout rounding: against an edge of 307, an end at 307.4
        // passes and an end at 307.6 fails.
        if (right > edge + 0.5) return $"the Working count ends at {right:0.#}, past the list's edge {edge:0.#}";
        if (at.X < pane.Padding.Left - 0.5) return $"the Working count starts at {at.X:0.#}";
        // The header row is checked only when it is found; its absence is not reported.
        var row = FindIn(page, "sessions.header");
        if (row is not null)
        {
            var left = row.TransformToVisual(pane).TransformPoint(new Point()).X;
            if (left < pane.Padding.Left - 0.5) return $"the row starts at {left:0.#}, before the list's edge";
        }
        // Null means every check passed.
        return null;
    }

    // --------------------------------------------------------------
    // The settings file buttons, a malformed file that writes nothing, and Search Settings reaching About. Each step marks the stand-in's state before it acts and reads only what arrived after.

    /// <summary>Proof walk: the settings file buttons.</summary>
    private static void RegisterSettingsFileWalks() =>
        Automation.NamedWalks["settings-file"] = SettingsFileAsync;

    /// <summary>The settings file walk, with the file pickers replaced: an export is kept in
    /// memory for the steps to read, and an import opens the file the steps hand over. The pickers
    /// are put back however the steps end.</summary>
    private static async Task SettingsFileAsync(Func<string, Task> shot)
    {
        // The walk needs a signed-in client, and its session address is the URL every StandIn read
        // below uses.
        var client = AppState.Client ?? throw new InvalidOperationException("not signed in");
        var url = client.Session.Address.ToString();
        // A fresh folder for each run keeps the files the steps write from earlier runs'.
        var folder = Path.Combine(Path.GetTempPath(), "hq-walk-settings", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        (string Name, byte[] Data)? saved = null;
        string? picked = null;
        // The save hook records the name and bytes and reports success, so Export never opens a
        // real picker.
        SettingsFileUi.SaveOverride = (name, data) => { saved = (name, data); return Task.FromResult(true); };
        // The pick hook reads picked when Import asks for a file, not when the hook is set, so the
        // steps can hand over a different path before each import.
        SettingsFileUi.PickOverride = async () =>
            new PickedSettingsFile(picked is null ? null! : await File.ReadAllBytesAsync(picked));
        try
        {
            // Passing a getter and a setter lets the steps see and change the captured locals that
            // the hooks themselves use.
            await SettingsFileStepsAsync(shot, client, url, folder, () => saved, path => picked = path);
        }
        finally
        {
            // Clearing both hooks in finally returns the app to its normal pickers even when a
            // step throws.
            SettingsFileUi.SaveOverride = null;
            SettingsFileUi.PickOverride = null;
        }
    }

    private static async Task SettingsFileStepsAsync(Func<string, Task> shot, TaltedexClient client,
        string url, string folder, Func<(string Name, byte[] Data)?> saved, Action<string> pick)
    {
        // Nothing below can be found until the Settings page exists and has loaded.
        Navigator.Open("settings");
        var page = await Until(() => SettingsPage.Current is { IsLoaded: true } current ? current : null,
            "Settings", 15);

        // About's buttons through the list's own ShowCategory, as its row’s pick does.
        AppLog.Note("automation", "walk settings-file: the About category shown as its row's pick does");
        page.ShowCategory(SettingsCategory.About);
        // Export is awaited because About's buttons appear only after ShowCategory. The other
        // three use Need, which expects them to be present already.
        var export = await Until(() => Find("settings.export"), "Export Settings…");
        var import = Need("settings.import");
        var clearModels = Need("settings.clear-models");
        var reset = Need("settings.reset");

        // Read in the order they're laid out: by row, then from the left.
        var left = new[] { export, import, clearModels, reset }
            .OrderBy(b => Math.Round(b.TransformToVisual(Root).TransformPoint(new Point()).Y))
            .ThenBy(b => b.TransformToVisual(Root).TransformPoint(new Point()).X)
            .ToList();
        // Y is rounded so that buttons in one row with sub-pixel differences compare equal and
        // fall through to the X ordering. ButtonsRead returns a message if the words in that order
        // are wrong.
        if (SettingsFileWalkProof.ButtonsRead(left.Select(ButtonWords).ToList()) is { } rowsRead) throw new InvalidOperationException(rowsRead);
        // The footer is matched by its literal text, so any change to that wording must be made
        // here as well.
        await Until(() => Shown(Root).OfType<TextBlock>().FirstOrDefault(t =>
            t.Text == "Exported files leave out keys, tokens and passwords."), "the export footer");
        // The pause lets layout settle before the screenshot.
        await Task.Delay(500);
        await shot("settings-file-buttons");

        // --- Export -----------------------------------------------------
        var mark = await StandInMarkAsync(url);
        // The mark was taken before Invoke, so only server state that arrives after the export
        // counts against it.
        Invoke(export);
        // The nullable value tuple is repacked as a Tuple, which stays null while the wait goes
        // on; the wait ends once the save hook has run.
        var (name, data) = await Until(() => { if (saved() is { } f) return new Tuple<string, byte[]>(f.Name, f.Data); return null; }, "the exported file");
        // The name is checked against the current local time, the bytes by ExportClean, and the
        // server state must show that Export wrote nothing after the mark.
        if (SettingsFileWalkProof.ExportNamed(name, DateTime.Now) is { } named) throw new InvalidOperationException(named);
        if (SettingsFileWalkProof.ExportClean(data) is { } clean) throw new InvalidOperationException(clean);
        if (SettingsFileWalkProof.NothingWritten(await StandIn(url, "/__settings/state"), mark, "Export") is { } wrote) throw new InvalidOperationException(wrote);
        AppLog.Note("automation", $"walk settings-file: exported “{name}”, {data.Length} bytes, no stand-in credential");

        // --- Import: a JSON array is reported, nothing is sent ----------
        var notSettings = Path.Combine(folder, "not-settings.json");
        // A JSON array is valid JSON but not a settings object, and importing it must raise the
        // failure dialog instead of sending anything.
        await File.WriteAllTextAsync(notSettings, "[\"not\", \"settings\"]");
        // The path must be set before Invoke, because the pick hook reads it when the import runs.
        pick(notSettings);
        mark = await StandInMarkAsync(url);
        Invoke(import);
        var failed = await DialogAsync("Couldn’t Import Settings");
        if (SettingsFileWalkProof.NotSettingsReads(failed.Title as string, DialogText(failed), failed.CloseButtonText)
            is { } unread) throw new InvalidOperationException(unread);
        await shot("settings-file-not-settings");
        await DialogButtonAsync(failed, "CloseButton");
        // The pause after closing gives any late request time to show up before NothingWritten
        // looks.
        await Task.Delay(800);
        if (SettingsFileWalkProof.NothingWritten(await StandIn(url, "/__settings/state"), mark,
            "a JSON array") is { } sent) throw new InvalidOperationException(sent);

        // --- Import: a real export, edited — confirm, sent, reported ---
        var (data2, patch) = SettingsFileWalkProof.Edit(data);
        var editedPath = Path.Combine(folder, "edited.json");
        await File.WriteAllBytesAsync(editedPath, data2);
        pick(editedPath);
        mark = await StandInMarkAsync(url);
        Invoke(import);
        var confirm = await DialogAsync("Import Settings?");
        if (SettingsFileWalkProof.ImportConfirmReads(confirm.Title as string, DialogText(confirm),
            confirm.PrimaryButtonText, confirm.CloseButtonText) is { } asked) throw new InvalidOperationException(asked);
        // While the confirm dialog is still open, nothing may have been sent; the write must only
        // follow the primary button.
        if (SettingsFileWalkProof.NothingWritten(await StandIn(url, "/__settings/state"), mark,
            "before Import") is { } early) throw new InvalidOperationException(early);
        await DialogButtonAsync(confirm, "PrimaryButton");
        // The HUD is found by its id and counts only once it is an open InfoBar.
        var hud = await Until(() => Find("settings.import-done") as InfoBar is { IsOpen: true } h ? h : null, "the Settings Imported HUD");
        await shot("settings-file-imported");
        var note = (TextBlock)Need("settings.file-status");
        if (SettingsFileWalkProof.ImportedReads(hud.Title, hud.Message, note.Text) is { } hudWords) throw new InvalidOperationException(hudWords);
        // The import's write is checked against both the mark and the expected patch.
        if (await RecordAsync(url, "/__settings/state",
            st => SettingsFileWalkProof.ImportWritten(st, mark, patch)) is { } sentWrong) throw new InvalidOperationException(sentWrong);

        // Clear Model Favorites, beside Export/Import/Reset.
        var accountId = client.AccountId ?? throw new InvalidOperationException("no account");
        // Two favorites and one recent are seeded so that the confirm dialog's counts can be
        // checked against known numbers.
        var models = ComposerServices.Prefs(accountId);
        models.SetFavorites(new[] { "quavavan::fixture-walk-model-a", "openrouter::fixture-walk-model-b" });
        models.Remember(new Taltedex.Core.Models.ModelChoice("fixture-walk-model-c", "Fixture Walk C", "quavavan"));
        // If seeding gave other counts, every later count check would be meaningless, so the walk
        // stops here.
        if (models.Favorites.Count != 2 || models.Recents.Count != 1) throw new InvalidOperationException($"seeded {models.Favorites.Count} stars and {models.Recents.Count} recents, not 2 and 1");
        mark = await StandInMarkAsync(url);
        Invoke(clearModels);
        var clearAsk = await DialogAsync("Clear Favorite & Recent Models?");
        if (SettingsFileWalkProof.ClearModelsConfirmReads(clearAsk.Title as string, DialogText(clearAsk),
            clearAsk.PrimaryButtonText, clearAsk.CloseButtonText, favorites: 2, recents: 1)
            is { } askedWords) throw new InvalidOperationException(askedWords);
        await shot("settings-file-clear-models-confirm");
        // Cancel comes first; after the pause the seeded counts must be unchanged.
        await DialogButtonAsync(clearAsk, "CloseButton");
        await Task.Delay(500);
        if (models.Favorites.Count != 2 || models.Recents.Count != 1) throw new InvalidOperationException("Cancel cleared the model stars or recents");
        Invoke(clearModels);
        // The dialog is looked up again by its title, since the first instance has closed.
        await DialogButtonAsync(await DialogAsync("Clear Favorite & Recent Models?"), "PrimaryButton");
        await Until(() => Find("settings.file-status") as TextBlock is { Text: "Favorite and recent models cleared." } t ? t : null, "“Favorite and recent models cleared.”");
        // After confirming, both lists must be empty.
        if (models.Favorites.Count != 0 || models.Recents.Count != 0) throw new InvalidOperationException($"Clear left {models.Favorites.Count} stars and {models.Recents.Count} recents");
        // Nothing here may shift config: no gateway call.
        await Task.Delay(800);
        // Clearing favorites must not touch server settings, so the check here is NoSettingsCall.
        if (SettingsFileWalkProof.NoSettingsCall(await StandIn(url, "/__settings/state"), mark,
            "Clear Model Favorites") is { } stirred) throw new InvalidOperationException(stirred);
        AppLog.Note("automation", "walk settings-file: Clear Model Favorites asked for 2 stars and 1 recent, Cancel kept them, Clear emptied them, no gateway call");

        // --- Reset: the stand-in’s defaults -----------------------------
        mark = await StandInMarkAsync(url);
        Invoke(reset);
        var ask = await DialogAsync("Reset All Settings to Defaults?");
        if (SettingsFileWalkProof.ResetConfirmReads(ask.Title as string, DialogText(ask), ask.PrimaryButtonText, ask.CloseButtonText)
            is { } why) throw new InvalidOperationException(why);
        await shot("settings-file-reset-confirm");
        await DialogButtonAsync(ask, "CloseButton");
        await Task.Delay(1000);
        var untouched = await StandIn(url, "/__settings/state");
        // The ?? keeps the first message, so NoDefaultsRead runs only when NothingWritten found
        // nothing.
        if ((SettingsFileWalkProof.NothingWritten(untouched, mark, "Cancel")
            ?? SettingsFileWalkProof.NoDefaultsRead(untouched, mark, "Cancel")) is { } then) throw new InvalidOperationException(then);
        Invoke(reset);
        await DialogButtonAsync(await DialogAsync("Reset All Settings to Defaults?"), "PrimaryButton");
        await Until(() => Find("settings.file-status") as TextBlock is { Text: "Settings reset to Taltedex defaults." } t ? t : null, "“Settings reset to Taltedex defaults.”");
        // The expected defaults are read through a new GatewayConfigStore over the current
        // session, and ResetWritten compares the recorded state with them.
        var defaults = await new GatewayConfigStore(new GatewayConfigApi(AppState.Client.Session)).DefaultsAsync();
        if (await RecordAsync(url, "/__settings/state", st => SettingsFileWalkProof.ResetWritten(st, mark, defaults))
            is { } did) throw new InvalidOperationException(did);
        await shot("settings-file-reset-done");

        // --- Search Settings reaches all three from About’s own sheet ----
        var search = (TextBox)await Until(() => Find("settings.search"), "Search Settings");

        // Each from its results card, by the id on its sheet button, into the About sheet its action names. Search stays open across all three, so each query is cleared before the next is typed.
        var resetHit = await SearchResultAsync(search, "factory", "search.action:reset");
        // The automation name joins the action's label with the name of the sheet it lives on.
        if (AutomationProperties.GetName(resetHit) != "Reset to Defaults…, About")
            throw new InvalidOperationException($"the result reads {AutomationProperties.GetName(resetHit)}");
        await shot("settings-file-search");
        mark = await StandInMarkAsync(url);
        Invoke(resetHit);
        var fromSearch = await DialogAsync("Reset All Settings to Defaults?");
        if (SettingsFileWalkProof.ResetConfirmReads(fromSearch.Title as string, DialogText(fromSearch),
            fromSearch.PrimaryButtonText, fromSearch.CloseButtonText) is { } reached) throw new InvalidOperationException(reached);
        // About's buttons must still be present under the dialog, which shows that search switched
        // to the About sheet before asking.
        if (Find("settings.reset") is null) throw new InvalidOperationException("About's buttons aren't on show under the confirmation");
        await DialogButtonAsync(fromSearch, "CloseButton");
        await Task.Delay(1000);
        // The confirm was Cancelled, so neither the settings PATCH nor the defaults read it makes may appear.
        var searchUntouched = await StandIn(url, "/__settings/state");
        if ((SettingsFileWalkProof.NothingWritten(searchUntouched, mark, "Cancel from search")
            ?? SettingsFileWalkProof.NoDefaultsRead(searchUntouched, mark, "Cancel from search")) is { } wrote2) throw new InvalidOperationException(wrote2);

        // Clear Model Favorites through its search card; Cancel keeps the favorite again.
        models.SetFavorites(new[] { "quavavan::fixture-walk-model-a" });
        var clearHit = await SearchResultAsync(search, "unstar", "search.action:clear-models");
        if (AutomationProperties.GetName(clearHit) != "Clear Model Favorites…, About") throw new InvalidOperationException($"the result reads {AutomationProperties.GetName(clearHit)}");
        mark = await StandInMarkAsync(url);
        Invoke(clearHit);
        var clearFromSearch = await DialogAsync("Clear Favorite & Recent Models?");
        if (SettingsFileWalkProof.ClearModelsConfirmReads(clearFromSearch.Title as string, DialogText(clearFromSearch),
            clearFromSearch.PrimaryButtonText, clearFromSearch.CloseButtonText, favorites: 1, recents: 0)
            is { } reached2) throw new InvalidOperationException(reached2);
        if (Find("settings.clear-models") is null) throw new InvalidOperationException("About's buttons aren't on show under the confirmation");
        await shot("settings-file-search-clear-models");
        await DialogButtonAsync(clearFromSearch, "CloseButton");
        await Task.Delay(500);
        // Cancel must leave the single favorite in place.
        if (models.Favorites.Count != 1) throw new InvalidOperationException("Cancel from search cleared the model star");
        if (SettingsFileWalkProof.NoSettingsCall(await StandIn(url, "/__settings/state"), mark,
            "Clear Model Favorites from search") is { } stirred2) throw new InvalidOperationException(stirred2);

        // Enter in the search box runs the first result;
        // the result is invoked directly if Enter exports nothing.
        var before = saved();
        await SearchResultAsync(search, "backup", "search.action:export");
        search.Focus(FocusState.Programmatic);
        // Keys.Press(13) sends Enter. If no new export appears, the export result is invoked
        // directly so the rest of the walk can go on.
        if (!await ProofWalks.KeysAsync(() => ProofWalks.Keys.Press(13), () => !Equals(saved(), before), "Enter on the results")) Invoke(Need("search.action:export"));
        // The wait skips the earlier export and ends only on one made by this search.
        var (name2, data3) = await Until(() => { if (saved() is { } f && !Equals(f, before)) return new Tuple<string, byte[]>(f.Name, f.Data); return null; }, "the file exported from search");
        if (SettingsFileWalkProof.ExportNamed(name2, DateTime.Now) is { } named2) throw new InvalidOperationException(named2);
        if (SettingsFileWalkProof.ExportClean(data3) is { } clean2) throw new InvalidOperationException(clean2);
        AppLog.Note("automation", "walk settings-file: Search Settings found Reset to Defaults…, Clear Model Favorites… and Export Settings… under About and ran them");

        // The closing screenshot shows the page after every step has passed.
        await shot("settings-file");
    }

    /// <summary>Types a query into Search Settings and holds the first result to the given id. The old query is deleted first, or the new one types onto it.</summary>
    private static async Task<FrameworkElement> SearchResultAsync(TextBox search, string word, string id)
    {
        // In app-only mode no real mouse click is sent, and focus is set programmatically instead.
        if (!Automation.AppOnly) Mouse.Click(search);
        if (FocusedIn() != search) search.Focus(FocusState.Programmatic);
        await Until(() => FocusedIn() == search ? search : null, "the caret in Search Settings", 15);
        // The old query is cleared; otherwise the typed word would be appended to it.
        if (search.Text.Length > 0) search.Text = "";
        // If the typed keys don't produce the word, the text is set directly and the caret is
        // moved to its end.
        if (!await ProofWalks.KeysAsync(() => ProofWalks.Keys.Type(word), () => search.Text == word, $"typing {word}"))
        {
            search.Text = word;
            search.SelectionStart = search.Text.Length;
        }
        var hit = await Until(() => Find(id), $"{id} in the results");
        // The first element in the shown tree whose id starts with "search." is taken as the first
        // result, so result order follows tree order.
        var first = Shown(Root).Select(Id).FirstOrDefault(i => i.StartsWith("search.", StringComparison.Ordinal));
        // The first result must be the expected one, which keeps Enter aimed at the right action
        // later on.
        if (first != id) throw new InvalidOperationException($"the first result for {word} is {first}");
        return hit;
    }

    /// <summary>
    /// The 300 ms wait lets state from the previous step land before Mark reduces the server state
    /// to the number later checks compare against.
    /// </summary>
    private static async Task<double> StandInMarkAsync(string url)
    {
        await Task.Delay(300);
        return SettingsFileWalkProof.Mark(await StandIn(url, "/__settings/state"));
    }

    /// <summary>A button's words: its string content, or the first text it shows.</summary>
    private static string? ButtonWords(FrameworkElement button) =>
        (button as Button)?.Content as string
        ?? Shown(button).OfType<TextBlock>().Select(t => t.Text).FirstOrDefault(t => !string.IsNullOrEmpty(t));

    /// <summary>
    /// Dialogs are matched among the open popups by their exact string title.
    /// </summary>
    private static Task<ContentDialog> DialogAsync(string title) =>
        Until(() => InPopups().OfType<ContentDialog>().FirstOrDefault(d => d.Title as string == title), $"“{title}”", 15);

    /// <summary>
    /// Content that is neither a TextBlock nor a string gives null, and the proof checks receive
    /// that null.
    /// </summary>
    private static string? DialogText(ContentDialog dialog) => dialog.Content switch
    {
        TextBlock text => text.Text,
        string words => words,
        _ => null,
    };

    /// <summary>Presses the dialog's named button and waits for the dialog to close.</summary>
    private static async Task DialogButtonAsync(ContentDialog dialog, string part)
    {
        // The button is found by its part name inside the dialog's shown tree.
        Invoke(await Until(() => Shown(dialog).OfType<Button>().FirstOrDefault(b => b.Name == part), $"the dialog's {part}", 15));
        // The wait ends once this dialog object is gone from the popups; Root is returned only as
        // a non-null signal.
        await Until(() => InPopups().OfType<ContentDialog>().All(d => d != dialog) ? Root : null, "the dialog to close", 15);
    }

    // --------------------------------------------------------------
    // The settings window.

    /// <summary>Proof walk: the settings window.</summary>
    private static void RegisterSettingsWindowWalks() =>
        Automation.NamedWalks["settings-window"] = SettingsWindowAsync;
}
