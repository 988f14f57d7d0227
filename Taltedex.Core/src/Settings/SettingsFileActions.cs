using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taltedex.Core.Composer;
using Taltedex.Core.Net;

namespace Taltedex.Core.Settings;

/// <summary>Words for confirming and reporting an import.</summary>
public static class SettingsImportWords
{
    public const string ConfirmTitle = "Import Settings?";
    public const string ConfirmAction = "Import";
    public const string DoneTitle = "Settings Imported";
    public const string Unchanged = "The file matches your settings; nothing changed.";

    /// <summary>Counts the leaves of a patch: every value that is not an object is one change.</summary>
    public static int ChangeCount(JsonNode? patch) =>
        patch is JsonObject obj ? obj.Sum(p => ChangeCount(p.Value)) : 1;

    /// <summary>
    /// Only a count of exactly 1 takes the singular, so 0 reads "0 settings".
    /// </summary>
    public static string Settings(int count) =>
        count == 1 ? "1 setting" : $"{count} settings";

    public static string ConfirmMessage(int changes) =>
        Settings(changes) + " on your gateway will change to the file’s values. Keys, tokens and passwords already there stay.";

    /// <summary>
    /// Zero changes reports the unchanged text rather than "0 settings changed".
    /// </summary>
    public static string Done(int changes) =>
        changes == 0 ? Unchanged : "Settings imported. " + Settings(changes) + " changed.";
}

/// <summary>Export · Import · Reset labels and the messages around them.</summary>
public static class SettingsFileWords
{
    public const string Export = "Export Settings…";
    public const string Import = "Import Settings…";
    public const string Reset  = "Reset to Defaults…";

    public const string ClearModels = "Clear Model Favorites…";

    public const string Footer = "Exported files leave out keys, tokens and passwords.";
    public const string ExportFailedTitle = "Couldn’t Export Settings";
    public const string ImportFailedTitle = "Couldn’t Import Settings";
    public const string ResetFailedTitle = "Couldn’t Reset Settings";

    public const string NotASettingsFile = "That file isn’t a Taltedex settings file.";
    public const string ToolsetsTitle = "Remove All Tool Groups?";
    public const string ToolsetsMessage =
        "This file turns off memory, terminal, web search, subagents and most other tools.";
    public const string ToolsetsAction = "Import Anyway";

    public const string ResetTitle = "Reset All Settings to Defaults?";
    public static string ResetMessage =>
        "Every setting on the computer running Taltedex goes back to its Taltedex default. Keys, bots and chats stay. " +
        "Export Settings… first to keep a copy.";
    public const string ResetAction = "Reset to Defaults";
    public const string Resetting = "Resetting…";
    public const string ResetDone = "Settings reset to Taltedex defaults.";

    public const string ClearModelsTitle = "Clear Favorite & Recent Models?";
    public const string ClearModelsAction = "Clear";
    public const string ClearModelsDone = "Favorite and recent models cleared.";
}

/// <summary>A file the user picked: its bytes, already read.</summary>
public sealed record PickedSettingsFile(byte[] Data);

/// <summary>The file actions on the shared gateway config. The platform supplies picking a file, saving one
/// and showing dialogs through <see cref="ISettingsFileUi" />; writes go through
/// <see cref="GatewayConfigStore.WriteAsync" />.</summary>
public sealed class SettingsFileActions
{
    readonly GatewayConfigStore store;
    readonly ISettingsFileUi ui;
    /// <summary>
    /// 1 while a Reset runs, else 0. It is an int so Interlocked.CompareExchange can claim it.
    /// </summary>
    int resetting;

    // A second Reset tap while the first is still writing stops here, so the progress line is not
    // overwritten halfway and no file is written twice. Volatile: the tap is on the platform's UI
    // thread and nothing promises that is where the write completes.
    public bool Resetting => Volatile.Read(ref resetting) == 1;

    public SettingsFileActions(GatewayConfigStore store, ISettingsFileUi ui)
    {
        this.store = store;
        this.ui = ui;
        ProfileName = "Taltedex";
        // Local time, used only for the export filename. It can be replaced through init.
        Now = () => DateTime.Now;
    }

    /// <summary>The export's filename prefix.</summary>
    public string ProfileName { get; init; }
    public Func<DateTime> Now { get; init; }
    /// <summary>Outcomes only — a server's message can echo a file, which the user's own copy never should.</summary>
    public static Action<string>? Log { get; set; }

    /// <summary>What the result of the last action is saying about itself. Null while no action has
    /// finished. The platform owns where this goes; what it says is not its business.</summary>
    public event Action<string?>? StatusChanged;

    /// <summary>True for the whole of a Reset: the platform disables the row, so a second tap is not offered.</summary>
    public event Action<bool>? ResettingChanged;

    /// <summary>The search's signpost into this page.</summary>
    public async Task<bool> OpenAsync(string target)
    {
        // Null means the target is no action on this page and is left to the caller. Every id
        // besides the three named ones opens the Reset confirmation.
        switch (SettingsSearch.ActionId(target))
        {
            case null:           return false;
            case "export":       await ExportAsync();           break;
            case "import":       await PickImportAsync();       break;
            case "clear-models": await ConfirmClearModelsAsync(); break;
            default:             await ConfirmResetAsync();     break;
        }
        return true;
    }

    public async Task ExportAsync()
    {
        // Clears the last result first so it is not shown beside this action's outcome.
        StatusChanged?.Invoke(null);
        byte[] data;
        try { data = SettingsFile.FileData(await store.FreshAsync()); }
        catch (Exception x) when (IsGatewayFailure(x))
        {
            // Only the exception type is logged, never its message.
            Log?.Invoke("export failed: " + x.GetType().Name);
            ui.Fail(SettingsFileWords.ExportFailedTitle, SettingsErrorText.Load(x));
            return;
        }
        // Nothing is logged when the save returns false.
        if (await ui.SaveAsync(SettingsFile.ExportFileName(ProfileName, Now()), data))
            Log?.Invoke("settings exported");
    }

    public async Task PickImportAsync()
    {
        StatusChanged?.Invoke(null);
        var picked = await ui.PickAsync();
        // A null pick ends here with no dialog and no status.
        if (picked is null) return;
        await ImportFileAsync(picked.Data);
    }

    public async Task ImportFileAsync(byte[] data)
    {
        // A file that does not parse fails before the gateway is read.
        var file = SettingsFile.Parse(data);
        if (file is null)
        {
            ui.Fail(SettingsFileWords.ImportFailedTitle, SettingsFileWords.NotASettingsFile);
            return;
        }
        JsonNode current;
        try { current = await store.FreshAsync(); }
        catch (Exception x) when (IsGatewayFailure(x))
        {
            Log?.Invoke("import read failed: " + x.GetType().Name);
            ui.Fail(SettingsFileWords.ImportFailedTitle, SettingsErrorText.Load(x));
            return;
        }
        // A null result stands for an empty desired config.
        var desired   = SettingsFile.KeepSecrets(file, current) ?? new JsonObject();
        var patch     = ConfigPath.Diff(current, desired);
        // Each leaf of the patch is one change, so {"a":{"b":1,"c":2},"d":3} counts 3.
        var changes   = SettingsImportWords.ChangeCount(patch);
        var toolsetsWereOff = ConfigPath.ClearsEnabledToolsets(current, desired);

        // The tool-group warning is checked first and takes the place of the count confirmation,
        // so only one dialog is shown either way.
        if (toolsetsWereOff)
        {
            if (await ui.ConfirmAsync(
                    SettingsFileWords.ToolsetsTitle,
                    SettingsFileWords.ToolsetsMessage,
                    SettingsFileWords.ToolsetsAction))
                await ApplyImportAsync(patch);
        }
        else if (changes == 0)
        {
            // There is nothing to write, so this sets the status only and shows no dialog.
            StatusChanged?.Invoke(SettingsImportWords.Unchanged);
        }
        else if (await ui.ConfirmAsync(
                     SettingsImportWords.ConfirmTitle,
                     SettingsImportWords.ConfirmMessage(changes),
                     SettingsImportWords.ConfirmAction))
        {
            await ApplyImportAsync(patch);
        }
    }

    async Task ApplyImportAsync(JsonObject patch)
    {
        // On failure no status is set and the Save error text is shown.
        try { await store.WriteAsync(patch); }
        catch (Exception x) when (IsGatewayFailure(x))
        {
            Log?.Invoke("import apply failed: " + x.GetType().Name);
            ui.Fail(SettingsFileWords.ImportFailedTitle, SettingsErrorText.Save(x));
            return;
        }
        Log?.Invoke("settings imported");
        var changes = SettingsImportWords.ChangeCount(patch);
        StatusChanged?.Invoke(SettingsImportWords.Done(changes));
        // The dialog is skipped for zero changes, because the status already says the file
        // matched.
        if (changes > 0) ui.Done(SettingsImportWords.DoneTitle, SettingsImportWords.Settings(changes) + " changed.");
    }

    public async Task ConfirmResetAsync()
    {
        // Early out so a second tap does not open another confirmation. The CompareExchange in
        // ResetAsync is what guards the write.
        if (Resetting) return;
        StatusChanged?.Invoke(null);
        if (!await ui.ConfirmAsync(
                SettingsFileWords.ResetTitle,
                SettingsFileWords.ResetMessage,
                SettingsFileWords.ResetAction)) return;
        await ResetAsync();
    }

    async Task ResetAsync()
    {
        // If another reset claimed the flag between confirmation and here, its events and status
        // are left alone.
        if (Interlocked.CompareExchange(ref resetting, 1, 0) != 0) return;
        ResettingChanged?.Invoke(true);
        StatusChanged?.Invoke(SettingsFileWords.Resetting);
        try
        {
            var defaults = await store.DefaultsAsync();
            // Defaults that are not an object are written as an empty object.
            await store.WriteAsync(defaults as JsonObject ?? new JsonObject());
            Log?.Invoke("settings reset");
            StatusChanged?.Invoke(SettingsFileWords.ResetDone);
        }
        catch (Exception x) when (IsGatewayFailure(x))
        {
            Log?.Invoke("settings reset failed: " + x.GetType().Name);
            // Drops "Resetting…" before the failure dialog appears.
            StatusChanged?.Invoke(null);
            ui.Fail(SettingsFileWords.ResetFailedTitle, SettingsErrorText.Save(x));
        }
        finally
        {
            // Runs on every exit, including exceptions that are not gateway failures, so the row
            // is never left disabled.
            Volatile.Write(ref resetting, 0);
            ResettingChanged?.Invoke(false);
        }
    }

    /// <summary>The composer's model picker favourites and recents. Null where there is no composer.</summary>
    public ModelPrefs? Models { get; init; }

    public async Task ConfirmClearModelsAsync()
    {
        // With no composer this does nothing, not even clearing the status.
        if (Models is not { } prefs) return;
        StatusChanged?.Invoke(null);
        // Counts are read before clearing, so the message names what will be lost.
        var message = SettingsWords.ClearModelsMessage(prefs.Favorites.Count, prefs.Recents.Count);
        if (!await ui.ConfirmAsync(
                SettingsFileWords.ClearModelsTitle, message,
                SettingsFileWords.ClearModelsAction)) return;
        prefs.ClearFavoritesAndRecents();
        Log?.Invoke("model favourites and recents cleared");
        StatusChanged?.Invoke(SettingsFileWords.ClearModelsDone);
    }

    /// <summary>
    /// Only these are reported to the user; any other exception propagates to the caller.
    /// </summary>
    static bool IsGatewayFailure(Exception x) =>
        x is GatewayException or HttpRequestException or OperationCanceledException
            or SettingsSaveRefused or SettingsReadOnly or JsonException;
}
