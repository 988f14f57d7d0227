/*
 * Feeds the shell's top-bar search. Results turns places, bot choices, cached recent sessions,
 * settings entries and actions into MoreSearch items, lets MoreSearch group and rank them, then
 * flattens the groups into ShellSearchHit rows that each carry an open callback. Sessions come
 * from a static cache refreshed in the background at most every 30 seconds, so a search uses
 * whatever was read last and never waits on the network. Open sends a chosen hit first through
 * OpenQuickly, which may route it to a settings window, and otherwise navigates by the hit's kind
 * and id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Taltedex.Core.BotPages;
using Taltedex.Core.Settings;
using Taltedex.Core.Shell;
using IxdaZo.Pages;
using IxdaZo.Services;
using IxdaZo.Shell;

namespace IxdaZo.Features.BotPages;

/// <summary>
/// The search matching and grouped rows live in Taltedex.Core, so this
/// owns only the sources.
/// </summary>
public static class MoreSearchHook
{
    /// <summary>The conversations the search reaches: the in-memory
    /// recents window, refreshed off the thread here.</summary>
    private static IReadOnlyList<Taltedex.Core.Model.SessionRow> _sessions =
        System.Array.Empty<Taltedex.Core.Model.SessionRow>();
    /// <summary>
    /// MinValue makes the first Results call start a read.
    /// </summary>
    private static DateTimeOffset _sessionsRead = DateTimeOffset.MinValue;
    /// <summary>
    /// Keeps a second background read from starting while one is pending.
    /// </summary>
    private static bool _reading;

    /// <summary>The shell's search fold, shaped for the top bar. The
    /// hit is resolved against the same groups the model built, so a
    /// selected chip's highlight tracks the shown row.</summary>
    public static IReadOnlyList<ShellSearchHit> Results(
        string query, IReadOnlyList<Taltedex.Core.Model.Bot> bots)
    {
        // Starts a refresh but returns at once, so this call's results use the previous cache.
        RefreshSessions();
        var trimmed = query.Trim();
        // Each place's own keywords are joined with any extra words MoreSearch.MorePageWords holds
        // for that place id.
        var catalog = Places.All.Select(p => new MoreSearch.Item(
            p.Id, p.Title, "Sidebar",
            Array.Empty<string>().Concat(p.Keywords).Concat(
                MoreSearch.MorePageWords.TryGetValue(p.Id, out var extra)
                    ? extra : Array.Empty<string>()).ToArray(),
            p.Glyph));
        var bots2 = BotChoiceStore.Choices(bots).Select(b => new MoreSearch.Item(
            b.Name, b.DisplayName,
            MoreSearch.BotDetail(b.Name, b.DisplayName),
            new[] { b.Name, b.Description ?? "" }));
        // Session ids are encoded as "profile|id" so Open can split them back into the two
        // ChatDestination arguments.
        var sessions = _sessions.Where(s => !MoreSearch.HiddenSession(s.Title))
            .Select(s => new MoreSearch.Item(s.Profile + "|" + s.Id,
                MoreSearch.SessionTitle(s.Title), SessionDetail(s, bots),
                new[] { s.Preview ?? "" }));
        // kanban and command-center count as available only when their place maps to a page other
        // than PlaceholderPage.
        var ported = new MoreSearch.ActionFacts(true, Ported("kanban"),
            Ported("command-center"));
        var groups = MoreSearch.Results(trimmed, catalog, bots2, sessions,
            MoreSearch.SettingsShown(SettingsSearch.Index), MoreSearch.Actions(ported));
        // StartRow yields a (group, row) pair, and only the hit at that position is flagged; for
        // example (0, 0) marks the first row of the first group.
        var start = MoreSearch.StartRow(groups, trimmed);
        var hits = new List<ShellSearchHit>();
        for (var g = 0; g < groups.Count; g++)
        {
            for (var r = 0; r < groups[g].Rows.Count; r++)
            {
                // kind and item are locals of the loop body, so each callback captures its own row
                // rather than the shared counters g and r.
                var kind = groups[g].Kind;
                var item = groups[g].Rows[r];
                hits.Add(new ShellSearchHit(item.Title,
                    item.Detail.Length > 0 ? item.Detail : MoreSearch.Title(kind),
                    () => Open(kind, item, bots),
                    g == start.Item1 && r == start.Item2));
            }
        }
        return hits;
    }

    private static bool Ported(string place) =>
        Places.All.Any(p => p.Id == place && p.Page != typeof(PlaceholderPage));

    private static void RefreshSessions()
    {
        // Skips when a read is pending or the last successful read was under 30 seconds ago.
        if (_reading || DateTimeOffset.UtcNow - _sessionsRead < TimeSpan.FromSeconds(30))
            return;
        // Without a client the cache stays as it is and no retry time is set.
        if (AppState.Client is not { } client)
            return;
        _reading = true;
        // On failure the timestamp is backdated by 20 of the 30 seconds, so the next attempt can
        // start about 10 seconds later.
        _ = Task.Run(async () =>
        {
            try
            {
                _sessions = (await client.SessionsAsync()).Recents.Rows;
                _sessionsRead = DateTimeOffset.UtcNow;
            }
            catch (Exception)
            {
                // Retried soon rather than lost for the full interval.
                _sessionsRead = DateTimeOffset.UtcNow - TimeSpan.FromSeconds(20);
            }
            finally
            {
                // Cleared in finally so a failed read does not block later refreshes.
                _reading = false;
            }
        });
    }

    private static string SessionDetail(Taltedex.Core.Model.SessionRow s,
        IReadOnlyList<Taltedex.Core.Model.Bot> bots)
    {
        // Prefers the bot's display name; a profile with no matching bot is shown through
        // ProfileName.Readable.
        var bot = bots.FirstOrDefault(b => b.Name == s.Profile)?.DisplayName
            ?? ProfileName.Readable(s.Profile);
        if (s.LastActive is not { } at)
            return bot;
        // Compared by local calendar date, so a session active late the previous evening reads
        // "Yesterday" even if under 24 hours ago; older ones show month, day and year in the
        // current culture.
        var day = at.ToLocalTime().Date;
        var today = DateTime.Today;
        string dated = day == today ? "Today"
            : day == today.AddDays(-1) ? "Yesterday"
            : day.ToString("MMM d, yyyy", System.Globalization.CultureInfo.CurrentCulture);
        return bot + " · " + dated;
    }

    private static void Open(Taltedex.Core.BotPages.MoreSearch.Kind kind,
        MoreSearch.Item item, IReadOnlyList<Taltedex.Core.Model.Bot> bots)
    {
        // Only OpenQuickly's OpenSettings result is handled here; any other result falls through
        // to the kind-based switch.
        switch (Taltedex.Core.Shell.OpenQuickly.Route(kind, item))
        {
            case Taltedex.Core.Shell.OpenQuickly.OpenSettings o:
                SettingsWindows.Show(o.Argument);
                return;
            default:
                break;
        }
        switch (kind)
        {
            case MoreSearch.Kind.GoTo:
                Navigator.Open(item.Id);
                break;
            case MoreSearch.Kind.Bots:
            {
                // A bot no longer in the list is ignored, with no navigation.
                var bot = bots.FirstOrDefault(b => b.Name == item.Id);
                if (bot is not null)
                    Navigator.Go(new BotChatDestination(bot));
                break;
            }
            case MoreSearch.Kind.Sessions:
            {
                // Splits at the first '|', matching the "profile|id" encoding built in Results;
                // the hit's title becomes the chat title.
                var split = item.Id.IndexOf('|');
                Navigator.Go(new ChatDestination(item.Id[..split], item.Id[(split + 1)..],
                    item.Title, ""));
                break;
            }
            case MoreSearch.Kind.Actions:
            {
                // Unknown action ids do nothing; the last two share the command-center page and
                // pass their id through as its argument.
                switch (item.Id)
                {
                    case "new-chat":
                        Navigator.Open("sessions", "new-chat");
                        break;
                    case "new-bot":
                        Navigator.Open("profiles", "new");
                        break;
                    case "new-task":
                        Navigator.Open("kanban", "new-task");
                        break;
                    case "restart-gateway":
                    case "update-taltedex":
                        Navigator.Open("command-center", item.Id);
                        break;
                }
                break;
            }
        }
    }
}
