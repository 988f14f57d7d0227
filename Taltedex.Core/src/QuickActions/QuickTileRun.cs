using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core.Chat;
using Taltedex.Core.Jobs;
using Taltedex.Core.Net;

namespace Taltedex.Core.QuickActions;

/// What running a shortcut said: the words to show, as done or as failed.
public abstract record QuickTileSaid
{
    public sealed record Done(string Words) : QuickTileSaid;

    public sealed record Failed(string Words) : QuickTileSaid;
}

/// Running a shortcut against the gateway, the same on every host.
public static class QuickTileRun
{
    /// What the user's told when the message couldn't be sent.
    public const string DidNotGoThrough = "That didn’t go through. Try again.";

    /// What a shortcut notification says when the gateway refuses a message it tried to send in
    /// the background.
    public const string MessageRefused = "Your gateway didn’t accept the message.";

    /// What a shortcut notification says when the background send came back unconfirmed: the message
    /// may or may not have arrived.
    public static string MessageUnconfirmed(string bot) =>
        "IxdaZo couldn’t confirm the message arrived. Check " + (bot.Length == 0 ? "this bot" : bot) + "’s chat before running the shortcut again.";

    /// The gateway's jobs as a shortcut's task can name them — null when they aren't known, when
    /// the scope isn't every job, or when the list is empty, which a runtime reads as "can't vouch
    /// for any".
    public static IReadOnlySet<string>? WorldJobs(IReadOnlyList<CronJob>? jobs, string? scope = "all") =>
        jobs is null || scope != "all" || jobs.Count == 0 ? null : jobs.Select(j => j.Key).ToHashSet();

    /// The profile and job id a tile's job task names — off the gateway's jobs when given,
    /// otherwise split off the key on its first bar. Null when the key can't name one.
    public static (string Profile, string Id)? Job(string key, IReadOnlyList<CronJob>? jobs)
    {
        // When a job list is given only an exact key match counts. A missing key gives null, with
        // no fallback to splitting.
        if (jobs is not null)
        {
            var found = jobs.FirstOrDefault(j => j.Key == key);
            return found is null ? null : (found.Owner, found.Id);
        }
        var cut = key.IndexOf('|');
        // The key splits on its first bar: "ops|42" gives ("ops", "42") and "a|b|c" gives ("a",
        // "b|c"). A leading, trailing or absent bar names nothing.
        return cut <= 0 || cut == key.Length - 1 ? null : (key[..cut], key[(cut + 1)..]);
    }

    /// <summary>
    /// Starts a job's run for a <c>runJob</c> shortcut. A run that outlasts the wait carries on
    /// on the gateway and still counts as started.
    /// </summary>
    public static async Task<QuickTileSaid> RunJobAsync(JobsApi api, string owner, string id, string name,
        TimeSpan? timeout = null, CancellationToken ct = default)
    {
        try
        {
            // Without a timeout the wait is JobTimeout, 15 seconds.
            await api.RunOnceAsync(id, owner, timeout ?? JobTimeout, null, ct).ConfigureAwait(false);
        }
        catch (RestorePauseException)
        {
        }
        catch (GatewayException e) when (e.Code == "timeout")
        {
            // Still running.
        }
        catch (GatewayException e)
        {
            // Other gateway refusals become Failed. Exceptions that aren't gateway ones propagate
            // to the caller.
            return new QuickTileSaid.Failed(Refusal(e, "the job"));
        }

        // A restore pause and a timeout both reach here and report the job as running.
        return new QuickTileSaid.Done("Running " + name);
    }

    /// What a refused request said: the gateway's own words when they carry a reason, names for
    /// the commoner codes, and a status otherwise.
    public static string Refusal(GatewayException e, string what)
    {
        // Status 0 takes JobErrors' wording, and any body is ignored.
        if (e.Status == 0) return JobErrors.Reason(e);
        if (e.Status == 404)
            return "Your gateway doesn’t have " + what + ". Update the IxdaZo add-on, or open IxdaZo to check.";
        // Reasons are tried in order: a string detail, then detail.message, then error. Empty
        // strings are skipped.
        if (e.Body is not null && J.Parse(e.Body) is { } node)
        {
            if (J.Str(node, "detail") is { Length: > 0 } detail) return detail;
            if (J.Str(J.Get(node, "detail"), "message") is { Length: > 0 } refusal) return refusal;
            if (J.Str(node, "error") is { Length: > 0 } error) return error;
        }
        // 409 gets its own wording only when the body gave no reason.
        return e.Status == 409 ? "That’s already running." : $"Your gateway didn’t accept {what} ({e.Status}).";
    }

    /// <summary>
    /// A shortcut's message, sent without bringing an app forward: find the chat, say the
    /// words, wait for the gateway's answer. <c>chatId</c> gives the gateway's id of the chat.
    /// </summary>
    public static async Task<QuickTileSaid> SendInBackgroundAsync(TaltedexClient client, string profile, string name,
        Func<CancellationToken, Task<string?>> chatId, string words, CancellationToken ct = default)
    {
        string? id;
        try
        {
            // Cancellation is rethrown to the caller. Any other failure to find the chat becomes
            // DidNotGoThrough, and a null id is passed on as is.
            id = await chatId(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return new QuickTileSaid.Failed(DidNotGoThrough);
        }

        await using var chat = client.OpenChat(profile, id, name);
        // An unconfirmed send counts as failed, so the user checks the chat before running the
        // shortcut again and sending a duplicate.
        return await chat.SendAsync(words, ct).ConfigureAwait(false) switch
        {
            SendOutcome.Sent => new QuickTileSaid.Done("Sent to " + name),
            SendOutcome.Unconfirmed => new QuickTileSaid.Failed(MessageUnconfirmed(name)),
            _ => new QuickTileSaid.Failed(MessageRefused),
        };
    }

    /// The jobs the editor may list for a tile: every job the gateway offers, plus the tile's
    /// own job when it isn't among them. One row per job id, in list order.
    public static IReadOnlyList<(string Key, string Name)> JobChoices(
        QuickTile tile, IEnumerable<(string Key, string Name)> jobs)
    {
        var seen = new HashSet<string>();
        // The first occurrence of a job key wins.
        var all = jobs.Where(j => seen.Add(j.Key)).ToList();
        var kept = tile.Job;
        // The tile's own job is appended last, so the editor still shows it when the gateway no
        // longer lists it.
        if (kept is { Length: > 0 } && !seen.Contains(kept)) all.Add((kept, tile.JobName ?? tile.Name));
        return all;
    }

    /// The tile's job choice taken: which job it runs and how it said its name — the name
    /// follows the choice until the name was typed by hand.
    public static QuickTile PickJob(QuickTile tile, string key, IReadOnlyList<(string Key, string Name)> jobs, bool nameTouched)
    {
        // An empty key clears the job.
        var job = string.IsNullOrEmpty(key) ? null : key;
        // An unknown key yields a default tuple, so the job name becomes null and the tile's name
        // is kept.
        var name = jobs.FirstOrDefault(j => j.Key == job).Name;
        return tile with { Job = job, JobName = name, Name = !nameTouched && name is not null ? name : tile.Name };
    }

    /// <summary>
    /// Runs a routine's steps: the background ones (jobs through <c>runJob</c>, messages through
    /// <c>send</c>) first, in their order, then the last of the others — the page, chat or tile
    /// the routine ends on — through <c>open</c>. A step this build can't read, or one that throws,
    /// counts as failed and the rest still run; cancellation stops the run.
    /// </summary>
    public static async Task<RoutineRunResult> RunRoutineAsync(IReadOnlyList<QuickRoutineStep> steps, string name,
        Func<QuickRoutineStep, CancellationToken, Task<QuickTileSaid>> runJob,
        Func<QuickRoutineStep, CancellationToken, Task<QuickTileSaid>> send,
        Func<QuickRoutineStep, CancellationToken, Task> open, CancellationToken ct = default)
    {
        int succeeded = 0;
        var lastError = "";
        // Only the last foreground step runs, so an earlier page or chat never flashes by first.
        var foreground = steps.LastOrDefault(s => s.KnownKind is { } k && !k.IsBackground());
        // The callbacks act on the app's window, so each step resumes where the run began.
        foreach (var step in steps)
        {
            try
            {
                if (step.KnownKind is not { } kind)
                    lastError = QuickTileRules.NewerApp;
                else if (kind.IsBackground())
                {
                    var said = await (kind == QuickRoutineStepKind.RunJob ? runJob : send)(step, ct).ConfigureAwait(true);
                    if (said is QuickTileSaid.Done) succeeded++;
                    else if (said is QuickTileSaid.Failed failed) lastError = failed.Words;
                }
                // An earlier foreground step is passed over, and counts as done.
                else if (!ReferenceEquals(step, foreground))
                    succeeded++;
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                lastError = DidNotGoThrough;
            }
        }
        if (foreground is not null)
        {
            try
            {
                await open(foreground, ct).ConfigureAwait(true);
                succeeded++;
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                lastError = DidNotGoThrough;
            }
        }
        var ok = succeeded == steps.Count;
        var badge = ok ? "Done" : succeeded == 0 ? "Failed" : succeeded + "/" + steps.Count;
        QuickTileSaid summary = ok
            ? new QuickTileSaid.Done("Ran " + name)
            : new QuickTileSaid.Failed(succeeded == 0 ? lastError : badge + " steps of " + name + " ran. " + lastError);
        return new RoutineRunResult(ok, badge, summary, foreground, succeeded, steps.Count, lastError);
    }

    /// <summary>
    /// Waits a step, then asks <c>deliver</c>, until it says yes or the tries run out.
    /// </summary>
    public static async Task<bool> DeliverAsync(Func<bool> deliver, int tries = 80,
        TimeSpan? step = null, CancellationToken ct = default)
    {
        for (var i = 0; i < tries; i++)
        {
            // The delay comes before each ask, so the first ask is one step in. The defaults give
            // up after about 8 seconds (80 × 100 ms), and cancellation throws from the delay.
            await Task.Delay(step ?? TimeSpan.FromMilliseconds(100), ct);
            if (deliver()) return true;
        }
        return false;
    }

    /// The longest a runJob shortcut waits for the gateway's answer, whatever host is running it.
    public static readonly TimeSpan JobTimeout = TimeSpan.FromSeconds(15);
}
