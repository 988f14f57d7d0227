namespace Taltedex.Core.Browser;

using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// One bot's browser as Taltedex recorded it in the browser-bots file: its status, and the error
/// it reported, if any.
/// </summary>
public sealed record OwnBrowser(string Status, string Error = null)
{
    /// <summary>The entry for this profile, or null when the file does not have the expected schema.</summary>
    public static OwnBrowser Parse(JsonNode value, string profile)
    {
        // The schema must match exactly, or the whole file is ignored.
        if (value is not JsonObject || BrowserJson.Str(value, "schema") != "dispatch-browser.bots.v1") return null;
        if (value["bots"] is not JsonArray bots) return null;
        // When a profile appears twice, the first entry wins.
        var bot = bots.FirstOrDefault(item => BrowserJson.Str(item, "profile") == profile);
        if (bot is null) return null;
        // A missing status reads as "unknown", which NoBrowser treats as still opening.
        var status = BrowserJson.Prefix(BrowserJson.Str(bot, "status") ?? "unknown", 40);
        var error = BrowserJson.Str(bot, "error");
        // An empty error becomes null, so the port message leaves out its extra error paragraph.
        return new(status, error is { Length: > 0 } ? BrowserJson.Prefix(error, 300) : null);
    }
}

/// <summary>
/// What the browser window shows when there is no page to show, with the reason that fits.
/// </summary>
/// <param name="Title">The capitalized lead-in, already without a trailing full stop.</param>
/// <param name="Waiting">
/// Whether this situation resolves on its own, so how long a bot has been watching without an
/// answer reads as one that might still happen.
/// </param>
/// <param name="Action">A button worth showing, or null for an empty view with none.</param>
public sealed record BrowserEmptyCopy(string Title, string Body, bool Waiting = false, BrowserEmptyAction? Action = null)
{
    /// <summary>The label of the update button under this empty page.</summary>
    public const string UpdateButton = "Update the Add‑on";

    /// <summary>
    /// While not known, the view reads as "loading". Once known, no entry for this bot reads as
    /// "older" and suggests updating the add-on. The error is shown only once known.
    /// </summary>
    public static BrowserEmptyCopy NoBrowser(bool known, OwnBrowser own, string name)
    {
        const string computer = "the computer running Taltedex";
        var error = known ? own?.Error : null;
        // Only statuses that clear on their own set Waiting. An unrecognised status falls to the
        // plain default.
        return (known ? (own is null ? "older" : own.Status) : "loading") switch
        {
            "ready" or "starting" or "external" or "unknown" or "loading" => new("Opening " + name + "’s Browser", "It shows here in a moment.", Waiting: true),
            "not_responding" => new(name + "’s Browser Isn’t Responding", "It restarts on its own within a minute.", Waiting: true),
            "no_chrome" => new("Chrome Isn’t Installed", $"{name} needs Google Chrome on {computer} for a browser you can watch. On that computer, download it from google.com/chrome; once it’s installed, {name}’s browser starts by itself."),
            "no_port" or "port_taken" => new(name + "’s Browser Can’t Start", error is not null
                ? $"Another app on {computer} is using what {name}’s browser needs. Once it’s free, the browser starts by itself.\n\n{error}"
                : $"Another app on {computer} is using what {name}’s browser needs. Once it’s free, the browser starts by itself."),
            "config_error" => new(name + "’s Browser Can’t Start", name + "’s settings file on the computer running Taltedex has a mistake in it. Once it’s fixed, the browser starts by itself."),
            "camofox" => new("Browser Can’t Be Shown", name + " uses Camofox, a browser IxdaZo can’t show."),
            "fixed" or "remote" => new("Browser Can’t Be Shown", name + " is connected to a browser IxdaZo can’t reach."),
            "real_profile" => new("No Browser Open", name + " browses with a copy of your browser profile that Taltedex opens for each task. When it opens a page, you’ll see it here."),
            "released" => new("No Browser of Its Own", name + "’s browser was set up by hand, so IxdaZo leaves it alone. When it opens a page IxdaZo can show, you’ll see it here."),
            "off" => new("Browser Watching Is Off", $"The browser add-on is turned off in {name}’s plugins. Turn it on there to watch {name}’s browser here.", Action: BrowserEmptyAction.Plugins),
            "older" => new("No Browser Open", "When " + name + " opens a web page, you’ll see it here live. Update the browser add-on and every bot keeps a browser of its own, ready to watch any time."),
            _ => new("No Browser Open", "When " + name + " opens a web page, you’ll see it here live."),
        };
    }

    /// <summary>
    /// What to show when the installed add-on is behind this version of Taltedex, with the drift it
    /// listed, if any.
    /// </summary>
    public static BrowserEmptyCopy AddOnOff(JsonNode health)
    {
        // The drift words come without a trailing full stop, so the sentence adds one.
        var words = BrowserHealth.DriftWords(health);
        var detail = words is not null
            ? "This version of Taltedex changed something the browser add‑on needs: " + words + "."
            : "This version of Taltedex changed something the browser add‑on needs.";
        // Only Need equal to Off gets the Update button. Drift gets the wait message instead.
        return BrowserAddOn.Need(health).GetValueOrDefault() == BrowserAddOnNeed.Off
            ? new BrowserEmptyCopy("Browser Add‑on Is Off", detail
                + " Add‑on " + BrowserAddOn.WantedVersion + " fixes this. Update it to watch your bots’ browsers again.", Action: BrowserEmptyAction.Update)
            : new BrowserEmptyCopy("Browser Add‑on Is Off", detail
                + " Reinstalling won’t help — an add‑on update for this Taltedex is on the way.");
    }
}

/// <summary>
/// Typing kept back in order, up to <see cref="Limit"/> inputs.
/// </summary>
public sealed class PendingTyping(int limit = 400)
{
    /// <summary>
    /// Limit is fixed when the queue is made, 400 by default.
    /// </summary>
    public int Limit { get; } = limit;
    private readonly List<BrowserInput> _items = [];

    public bool IsEmpty => _items.Count == 0;
    /// <summary>
    /// This is a live view of the queue, so it changes as Add, Take and Clear run.
    /// </summary>
    public IReadOnlyList<BrowserInput> Items => _items;

    public PendingTypingOutcome Add(BrowserInput input)
    {
        // Inputs that are not typing are never kept.
        if (!input.IsTyping) return PendingTypingOutcome.Ignored;
        // When full, the new input is dropped and earlier typing stays as it was.
        if (_items.Count >= Limit) return PendingTypingOutcome.Full;
        _items.Add(input);
        // First means the queue just went from empty to one, so a caller can start its one-off
        // work then.
        return _items.Count == 1 ? PendingTypingOutcome.First : PendingTypingOutcome.Kept;
    }

    /// <summary>Takes everything kept, oldest first, leaving it empty.</summary>
    public List<BrowserInput> Take()
    {
        // The copy is taken before clearing, so the returned list outlives the Clear.
        var taken = new List<BrowserInput>(_items);
        _items.Clear();
        return taken;
    }

    public void Clear() => _items.Clear();
}

/// <summary>
/// The window's reconnect timing: 1, 2, 4 and 8 seconds, then 10 seconds for every later attempt.
/// </summary>
public static class BrowserReconnect
{
    /// <summary>
    /// Attempt 1 gives 2^0 = 1, and attempt 4 gives 8. Attempt 5 would give 16, capped to 10.
    /// Attempt 0 or below still waits 1 second.
    /// </summary>
    public static double Delay(int attempt) => Math.Min(10, Math.Pow(2, Math.Max(0, attempt - 1)));
}

/// <summary>
/// When a change of the app's connection means the browser link should be restored, and when the
/// watch should dial again now.
/// </summary>
public static class BrowserLinkRule
{
    /// <summary>
    /// Whether leaving <paramref name="old"/> for <paramref name="new"/> is something the pages
    /// need putting back together. A sign-out or an outage is not one, since there is nothing
    /// left to put together.
    /// </summary>
    public static bool Restored(Rpc.ConnectionState old, Rpc.ConnectionState @new) => @new switch
    {
        Rpc.ConnectionState.Offline or Rpc.ConnectionState.SignedOut => false,
        Rpc.ConnectionState.Open => old != Rpc.ConnectionState.Open,
        Rpc.ConnectionState.Connecting => old == Rpc.ConnectionState.Offline,
        _ => false,
    };

    /// <summary>
    /// Whether the watch should dial again now: the window is shown, neither stopped nor ended,
    /// has no socket, and is retrying.
    /// </summary>
    public static bool WatchDialsNow(bool shown, bool stopped, bool ended, bool hasSocket, bool retrying) =>
        shown && !stopped && !ended && !hasSocket && retrying;
}

/// <summary>What one chat row's own help says about watching its bot's browser.</summary>
public static class BrowserMenuRule
{
    /// <summary>the wording "Watch Browser" already has, shared with the browser's own window title.</summary>
    public const string Title = "Watch Browser";

    // "Offline" and dimmed when offline, otherwise no caption.
    public static (string Help, bool Dimmed) ChatItem(bool offline) => offline ? ("Offline", true) : (null, false);
}
