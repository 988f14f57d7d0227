using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taltedex.Core.Settings;

namespace Taltedex.Core.Shell;

/// <summary>
/// What the settings file walk checks: About's four buttons, the exported file, the dialogs each
/// action asks with, and what the stand-in saw written past a mark (GET /__settings/state: its
/// <c>writes</c> and <c>reads</c>, each entry with its time <c>at</c>, its <c>method</c> and its
/// <c>params</c>). Each check returns what went wrong, or null.
/// </summary>
public static class SettingsFileWalkProof
{
    public const string ConfigWrite = "PUT /api/config";
    public const string DefaultsRead = "GET /api/config/defaults";

    /// <summary>The setting the walk's edited file changes, and the value it changes it to.</summary>
    public const string EditedKey = "timezone";
    public const string EditedValue = "Pacific/Chatham";

    /// <summary>The stand-in's calls, writes and reads together, that came after <paramref name="mark"/>.</summary>
    static List<JsonNode> After(JsonNode state, double mark) =>
        (J.Arr(state, "writes") ?? []).Concat(J.Arr(state, "reads") ?? []).OfType<JsonNode>()
            .Where(c => (J.Num(c, "at") ?? 0) > mark).ToList();

    /// <summary>The time of the last call the stand-in saw, or 0: later calls are the next action's.</summary>
    public static double Mark(JsonNode state) =>
        After(state, double.MinValue).Select(c => J.Num(c, "at") ?? 0).DefaultIfEmpty(0).Max();

    /// <summary>About's buttons in the order they are laid out: Export, Import, Clear Model Favorites, Reset.</summary>
    public static string? ButtonsRead(IReadOnlyList<string?> shown) =>
        WalkProof.Order([.. shown.Select(s => s ?? "")],
            [SettingsFileWords.Export, SettingsFileWords.Import, SettingsFileWords.ClearModels, SettingsFileWords.Reset],
            "About's settings file buttons");

    /// <summary>The export's name: the profile, then this minute's date and time (or the minute
    /// before, when the clock turned while it saved).</summary>
    public static string? ExportNamed(string name, DateTime now) =>
        name == SettingsFile.ExportFileName("Taltedex", now) || name == SettingsFile.ExportFileName("Taltedex", now.AddMinutes(-1))
            ? null : $"the export is named “{name}”, not “{SettingsFile.ExportFileName("Taltedex", now)}”";

    /// <summary>The exported bytes are a settings file and carry no key, token or password.</summary>
    public static string? ExportClean(byte[] data)
    {
        if (SettingsFile.Parse(data) is not { } config) return "the exported file isn't a settings file";
        // Leaving the secrets out of a clean config changes nothing.
        return JsonNode.DeepEquals(config, SettingsFile.KeepSecrets(config, null))
            ? null : "the exported file carries a key, token or password";
    }

    /// <summary>No config write reached the gateway past the mark.</summary>
    public static string? NothingWritten(JsonNode state, double mark, string what) =>
        After(state, mark).FirstOrDefault(c => J.Str(c, "method") == ConfigWrite) is null
            ? null : $"{what} wrote the gateway's config";

    /// <summary>No call of any kind reached the gateway's settings past the mark.</summary>
    public static string? NoSettingsCall(JsonNode state, double mark, string what) =>
        After(state, mark).FirstOrDefault() is { } call ? $"{what} called {J.Str(call, "method")}" : null;

    /// <summary>The defaults weren't read past the mark: only a confirmed Reset reads them.</summary>
    public static string? NoDefaultsRead(JsonNode state, double mark, string what) =>
        After(state, mark).Any(c => J.Str(c, "method") == DefaultsRead) ? $"{what} read the gateway's defaults" : null;

    /// <summary>The failed import of a file that isn't one: its title, its reason and OK.</summary>
    public static string? NotSettingsReads(string? title, string? text, string? close)
    {
        if (title != SettingsFileWords.ImportFailedTitle) return $"the failure is titled {title}";
        if (text != SettingsFileWords.NotASettingsFile) return $"the failure says “{text}”";
        return close == "OK" ? null : $"the failure's button is {close}, not OK";
    }

    /// <summary>An exported file with one setting changed, and the patch its import must write.</summary>
    public static (byte[] Data, JsonObject Patch) Edit(byte[] exported)
    {
        if (J.Parse(Encoding.UTF8.GetString(exported).TrimStart('\uFEFF')) is not JsonObject file
            || J.Obj(file, "config") is not JsonObject config)
            throw new InvalidOperationException("the exported file isn't a settings file");
        config[EditedKey] = EditedValue;
        var data = Encoding.UTF8.GetBytes(file.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        return (data, new JsonObject { [EditedKey] = EditedValue });
    }

    static string? Asks(string? title, string? text, string? primary, string? close,
        string wantTitle, string wantText, string wantPrimary)
    {
        if (title != wantTitle) return $"the confirmation is titled {title}, not {wantTitle}";
        if (text != wantText) return $"“{wantTitle}” says “{text}”, not “{wantText}”";
        if (primary != wantPrimary) return $"“{wantTitle}” offers {primary}, not {wantPrimary}";
        return close == "Cancel" ? null : $"“{wantTitle}” closes with {close}, not Cancel";
    }

    /// <summary>The import's confirmation for the edited file's one change.</summary>
    public static string? ImportConfirmReads(string? title, string? text, string? primary, string? close) =>
        Asks(title, text, primary, close, SettingsImportWords.ConfirmTitle, SettingsImportWords.ConfirmMessage(1),
            SettingsImportWords.ConfirmAction);

    /// <summary>The import's report: the HUD and the status line, for one change.</summary>
    public static string? ImportedReads(string? hudTitle, string? hudMessage, string? status)
    {
        if (hudTitle != SettingsImportWords.DoneTitle) return $"the HUD is titled {hudTitle}";
        if (hudMessage != SettingsImportWords.Settings(1) + " changed.") return $"the HUD says “{hudMessage}”";
        return status == SettingsImportWords.Done(1) ? null : $"the status says “{status}”";
    }

    /// <summary>Clear Model Favorites' confirmation, for the stars and recents there are.</summary>
    public static string? ClearModelsConfirmReads(string? title, string? text, string? primary, string? close,
        int favorites, int recents) =>
        Asks(title, text, primary, close, SettingsFileWords.ClearModelsTitle,
            SettingsWords.ClearModelsMessage(favorites, recents), SettingsFileWords.ClearModelsAction);

    /// <summary>Reset's confirmation.</summary>
    public static string? ResetConfirmReads(string? title, string? text, string? primary, string? close) =>
        Asks(title, text, primary, close, SettingsFileWords.ResetTitle, SettingsFileWords.ResetMessage,
            SettingsFileWords.ResetAction);

    /// <summary>Exactly one config write past the mark, carrying exactly <paramref name="config"/>.</summary>
    static string? WroteOnce(JsonNode state, double mark, JsonNode config, string what)
    {
        var writes = After(state, mark).Where(c => J.Str(c, "method") == ConfigWrite).ToList();
        if (writes.Count != 1) return $"{what} wrote the config {writes.Count} times, not once";
        var sent = J.Get(writes[0]["params"], "config");
        return JsonNode.DeepEquals(sent, config) ? null : $"{what} wrote {sent?.ToJsonString() ?? "nothing"}, not {config.ToJsonString()}";
    }

    /// <summary>The confirmed import wrote the edited file's one change, once.</summary>
    public static string? ImportWritten(JsonNode state, double mark, JsonObject patch) =>
        WroteOnce(state, mark, patch, "the import");

    /// <summary>The confirmed Reset read the defaults and wrote them, once.</summary>
    public static string? ResetWritten(JsonNode state, double mark, JsonNode defaults) =>
        !After(state, mark).Any(c => J.Str(c, "method") == DefaultsRead) ? "the Reset didn't read the gateway's defaults"
        : WroteOnce(state, mark, defaults as JsonObject ?? new JsonObject(), "the Reset");
}
