using System.Globalization;
using System.Text.Json.Nodes;
namespace Taltedex.Core.Screen;

/// One tick of the screenshot watch: read the recent sessions and, when the newest one
/// has moved on, read its latest messages for a screenshot. A found shot goes on `Shot`
/// even if we already show it; the owner dedups on the shot id.
public sealed class ScreenshotPoller(
    Func<Task<List<RecentScreenSession>>> sessions,
    Func<string, int, Task<List<JsonNode>>> messages)
{
    /// What a tick with nothing to show means — the two have different next states.
    public enum Empty { None, Unreachable }

    /// <summary>
    /// Both delegates are settable so the owner can replace either read after construction; the
    /// next tick uses whatever is set then.
    /// </summary>
    public Func<Task<List<RecentScreenSession>>> Sessions { get; set; } = sessions;
    public Func<string, int, Task<List<JsonNode>>> Messages { get; set; } = messages;

    /// The newest screenshot found in the newest session.
    public Action<ScreenShot> Shot { get; set; } = _ => { };
    /// A tick that found nothing to show.
    public Action<Empty> Emptied { get; set; } = _ => { };

    /// Every session the list read returned, newest first. The owner keeps the ids as an
    /// acceptance list for realtime events.
    public Action<List<RecentScreenSession>> SeenSessions { get; set; } = _ => { };

    private string? _seen;   // the latest session this feed read to its end
    private bool _found;     // has this feed ever shown a screenshot?
    /// Consecutive ticks that failed. One stumble is not Unreachable.
    private int _failures;

    public async Task PollAsync()
    {
        try
        {
            var found = await Sessions();
            // SeenSessions gets the whole list, ahead of the gate below.
            SeenSessions?.Invoke(found);
            // An empty list clears the gate, so the same session is read again as soon as it
            // reappears. A successful read also ends any failure run.
            if (found.Count == 0) { _seen = null; _failures = 0; Emptied?.Invoke(Empty.None); return; }

            // Gate on the newest session's own activity.
            var newest = found[0];
            // The round-trip "R" form means any change in last-active time makes a new mark, e.g.
            // "s1:1715000000.25".
            var mark = newest.Id + ":" + newest.Active.ToString("R", CultureInfo.InvariantCulture);
            if (mark == _seen) return;

            // Latest-first, and widen only while nothing has ever shown.
            var rows = await Messages(newest.Id, _found ? 8 : 40);

            // The gate advances only after the messages read succeeds, so a failed read retries
            // the same session next tick.
            _seen = mark;
            _failures = 0;
            var hit = ScreenshotRules.LatestShot(rows);
            if (hit is not null) { _found = true; Shot?.Invoke(hit); }
            else Emptied?.Invoke(Empty.None);
        }
        catch
        {
            // The next tick retries.
            _failures += 1;
            // The first failure stays silent; the second and every later consecutive failure
            // reports Unreachable.
            if (_failures >= 2) Emptied?.Invoke(Empty.Unreachable);
        }
    }
}
