using System.Collections.Generic;
using System.Linq;

namespace Taltedex.Core.Sessions;

/// <summary>What New Chat does: start directly with a bot and project, or open the sheet.</summary>
public abstract record NewChatStep
{
    /// <summary>
    /// A null ProjectKey starts without a project.
    /// </summary>
    public sealed record Direct(string Bot, string ProjectKey) : NewChatStep;
    public sealed record Sheet(string Picked) : NewChatStep;
}

/// <summary>The bot and folder a new chat starts with.</summary>
public record NewChatStart(string Bot, string Folder);

public static class NewChatCompose
{
    public const string NewProjectTag = "\u001Fnew-project";

    /// Decides New Chat: a single project other than home starts directly; a picked bot starts directly
    /// when no project is asked for; with no bots to offer it starts directly; else the sheet opens.
    public static NewChatStep Decide(IReadOnlyCollection<string> effectiveProjects, string picked,
        bool asksProject, IReadOnlyList<NewChatBot> bots, bool projectChoiceOn = true)
    {
        // A lone "home" does not start directly; it falls through to the later rules. A lone
        // project starts even with no pick, using "default".
        if (effectiveProjects.Count == 1 && effectiveProjects.First() is var chosen && chosen != "home")
            return new NewChatStep.Direct(picked ?? "default", chosen);
        // With project choice off, asksProject has no effect and a pick always starts directly.
        if (picked is not null && (!asksProject || !projectChoiceOn))
            return new NewChatStep.Direct(picked, null);
        // When every bot is hidden and none is "default" or the pick, nothing can be shown. It
        // then starts with the pick, or "default".
        return Offered(bots, picked).Count == 0
            ? new NewChatStep.Direct(picked ?? "default", null)
            : new NewChatStep.Sheet(picked);
    }
    /// The sheet's bots: a hidden one only when it is `default` or the call's pick,
    /// and `default` hoisted to the head.
    public static IReadOnlyList<NewChatBot> Offered(IReadOnlyList<NewChatBot> bots, string picked)
    {
        var shown = bots.Where(b => !b.Hidden || b.Id == "default" || b.Id == picked).ToList();
        // Apart from hoisting "default", the input order is kept.
        return shown.Where(b => b.Id == "default").Concat(shown.Where(b => b.Id != "default")).ToList();
    }

    /// The project choices: saved projects first, then auto projects as folders. An auto project whose
    /// folder is a profile's root is listed only when it is a favorite.
    public static List<NewChatEntry> Entries(
        IReadOnlyDictionary<string, List<SessionProject>> byProfile, IReadOnlyList<string> order,
        IReadOnlySet<string> favorites = null)
    {
        // Saved wins: a key that is saved under one profile and auto under another is listed once,
        // as a project.
        var saved = new HashSet<string>();
        var own = new HashSet<string>();
        foreach (var (profile, projects) in byProfile)
        foreach (var p in projects)
        {
            var key = SessionProjects.KeyOf(p, profile);
            if (!p.IsAuto) saved.Add(key);
            else if (IsAnyProfileHome(p.Root)) own.Add(key);
        }
        var entries = SessionProjects.Entries(byProfile, order);
        var all = entries
            .Where(e => saved.Contains(e.Key)).Select(e => new NewChatEntry(e.Key, e.Label, false)).ToList();
        // With no favorites set, auto projects at a profile root are never listed.
        all.AddRange(entries
            .Where(e => !saved.Contains(e.Key) && (!own.Contains(e.Key) || favorites?.Contains(e.Key) == true))
            .Select(e => new NewChatEntry(e.Key, e.Label, true)));
        return all;
    }
    /// True when a folder is some profile's root: `.taltedex` itself or `.taltedex/profiles/<name>`.
    public static bool IsAnyProfileHome(string folder)
    {
        // Example: "/u/.taltedex/profiles/work/" splits to [u, .taltedex, profiles, work], leaving
        // [profiles, work], so true. "/u/.taltedex/logs" is false. Only the last ".taltedex" counts.
        var parts = folder.Trim().TrimEnd('/').Split('/', System.StringSplitOptions.RemoveEmptyEntries);
        var index = System.Array.LastIndexOf(parts, ".taltedex");
        if (index < 0) return false;
        var rest = parts[(index + 1)..];
        return rest.Length == 0 || (rest.Length == 2 && rest[0] == "profiles");
    }

    /// The sheet's recently-used keys for one bot: favorites first, then its remembered recents, then its
    /// own chats, most recent first.
    public static IEnumerable<string> Recent(string bot, NewChatLast last, IEnumerable<SessionSummary> chats,
        IReadOnlyDictionary<string, List<SessionProject>> byProfile, IEnumerable<string> favorites = null) =>
        (favorites ?? [])
        .Concat(last.Recents(bot))
        .Concat(chats.Where(c => c.Profile == bot).OrderByDescending(c => c.LastActive ?? System.DateTimeOffset.MinValue)
            .Select(c => SessionProjects.KeyOf(c.Cwd, bot, byProfile)));

    /// The folder a project key names, resolved for the call's bot when possible: the bot's own project
    /// record wins over the key. "home" and "id:" keys name nothing.
    public static string Folder(string key, string bot,
        IReadOnlyDictionary<string, List<SessionProject>> byProfile)
    {
        if (key is null || key == "home" || key.StartsWith("id:", System.StringComparison.Ordinal))
            return null;
        // A record with a blank root falls back to the key itself.
        if (byProfile.TryGetValue(bot, out var records)
            && records.FirstOrDefault(p => SessionProjects.KeyOf(p, bot) == key) is { Root: { } root } record
            && root.Trim().Length > 0)
            return record.Root;
        return key;
    }
}

/// One sheet row: an entry and whether it was the last used.
public sealed record NewChatRow(NewChatEntry Entry, bool LastUsed);
