using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Taltedex.Core.Bots;

namespace Taltedex.Core.Sessions;

/// <summary>The last bot used, the last project picked for each bot, and each bot's recent projects,
/// kept in the device store.</summary>
public sealed class NewChatLast(IDeviceStore store)
{
    public const string BotKey = "hqn.newChat.lastBot", ProjectsKey = "hqn.newChat.lastProjects",
        RecentsKey = "hqn.newChat.recentProjects";
    // The disclosure: show everything up to six, else five
    public const int ShowAllUpTo = 6, ShownWhenMany = 5;
    // The stored value for an explicit "no project" pick
    public const string None = "";
    /// The last bot used; `null` when nothing decodes.
    public string Bot => store.Read(BotKey) is string s ? Decode<string>(s) : null;
    /// The last project for this bot; none reads as `null`.
    public string Project(string bot) => Map<string>(ProjectsKey).GetValueOrDefault(bot);
    /// This bot's recents, most recent first.
    public IReadOnlyList<string> Recents(string bot) => Map<List<string>>(RecentsKey).GetValueOrDefault(bot) ?? [];
    /// Remembers one pick: stores the bot and, for a project, bumps it to the head (capped at eight).
    public void Note(string bot, string project)
    {
        store.Write(BotKey, JsonSerializer.Serialize(bot));
        var projects = Map<string>(ProjectsKey);
        // A null project is stored as None (""). Project then returns "" for an explicit
        // no-project pick, and null only when nothing was ever noted for the bot.
        projects[bot] = project ?? "";
        store.Write(ProjectsKey, JsonSerializer.Serialize(projects));
        // No-project picks never touch the recents.
        if (project is null) return;
        var recents = Map<List<string>>(RecentsKey);
        // Example: recents [a, b, c] and pick b give [b, a, c]. The older copy is dropped, and the
        // head plus Take(7) caps the list at eight.
        recents[bot] = [project, .. (recents.GetValueOrDefault(bot) ?? []).Where(k => k != project).Take(7)];
        store.Write(RecentsKey, JsonSerializer.Serialize(recents));
    }

    /// <summary>
    /// A missing key and undecodable JSON both give an empty map. The next Note then overwrites the
    /// stored value.
    /// </summary>
    private Dictionary<string, T> Map<T>(string key) =>
        store.Read(key) is string s ? Decode<Dictionary<string, T>>(s) ?? [] : [];
    private static T Decode<T>(string s)
    {
        try { return JsonSerializer.Deserialize<T>(s); }
        // Corrupt storage is a missing memory, not a crash.
        catch (JsonException) { return default; }
    }

    /// The disclosed list: everything up to six; else recents present here in
    /// order, then the rest, to five, flagging whether anything is hidden.
    public static (IReadOnlyList<string> Shown, bool More) Shown(IReadOnlyList<string> all, IEnumerable<string> recent)
    {
        // Six or fewer come back as given, unreordered by recents.
        if (all.Count <= ShowAllUpTo) return (all, false);
        var known = new List<string>();
        // Recents go first. The Contains check drops recents no longer offered, and known drops
        // repeats. Example: eight entries and recent [x, g] with x gone give g, then the first
        // four of the others.
        foreach (var k in recent.Concat(all))
            if (all.Contains(k) && !known.Contains(k)) known.Add(k);
        return ([.. known.Take(ShownWhenMany)], true);
    }
    /// Whether a row matches the stored pick: `null` is no pick, and `""` is
    /// the explicit Home pick, which matches the `null` row.
    public static bool Marks(string stored, string row) => stored is not null && (stored == "" ? row is null : row == stored);
    /// Where a picker opens: this call's pick when still offered, else the memory when
    /// still offered, else `default` if offered, else the first.
    public static string OpensOn(string picked, string last, IReadOnlyList<string> ids) =>
        picked is not null && ids.Contains(picked)
            ? picked
            : last is not null && ids.Contains(last)
                ? last
                : ids.Contains("default") ? "default" : (ids.FirstOrDefault() ?? "default");
}
