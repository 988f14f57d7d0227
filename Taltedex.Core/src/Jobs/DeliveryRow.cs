#pragma warning disable CS8632

namespace Taltedex.Core.Jobs;

/// <summary>
/// One checkbox for the run-on selector. <paramref name="Selectable"/> false means the target can't take
/// results yet. <paramref name="Note"/> says why.
/// </summary>
public sealed record DeliveryRow(string Id, string Title, string? Note, bool Selectable, bool Checked);

/// <summary>
/// Where a job's results go. The stored value is a comma-separated list of targets.
/// </summary>
public static class JobDelivery
{
    /// <summary>
    /// The one delivery a job always has.
    /// </summary>
    public const string Fallback = "local";

    /// <summary>
    /// Display names handed to the target labeler.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Labels =
        new Dictionary<string, string> { ["local"] = LocalLabel };

    public const string LocalLabel = "Run History Only";

    public const string NeedsHomeChannel = "Set a home channel first";

    /// <summary>
    /// The targets a job delivers to, as saved: trimmed, without blanks or repeats. An empty value yields
    /// local.
    /// </summary>
    public static List<string> Parse(string value)
    {
        // Where runs in order, so the first copy of a repeated target wins and order is kept: " a,
        // b,a,," gives [a, b].
        var seen = new HashSet<string>();
        var targets = value.Split(',').Select(t => t.Trim())
            .Where(t => t.Length > 0 && seen.Add(t)).ToList();
        // An empty or all-blank value still yields a target, so callers never get an empty list.
        return targets.Count == 0 ? [Fallback] : targets;
    }
    /// <summary>
    /// Toggle one target, keeping the rule that a job delivers somewhere: turning the last one off keeps it
    /// rather than saving nothing.
    /// </summary>
    public static string Toggle(string value, string target, bool @checked)
    {
        var targets = Parse(value);
        if (@checked)
        {
            // A newly checked target goes at the end. Checking one already saved leaves the list
            // unchanged apart from normalizing it.
            return string.Join(",", targets.Contains(target) ? targets : [.. targets, target]);
        }
        // Unchecking a target that isn't saved, or the only one left, returns the parsed list
        // unchanged.
        if (!targets.Contains(target) || targets.Count == 1)
        {
            return string.Join(",", targets);
        }
        return string.Join(",", targets.Where(t => t != target));
    }
    /// <summary>
    /// Toggle one target among the non-local ones, dropping local. Picking local, or removing the last
    /// target, yields local alone.
    /// </summary>
    public static string Pick(string value, string target)
    {
        // Local replaces every chat rather than joining them.
        if (target == Fallback)
        {
            return Fallback;
        }
        // Local is dropped before the toggle: Pick("local", "x") gives "x", and Pick("x", "x")
        // gives "local".
        var chats = Parse(value).Where(t => t != Fallback).ToList();
        var at = chats.IndexOf(target);
        if (at >= 0)
        {
            chats.RemoveAt(at);
        }
        else
        {
            chats.Add(target);
        }
        return chats.Count == 0 ? Fallback : string.Join(",", chats);
    }
    /// <summary>
    /// Split rows into connected ones, bot chats, and the titles of rows that are neither selectable nor
    /// checked.
    /// </summary>
    public static (List<DeliveryRow> Connected, List<DeliveryRow> NeedsHome, List<string> Unavailable) Groups(
        IEnumerable<DeliveryRow> rows)
    {
        var connected = new List<DeliveryRow>();
        var needs = new List<DeliveryRow>();
        var unavailable = new List<string>();
        foreach (var row in rows)
        {
            // This test comes first, so an unavailable bot chat lands in the unavailable titles,
            // while a checked one stays in the home-channel group.
            if (!row.Selectable && !row.Checked)
            {
                unavailable.Add(row.Title);
            }
            else if (row.Id.StartsWith("bot-chat:"))
            {
                needs.Add(row);
            }
            else
            {
                connected.Add(row);
            }
        }
        return (connected, needs, unavailable);
    }
    /// <summary>
    /// With any real target checked, History Only shows unchecked. <see cref="Parse"/> itself keeps both so
    /// a hand-edited job survives a round trip.
    /// </summary>
    public static List<DeliveryRow> HistoryOnlyBeside(List<DeliveryRow> rows)
    {
        // Nothing needs to change here, so the caller's own list instance is returned.
        if (!rows.Any(r => r.Checked && r.Id != Fallback))
        {
            return rows;
        }
        return rows.Select(r => r.Id == Fallback ? r with { Checked = false } : r).ToList();
    }
    /// <summary>
    /// The sentence shown under the home-channel group, chats named. Null with none.
    /// </summary>
    public static string? NeedsHomeNote(IReadOnlyList<string> names)
    {
        if (names.Count == 0)
        {
            return null;
        }
        // ["A", "B", "C"] becomes "A, B and C".
        var chats = names.Count == 1
            ? names[0]
            : $"{string.Join(", ", names.Take(names.Count - 1))} and {names[^1]}";
        return $"{chats} {(names.Count == 1 ? "needs" : "need")} a home channel first: send /sethome in the chat "
             + "that should get results.";
    }
    /// <summary>
    /// Same targets in the same order, ignoring blanks, spacing and repeats.
    /// </summary>
    public static bool Same(string a, string b)
    {
        // Order counts: "a,b" and "b,a" are not the same.
        return Parse(a).SequenceEqual(Parse(b));
    }
    /// <summary>
    /// One target's display name. Local gets <see cref="LocalLabel"/>. A bot chat gets its bot's name from
    /// <paramref name="botNames"/> when one is known; without one the target's name, or its id, is made
    /// readable.
    /// </summary>
    public static string Title(DeliveryTarget target, IReadOnlyDictionary<string, string> botNames)
    {
        if (target.Id == Fallback)
        {
            return LocalLabel;
        }
        if (target.Id.StartsWith("bot-chat:"))
        {
            // "bot-chat:7" gives the bot id "7".
            var botId = target.Id["bot-chat:".Length..];
            // An empty known name counts as unknown.
            if (botNames.TryGetValue(botId, out var name) && name.Length > 0)
            {
                return $"Bot Chat ({name})";
            }
            return JobWords.ReadableTargetName(target.Name.Length == 0
                ? $"Bot Chat ({botId})"
                : target.Name, null);
        }
        // A known platform name takes precedence over the name the target reports.
        return JobWords.PlatformNames.TryGetValue(target.Id, out var known)
            ? known
            : (target.Name.Length == 0 ? JobWords.TitleCase(target.Id) : target.Name);
    }
    /// <summary>
    /// The rows of the run-on selector, Local first. A target without a home channel shows but is
    /// selectable only while checked. A saved target that no supplier reports stays visible and checked at
    /// the end.
    /// </summary>
    public static List<DeliveryRow> Rows(
        IReadOnlyList<DeliveryTarget> targets,
        string value,
        CronOrigin? origin = null,
        IReadOnlyDictionary<string, string>? chatNames = null,
        IReadOnlyDictionary<string, string>? botNames = null)
    {
        botNames ??= new Dictionary<string, string>();
        var selected = Parse(value);
        var targetList = targets.ToList();
        // Local is inserted when missing, or moved to the front, and the other targets keep their
        // order.
        var local = targetList.FindIndex(t => t.Id == Fallback);
        if (local < 0)
        {
            targetList.Insert(0, new DeliveryTarget(Fallback, "Local", true, null));
        }
        else if (local != 0)
        {
            var moved = targetList[local];
            targetList.RemoveAt(local);
            targetList.Insert(0, moved);
        }
        var originPlatform = JobWords.Known(origin?.Platform);
        // A target shows when it has a home channel, is saved itself, or no saved chat of it stands in for it.
        var chats = targetList.Where(t => t.HomeTargetSet || selected.Contains(t.Id)
            || !selected.Any(o => o.StartsWith(t.Id + ":")
                                  || o == "origin" && originPlatform == t.Id)).Select(t =>
        {
            // A target that needs a home channel stays selectable while checked, so it can still
            // be unchecked.
            var checked_ = selected.Contains(t.Id);
            var needsHome = t.Id != Fallback && !t.HomeTargetSet;
            return new DeliveryRow(t.Id, Title(t, botNames), needsHome ? NeedsHomeChannel : null,
                !needsHome || checked_, checked_);
        }).ToList();
        // Saved targets no supplier reports still show, checked, titled by their id when nothing better is known.
        var known = targetList.Select(t => t.Id).ToHashSet();
        // This copy means adding bot names never writes into the caller's chatNames. A bot name
        // replaces a chat name under the same key.
        var names = new Dictionary<string, string>(chatNames ?? new Dictionary<string, string>());
        foreach (var (id, name) in botNames)
        {
            names["bot-chat:" + id] = name;
        }
        // Unreported targets are appended in saved order, after every reported one.
        foreach (var gone in selected.Where(t => !known.Contains(t)))
        {
            var label = JobWords.HumanDeliverTarget(gone, origin, Labels, false, names);
            // An empty label falls back to the raw id.
            chats.Add(new DeliveryRow(gone, label.Length == 0 ? gone : label, null, true, true));
        }
        return chats;
    }
}
