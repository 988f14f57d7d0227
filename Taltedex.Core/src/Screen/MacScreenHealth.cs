using System.Text.Json;
using System.Text.Json.Nodes;
using Taltedex.Core.Net;

namespace Taltedex.Core.Screen;

/// <summary>Reads the plugin status from Mac and normalizes its two released GET names.</summary>
public sealed class MacScreenHealthReader(IScreenRest rest) : IScreenHealthReader
{
    /// <summary>Plugin status URL.</summary>
    public const string CurrentPath = "/api/plugins/ixdazo-screen/health";

    /// <summary>Compatibility status URL.</summary>
    public const string LegacyPath = "/api/plugins/dispatch-screen/health";
    /// <summary>
    /// Each route attempt gets its own limit, so a call where both routes time out can take about
    /// 16 seconds.
    /// </summary>
    public static readonly TimeSpan Limit = TimeSpan.FromSeconds(8);

    /// <summary>Which released route shape answered last.</summary>
    public enum Route { Current, Legacy }

    /// <summary>PathOf.</summary>
    public static string PathOf(Route route) => route == Route.Current ? CurrentPath : LegacyPath;

    private readonly object _gate = new();
    private Route? _remembered;

    /// <summary>Route that last succeeded.</summary>
    public Route? Remembered { get { lock (_gate) return _remembered; } }

    private Task<JsonNode?>? _inFlight;

    /// <summary>Until detached finishes, callers share it.</summary>
    public Task<JsonNode?> ReadAsync()
    {
        lock (_gate)
        {
            // A fetch still running is handed to every caller, so overlapping reads make one
            // request. A finished task is replaced, so no result is reused.
            if (_inFlight is { IsCompleted: false } again) return again;
            // The fetch runs on the thread pool, so the lock is released before any network wait.
            var next = Task.Run(FetchAsync);
            _inFlight = next;
            return next;
        }
    }

    private async Task<JsonNode?> FetchAsync()
    {
        // Try the remembered route first, then the other one.
        var order = Remembered == Route.Legacy
            ? new[] { Route.Legacy, Route.Current }
            : new[] { Route.Current, Route.Legacy };
        // Only a 404 moves on to the next route. Any other gateway error or a timeout faults the
        // task and leaves Remembered as it was.
        foreach (var route in order)
        {
            try
            {
                var text = await ScreenTimeout.Run(Limit, ct => rest.RestAsync("GET", PathOf(route), ct)).ConfigureAwait(false);
                // The route is remembered before parsing, so a route that answers with unreadable
                // JSON still counts as working.
                lock (_gate) _remembered = route;
                return Parse(text);
            }
            catch (GatewayException ex) when (ex.Code == "http" && ex.Status == 404)
            {
                // Older plugin surface: keep trying the other path.
            }
        }
        // Both routes answered 404. Forgetting the route makes the next fetch start with Current
        // again.
        lock (_gate) _remembered = null;
        return null;
    }

    private static JsonNode? Parse(string text)
    {
        // Malformed JSON yields null, the same result as no plugin at all.
        try { return JsonNode.Parse(text); } catch (JsonException) { return null; }
    }
}

/// <summary>Hard bound on any request to the plugin.</summary>
public static class ScreenTimeout
{
    /// <summary>Cancelled.</summary>
    public sealed class Expired : Exception
    {
        public Expired() : base("The screen request took too long.") { }
    }

    /// <summary>Run a bounded request.</summary>
    public static async Task<T> Run<T>(TimeSpan limit, Func<CancellationToken, Task<T>> work, CancellationToken ct = default)
    {
        // The linked source stops the work on the caller's cancellation as well as on the
        // deadline. Only the deadline case becomes Expired.
        using var job = CancellationTokenSource.CreateLinkedTokenSource(ct);
        job.CancelAfter(limit);
        try
        {
            return await work(job.Token).ConfigureAwait(false);
        }
        catch (Exception) when (job.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            // Only the deadline ended it: hand the caller a typed error they can show plainly.
            throw new Expired();
        }
    }
}
