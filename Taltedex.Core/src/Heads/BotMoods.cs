/*
 * Keeps one visible mood per profile out of a stream of gateway events. HandleEvent maps each
 * event type to Set (held by the dwell), Once (shown at once) or Clear, and SetAsking layers open
 * tickets on top. Every change to a profile's State goes through PlanLocked, which arms a one-shot
 * Timer for the state's Due instant. When that timer fires, Tick either re-arms it, promotes the
 * held Next mood, or drops the profile. Three dictionaries share one lock. Changed is raised only
 * after the lock is released and only when the visible mood actually moved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Taltedex.Core.Rpc;

namespace Taltedex.Core.Heads;

/// <summary>
/// What a bot is up to, in plain words — the single thing every head keys off.
///
/// A run is a wall of events: thinking, words, a tool call, thinking again, a tool, then the
/// answer. The face needs a beat that means "thinking, running something" rather than strobing on
/// every one of them, and a *ticket* — a question waiting on a human — needs to be the loudest of
/// all, because that is the one thing that stops work and wants somebody. So this collapses the
/// stream into one mood with three rules: a following mood must hold for <see cref="Dwell" />
/// before it shows (the crossfade smooths it, the dwell decides it), <c>asking</c> precedes
/// everything while its ticket is open, and <c>done</c>/<c>failed</c> each flash once and yield to
/// idle rather than clinging like Thinking would.
///
/// <para>A bot's dwell timer is computed from its state and the monotonic clock, not
/// captured by a callback. Exact instants flip atomically; no async continuation is left holding a
/// stale "still thinking" moment after a tool call has arrived.</para>
///
/// <para>Everything here is shared across heads — the window bus and the island both speak it —
/// so context menu and taskbar entry can never disagree.</para>
/// </summary>
public sealed class BotMoods
{
    /// How long, in seconds, a following mood must hold before it shows.
    public const double Dwell = 2.2;

    /// A mood nobody has heard anything about for this many seconds is dropped.
    public const double StaleSeconds = 1200;

    /// <summary>
    /// Process-wide instance that the window bus and the island both read, so they see the same
    /// state.
    /// </summary>
    public static BotMoods Shared { get; } = new();

    /// The one value upper-layer WPF tests may inject. Runtime mood semantics remain untouched.
    public Func<double> Clock { get; set; } = DefaultClock;

    /// Apps tests disable platform timer registration; core tests use the deterministic clock.
    public bool UsesTimers { get; set; } = true;

    /// The pose moved — one event, never a poll. The window bus tints a bot only while this is
    /// in the active set.
    public event Action<string>? Changed;

    /// Tools that do something, not merely look. Named after this fleet's own deployment;
    /// anything absent from the table is guessed by <see cref="Guess" />.
    private static readonly Dictionary<string, BotMood> KnownTools = new(StringComparer.Ordinal)
    {
        ["terminal"] = BotMood.Running,
        ["execute_code"] = BotMood.Running,
        ["process_manage"] = BotMood.Running,
        ["close_terminal"] = BotMood.Running,
        ["read_terminal"] = BotMood.Reading,
        ["read_file"] = BotMood.Reading,
        ["web_extract"] = BotMood.Reading,
        ["skill_view"] = BotMood.Reading,
        ["vision_analyze"] = BotMood.Reading,
        ["video_analyze"] = BotMood.Reading,
        ["web_search"] = BotMood.Searching,
        ["search_files"] = BotMood.Searching,
        ["session_search"] = BotMood.Searching,
        ["x_search"] = BotMood.Searching,
        ["skills_list"] = BotMood.Searching,
        ["write_file"] = BotMood.Writing,
        ["patch"] = BotMood.Writing,
        ["memory"] = BotMood.Writing,
        ["todo"] = BotMood.Writing,
        ["todo_list"] = BotMood.Writing,
        ["cronjob_manage"] = BotMood.Writing,
        ["skill_manage"] = BotMood.Writing,
        ["message_agent"] = BotMood.Messaging,
        ["send_message"] = BotMood.Messaging,
        ["delegate_task"] = BotMood.Messaging,
        ["image_generate"] = BotMood.Making,
        ["video_generate"] = BotMood.Making,
        ["text_to_speech"] = BotMood.Making,
        ["clarify"] = BotMood.Asking,
    };

    /// Split a tool name's underscores out and look for a verb. Matching whole tokens, not
    /// substrings, so a browser tool never reads as web search and "list" is a search, not a list.
    private static readonly string[] SearchWords = { "search", "find", "query", "lookup", "list" };
    /// <summary>
    /// Each list is matched against whole letter-only tokens. Guess checks the lists in a fixed
    /// order, search through browse, so the first list with a hit decides the mood.
    /// </summary>
    private static readonly string[] MessageWords = { "send", "reply", "post", "message", "email", "mail", "notify", "invite", "share", "forward", "comment" };
    private static readonly string[] MakeWords = { "image", "video", "audio", "speech", "generate", "render", "draw" };
    private static readonly string[] WriteWords = { "create", "update", "write", "edit", "add", "insert", "patch", "upload", "delete", "remove", "set", "save", "move" };
    private static readonly string[] ReadWords = { "get", "read", "fetch", "view", "open", "download", "retrieve", "describe", "show" };
    private static readonly string[] BrowseWords = { "browse", "navigate", "click", "scroll", "screenshot", "screen" };

    /// <summary>
    /// Guards _states, _asking and _timers together; every read or write of the three happens under
    /// it.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Current state per profile; a profile with no entry shows as asleep (MoodFor returns null).
    /// </summary>
    private readonly Dictionary<string, State> _states = new(StringComparer.Ordinal);
    /// <summary>
    /// Kept apart from _states, so Clear and Tick never drop an open ticket; only SetAsking and
    /// Reset remove entries.
    /// </summary>
    private readonly HashSet<string> _asking = new(StringComparer.Ordinal);
    /// <summary>
    /// At most one pending timer per profile; PlanLocked disposes the previous one before arming a
    /// new one.
    /// </summary>
    private readonly Dictionary<string, Timer> _timers = new(StringComparer.Ordinal);

    /// <summary>
    /// Which face a tool shows — honest about what is happening: reading a site is Reading,
    /// generating an image is Making, sending something away is Messaging, and a tool with no
    /// known verb is left as "running". Faces here are tuned to this fleet's
    /// tool names (<c>terminal</c>, <c>read_file</c>, <c>web_search</c>, <c>browser_navigate</c>…);
    /// a fork on another toolset can restyle the table to its own.
    /// Components split on <c>_</c>, so a MESSAGING_SEND arrives as "messaging_send" — still a send.
    ///
    /// "What this tool is called" is core logic, not head presentation: the name-to-face table, the
    /// token matching that tells a browser tool from web search, a tool named "list" from a list —
    /// all of it decides which face the bot wears, so it answers identically everywhere. The island
    /// reads it through <see cref="MoodBridge" /> rather than keeping a second copy.
    /// </summary>
    public static BotMood? FromTool(string? raw)
    {
        // A null, empty or all-blank name yields null, and HandleEvent then leaves the mood as it
        // was.
        var name = raw?.Trim();
        if (string.IsNullOrEmpty(name)) return null;
        // The prefix is ten characters long, so "functions.read_file" becomes "read_file".
        if (name.StartsWith("functions.", StringComparison.Ordinal))
            name = name[10..];

        // The lookup is ordinal and case-sensitive, so "READ_FILE" misses the table and reaches
        // Guess as "read_file", where the token "read" still gives Reading.
        if (KnownTools.TryGetValue(name, out var known)) return known;

        // These prefix checks are also case-sensitive, and they run before Guess so that
        // "browser_open" reads as Browsing rather than Reading.
        if (name.StartsWith("browser_", StringComparison.Ordinal)
            || name.StartsWith("computer_use", StringComparison.Ordinal))
            return BotMood.Browsing;

        return Guess(name.ToLowerInvariant());
    }

    private static BotMood Guess(string lower)
    {
        // A word is a run of letters, so underscores, digits and dots all split words:
        // "messaging_send" gives {messaging, send}.
        var words = new HashSet<string>(StringComparer.Ordinal);
        // The loop runs to i == Length inclusive; at that point letter is false, which flushes a
        // word that runs to the end of the name.
        for (int start = -1, i = 0; i <= lower.Length; i++)
        {
            var letter = i < lower.Length && char.IsLetter(lower[i]);
            if (letter && start < 0) start = i;
            else if (!letter && start >= 0) { words.Add(lower[start..i]); start = -1; }
        }
        bool Any(string[] list)
        {
            foreach (var w in list) if (words.Contains(w)) return true;
            return false;
        }
        // Search is checked first, so "search_and_send" is Searching even though "send" is a
        // message word; a name with no matching token ends as Running.
        if (Any(SearchWords)) return BotMood.Searching;
        if (Any(MessageWords)) return BotMood.Messaging;
        if (Any(MakeWords)) return BotMood.Making;
        if (Any(WriteWords)) return BotMood.Writing;
        if (Any(ReadWords)) return BotMood.Reading;
        if (Any(BrowseWords)) return BotMood.Browsing;
        return BotMood.Running;
    }

    /// What is a profile doing right now — null while it is asleep. The island reads this rather
    /// than reaching into <see cref="BotMoods" />' internals.
    public BotMood? MoodFor(string? profile)
    {
        // An open ticket outranks the stored mood, and the state is still kept underneath it for
        // when the ticket closes.
        if (string.IsNullOrEmpty(profile)) return null;
        lock (_lock)
            return _asking.Contains(profile) ? BotMood.Asking
                : _states.TryGetValue(profile, out var s) ? s.Mood : null;
    }

    /// When the current mood began (RunAnimation's clock) — the island animates from here so its
    /// sprite is in phase with the taskbar windows rather than restarting on every mood change.
    public double? Since(string? profile)
    {
        // The asking pose has no recorded start, so this returns null while a ticket is open even
        // if a State exists.
        if (string.IsNullOrEmpty(profile)) return null;
        lock (_lock)
            return _asking.Contains(profile) ? null
                : _states.TryGetValue(profile, out var s) ? s.Since : null;
    }

    /// <summary>
    /// Follow one gateway event. <paramref name="profile" /> may be null — a bot reached directly
    /// carries no attribution, and there is nothing to show it on.
    ///
    /// <paramref name="replayed" /> marks an event being delivered again from the buffer after a
    /// reconnect, rather than heard now. Replayed events only clear a finished run and start no
    /// animation: a hundred-message backlog would otherwise be a second of changing faces, and would
    /// land out of date anyway once the chase finds the live run somewhere further along.
    /// </summary>
    public void Handle(RpcEvent e, string? profile, bool replayed = false)
        => HandleEvent(e.Type, profile, J.Str(e.Payload, "name"), J.Str(e.Payload, "status"), replayed);

    /// The same rules from sheet types rather than event tags — the island's bridge pushes a poll
    /// as a synthesised (type, name) pair, and this keeps one copy of them.
    public void HandleEvent(string type, string? profile, string? toolName = null, string? status = null, bool replayed = false)
    {
        // Events with no profile are dropped before any state is touched.
        if (string.IsNullOrEmpty(profile)) return;
        if (replayed)
        {
            // A replayed completion or error removes the finished run's state; every other
            // replayed event is ignored.
            if (type is "message.complete" or "error") Clear(profile); // the run is over; do nothing to show it
            return;
        }
        switch (type)
        {
            case "message.start": Set(profile, BotMood.Thinking); break;
            // Both tool events map the name through FromTool; if it yields null the current mood
            // is kept.
            case "tool.generating":
            case "tool.start":
                if (FromTool(toolName) is { } t) Set(profile, t); break;
            // A finished tool returns to Thinking, which goes through the dwell like any other
            // mood.
            case "tool.complete": Set(profile, BotMood.Thinking); break;
            case "message.delta": Set(profile, BotMood.Replying); break;
            case "thinking.delta":
            case "reasoning.delta": Set(profile, BotMood.Thinking); break;
            case "reasoning.available": Set(profile, BotMood.Thinking); break;
            case "message.complete":
                // A missing status counts as a normal finish and shows Done.
                var outcome = status ?? "";
                if (outcome == "interrupted") { Clear(profile); break; }
                // Any status containing "error", in any case (for example "provider_error"), shows
                // Failed; "interrupted" shows nothing and clears the run.
                Once(profile, outcome.Contains("error", StringComparison.OrdinalIgnoreCase)
                    ? BotMood.Failed : BotMood.Done);
                break;
            case "error": Once(profile, BotMood.Failed); break;
            // Event types not listed here fall through and change nothing.
            case "session.interrupt": Clear(profile); break;
        }
    }

    /// The set of profiles with a ticket open — supplied by the caller (the window bus watches
    /// blocker events; the island reads the same broker). Overrides everything else while set.
    /// Mood is a hint, not authority — a bot nobody is currently speaking with may have a pending
    /// question on the server side.
    public void SetAsking(string? profile, bool on)
    {
        if (string.IsNullOrEmpty(profile)) return;
        bool changed;
        lock (_lock)
        {
            // The visible mood is compared before and after, so a bot whose stored mood is already
            // Asking (from the clarify tool) raises no event when its ticket opens.
            var was = _asking.Contains(profile) ? BotMood.Asking : (_states.TryGetValue(profile, out var s) ? s.Mood : (BotMood?)null);
            if (on) _asking.Add(profile); else _asking.Remove(profile);
            var @is = _asking.Contains(profile) ? BotMood.Asking : (_states.TryGetValue(profile, out var s2) ? s2.Mood : (BotMood?)null);
            changed = was != @is;
        }
        if (changed) Notify(profile);
    }

    /// A run began on this profile. A turn already carrying a mood is left as it is — the animation
    /// never restarts mid-turn just because another event arrived.
    public void Started(string? profile)
    {
        if (string.IsNullOrEmpty(profile)) return;
        var now = Clock();
        // The existence check and the insertion below take the lock together.
        lock (_lock)
        {
            if (_states.ContainsKey(profile)) return;
            _states[profile] = new State { Mood = BotMood.Thinking, Since = now, Heard = now };
            PlanLocked(profile);
        }
        Notify(profile);
    }

    /// A run is over — a sent askID ended without a completion event, or the gateway is gone.
    /// A posing moment that landed late is left to linger on its own clock rather than cut off.
    public void Settle(string? profile)
    {
        if (string.IsNullOrEmpty(profile)) return;
        Clear(profile, s => !s.Mood.IsOnce());
    }

    /// Forget everyone — the gateway went away, so nothing it had to say still holds.
    public void Reset()
    {
        List<string> changed;
        List<Timer> timers;
        lock (_lock)
        {
            // The union also covers profiles that only had a ticket open, so their heads hear
            // about the reset too.
            changed = _states.Keys.Union(_asking, StringComparer.Ordinal).ToList();
            _states.Clear();
            _asking.Clear();
            // Timers are collected under the lock but disposed, and listeners notified, after it
            // is released.
            timers = _timers.Values.ToList();
            _timers.Clear();
        }
        foreach (var timer in timers) timer.Dispose();
        foreach (var p in changed) Notify(p);
    }

    /// Show a mood directly, with no dwell — the settings window's preview, which the owner is
    /// looking at precisely to see how it reads.
    public void Show(BotMood mood, string? profile)
    {
        if (string.IsNullOrEmpty(profile)) return;
        var now = Clock();
        lock (_lock)
        {
            // Replaces the state outright with no Next, so the dwell is skipped and any held mood
            // is discarded.
            _states[profile] = new State { Mood = mood, Since = now, Heard = now };
            PlanLocked(profile);
        }
        Notify(profile);
    }

    /// <summary>
    /// Runs on the timer's thread, or is called directly when UsesTimers is off; it decides from
    /// Clock and the stored state, not from which timer fired.
    /// </summary>
    public void Tick(string? profile)
    {
        if (string.IsNullOrEmpty(profile)) return;
        var changed = false;
        Timer? stale = null;
        lock (_lock)
        {
            // This removes the timer that just fired (or a newer one); it is disposed after the
            // lock is released.
            if (_timers.Remove(profile, out var timer)) stale = timer;
            if (_states.TryGetValue(profile, out var state))
            {
                var now = Clock();
                // Fired early, within a 20 ms tolerance of timer jitter, or the deadline moved (a
                // fresh event pushed Heard forward), so it only re-arms the timer.
                if (now < Due(state) - .02)
                {
                    PlanLocked(profile);
                }
                else if (state.Next is { } mood)
                {
                    // The held mood takes over with a new Since, while Heard keeps the time of the
                    // last real event for the stale deadline.
                    _states[profile] = new State { Mood = mood, Since = now, Heard = state.Heard };
                    PlanLocked(profile);
                    changed = true;
                }
                else
                {
                    // No held mood means either a mood with an end ran its length or nothing was
                    // heard for StaleSeconds; the profile goes back to asleep.
                    _states.Remove(profile);
                    changed = true;
                }
            }
        }
        stale?.Dispose();
        if (changed) Notify(profile);
    }

    private void Set(string profile, BotMood mood)
    {
        var now = Clock();
        var changed = false;
        lock (_lock)
        {
            // A profile with no state shows the new mood at once; the dwell only holds back a
            // change from a mood already showing.
            if (!_states.TryGetValue(profile, out var s))
            {
                _states[profile] = new State { Mood = mood, Since = now, Heard = now };
                PlanLocked(profile);
                changed = true;
            }
            else
            {
                // Every event refreshes Heard, which pushes the stale deadline out even when the
                // mood doesn't change.
                s.Heard = now;
                // Same mood as showing: Since is kept, so the animation doesn't restart.
                if (s.Mood == mood) { s.Next = null; PlanLocked(profile); } // back to where it was — a held change is forgotten, not applied late
                else if (!s.Mood.IsOnce() && (s.Mood != BotMood.Idle || mood == BotMood.Idle) && now - s.Since < Dwell) // the thought holds a beat
                {
                    s.Next = mood;
                    PlanLocked(profile);
                }
                else
                {
                    // Otherwise it shows now: for example, Thinking since t=0 and Replying at
                    // t=3.0, since 3.0 - 0 is at least 2.2.
                    _states[profile] = new State { Mood = mood, Since = now, Heard = now };
                    PlanLocked(profile);
                    changed = true;
                }
            }
        }
        if (changed) Notify(profile);
    }

    /// A moment with an end — <see cref="BotMood.Done" /> and <see cref="BotMood.Failed" /> — shows
    /// at once (the crowning beat of a turn is allowed to land late; dwelling would delay it of
    /// its own visibility) and replaces whatever was in flight.
    private void Once(string profile, BotMood mood)
    {
        var now = Clock();
        lock (_lock)
        {
            // Replaces the whole State, so a held Next is dropped and Since restarts. Listeners
            // are notified even when the same mood repeats.
            _states[profile] = new State { Mood = mood, Since = now, Heard = now };
            PlanLocked(profile);
        }
        Notify(profile);
    }

    /// <summary>Removes the profile's mood, or only one that <paramref name="which"/> picks, with
    /// the check in the same lock.</summary>
    private void Clear(string profile, Func<State, bool>? which = null)
    {
        Timer? stale = null;
        bool had;
        lock (_lock)
        {
            if (which is not null && (!_states.TryGetValue(profile, out var s) || !which(s))) return;
            // Only the stored mood is removed; an open ticket in _asking survives, and listeners
            // hear nothing if there was no state.
            had = _states.Remove(profile);
            if (_timers.Remove(profile, out var timer)) stale = timer;
        }
        stale?.Dispose();
        if (had) Notify(profile);
    }

    private static double Due(State state)
    {
        // A mood with an end expires at Since plus its Length().
        if (state.Mood.IsOnce()) return state.Since + state.Mood.Length();
        // A held change is due when the current mood has shown for Dwell, for example Since 0
        // gives 2.2.
        if (state.Next != null) return state.Since + Dwell;
        // Otherwise the deadline is staleness: last heard at 100 s means due at 1300 s.
        return state.Heard + StaleSeconds;
    }

    /// <summary>
    /// Must be called with _lock held. Every state change ends here so the timer always matches the
    /// latest Due.
    /// </summary>
    private void PlanLocked(string profile)
    {
        if (_timers.Remove(profile, out var timer)) timer.Dispose();
        // With UsesTimers off no timer is armed, and the caller drives Tick itself.
        if (!UsesTimers || !_states.TryGetValue(profile, out var state)) return;
        // Due at 2.2 with the clock at 1.0 gives 1200 ms; a deadline already past still waits the
        // 10 ms floor instead of firing inline.
        var milliseconds = Math.Max(10, (int)Math.Ceiling((Due(state) - Clock()) * 1000));
        // One-shot (the period is Infinite); the callback re-enters through Tick, which takes the
        // lock itself.
        _timers[profile] = new Timer(_ => Tick(profile), null, milliseconds, Timeout.Infinite);
    }

    /// <summary>
    /// Every caller here invokes it after leaving _lock, so handlers run without the lock held.
    /// </summary>
    private void Notify(string profile) => Changed?.Invoke(profile);

    /// <summary>
    /// Mutable: Set updates Heard and Next in place, while other paths replace the whole object.
    /// Since is when the mood began showing, Heard is the last event, and Next is the mood being
    /// held back.
    /// </summary>
    private sealed class State { public BotMood Mood; public double Since, Heard; public BotMood? Next; }
    /// <summary>
    /// Seconds on the monotonic Stopwatch clock, so wall-clock adjustments can't move a deadline.
    /// </summary>
    private static double DefaultClock() => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
}
