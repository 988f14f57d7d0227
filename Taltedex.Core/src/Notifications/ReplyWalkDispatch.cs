using System.Text.Json.Nodes;

namespace Taltedex.Core.Notifications;

/// <summary>
/// Build-time validated walk dispatch. The extras path must select the exact
/// reply-walk node, that route must exist once, and the pass becomes terminal
/// at the first reply-walk transport So dynamic chat cleanup cannot silently
/// restart/finalize a different listed walk.
/// </summary>
public sealed class ReplyWalkDispatch
{
    readonly JsonNode plan;
    readonly IReadOnlyDictionary<string, Func<Func<string, Task>, Task>> named;
    readonly IReadOnlyDictionary<string, Func<Func<string, Task>, ToastQuietProbe, Task>> bound;
    /// <summary>
    /// Once set, every public entry rethrows this same outcome, so a stop is terminal.
    /// </summary>
    QuietWalkStopped? stopped;
    bool entered;
    readonly JsonNode? originalReply;

    /// <param name="plan">The parsed build plan.</param>
    /// <param name="named">The listed NAMED walks (self-managing framing).</param>
    /// <param name="bound">The SECRET walks' bodies — taken separately,
    /// because the secret's own writes must run under its quiet probe, which
    /// a self-managed walk never sees.</param>
    public ReplyWalkDispatch(
        JsonNode plan,
        IReadOnlyDictionary<string, Func<Func<string, Task>, Task>> named,
        IReadOnlyDictionary<string, Func<Func<string, Task>, ToastQuietProbe, Task>> bound)
    {
        this.plan = plan;
        this.named = named;
        this.bound = bound;
        // ORIGINAL EXTRA: a page-appended appendix named
        // `toasts` that the extras path did NOT select must not claim the
        // secret run — only the terminal reply-walk node may be the original.
        var extras = J.Arr(this.plan, "extras");
        // With no trailing "toasts" extra, originalReply stays null and every reserved extra fails
        // RequireSelection.
        originalReply = extras is { Count: > 0 } && J.Str(extras[^1], "tag") == "toasts"
            ? extras[^1]
            : null;
    }

    bool IsLast(JsonNode extra)
    {
        var extras = J.Arr(plan, "extras");
        // This compares by reference, so a structurally equal copy is not the last extra.
        return extras is { Count: > 0 } && ReferenceEquals(extra, extras[^1]);
    }

    /// <summary>Selected extra: the original terminal `toasts`, a `walks`
    /// entry naming it, or ANY tag="toasts". The build guard is per
    /// STANDALONE-BLOCK ordinal — an appendix reusing the tag earns the guard
    /// even when the selection, the walks ref, and the tag are all clean.</summary>
    public bool Reserves(JsonNode extra)
    {
        // IsLast re-reads the plan. If an extra is appended after construction, the original no
        // longer passes RequireSelection.
        if (originalReply is not null && (ReferenceEquals(extra, originalReply) || IsLast(extra)))
            return true;
        if (J.Str(extra, "tag") == "toasts")
            return true; // the secret's guard: any toasts extra
        return J.Arr(extra, "walks")?.Any(n => J.AsString(n) == "toasts") ?? false; // ordinal guard: THIS extra's walks ref names it
    }

    public void RequireUnique()
    {
        if (stopped is not null) throw stopped;
        // There must be exactly one bound walk, named "toasts", and no named walk may share that
        // name. Storing the failure keeps it sticky.
        if (named.ContainsKey("toasts") || bound.Count != 1
            || !bound.ContainsKey("toasts"))
            throw stopped = QuietWalkStopped.RouteNotUnique();
    }

    public void RequireSelection(JsonNode extra)
    {
        RequireUnique();
        if (!ReferenceEquals(extra, originalReply) || !IsLast(extra))
            throw stopped = new("dispatch", "not-reply-walk");
    }

    /// <summary>Run the reply walk with its real route, or stop terminally.</summary>
    public async Task RunAsync<T>(
        JsonNode extra,
        string tag,
        string walkName,
        T session,
        Func<JsonNode, JsonNode, string, T, ToastQuietProbe> bind,
        Func<string, Task> shot,
        Func<string, ToastQuietProbe, Task> boundShot) where T : class
    {
        if (stopped is not null) throw stopped;
        // Any one of the three signals takes the secret path, which never falls through to the
        // named lookup.
        if (tag == "toasts" || walkName == "toasts" || Reserves(extra))
        {
            try
            {
                RequireSelection(extra);
                // Tag and walk name must both be "toasts", and only one run is allowed per
                // dispatch.
                if (tag != "toasts" || walkName != "toasts" || entered)
                    throw QuietWalkStopped.RouteNotUnique();
                // This is set before the await, so a re-entrant call fails even if this run
                // throws.
                entered = true;
                var body = bound["toasts"];
                var quiet = bind(plan, extra, walkName, session);
                quiet.Checkpoint(QuietPoint.Entry);
                // Every screenshot goes through boundShot with the same quiet probe, between the
                // entry checkpoint and the chat recheck.
                await body(name => boundShot(name, quiet), quiet);
                quiet.RecheckChat();
            }
            catch (QuietWalkStopped outcome)
            {
                stopped = outcome;
                throw;
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                // Any other failure becomes Incomplete and is also terminal. OutOfMemoryException
                // passes through and leaves stopped unset.
                throw stopped = QuietWalkStopped.Incomplete();
            }
            return;
        }
        // An unknown name throws without setting stopped, so the dispatch stays usable.
        if (!named.TryGetValue(walkName, out var namedBody))
            throw new InvalidOperationException("no walk named " + walkName);
        await namedBody(shot);
    }

    /// <summary>
    /// Contrast is a dedicated direct pass (walks [text-scale, high-contrast],
    /// extrasOnly, no url/places) — not the spaces runner. A spaces
    /// plan that ALSO names them remains an ordered-walk plan, and its
    /// contrast urls stay direct.
    /// </summary>
    public static bool IsContrastPass(JsonNode? config)
    {
        // The shape must match exactly: no top-level url, extrasOnly true, and one extra with an
        // empty places list.
        if (config is not JsonObject value
            || value.ContainsKey("url")
            || value["extrasOnly"] is not JsonValue extrasOnly
            || !extrasOnly.TryGetValue<bool>(out var only)
            || !only
            || value["extras"] is not JsonArray { Count: 1 } extras
            || extras[0] is not JsonObject extra
            || J.Arr(extra, "places") is not { Count: 0 })
            return false;
        var walks = J.Arr(extra, "walks");
        // The single walk must equal the tag, and the url must be that tag's fixed loopback
        // address. Anything else is not a contrast pass.
        return walks is { Count: 1 } && J.Str(extra, "tag") is { } tag
            && J.AsString(walks[0]) == tag
            && ((tag == "text-scale" && J.Str(extra, "url") is "http://127.0.0.1:9863")
                || (tag == "high-contrast" && J.Str(extra, "url") is "http://127.0.0.1:9864"));
    }
}
