using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Taltedex.Core.BotPages;

// Connect Telegram pairing: Start opens a pairing at the relay, the poll waits for the owner until the window ends,
// Finish applies the allowed user IDs, and Close drops whatever is still open.
public sealed partial class TelegramSetup
{
    public const string ExpiredText = "This link expired. Start again.";

    private readonly Calls _calls;
    private string _pairingId;
    private CancellationTokenSource _task;

    public Phase Current { get; private set; } = new Phase.Idle();
    public string Notice { get; private set; }
    public DateTimeOffset? ExpiresAt { get; private set; }
    public event System.Action Changed;
    public event System.Action<TelegramSetupApplied> AppliedEvent;
    public event System.Action FinishRefused;

    // The background cancel of the last pairing that was dropped.
    public Task CancelTask { get; private set; }
    public TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(2);
    public Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.UtcNow;

    public TelegramSetup(Calls calls) =>
        _calls = calls;

    // Every ID the server would accept: 1..20 ASCII digits. Char.IsAsciiDigit, never IsDigit: Bengali, Devanagari, fullwidth and Arabic-Indic digits sail a C# \d match but a bot API rejects them.
    public static bool IsUserId(string text) =>
        text.Length is > 0 and <= 20 && text.All(char.IsAsciiDigit);

    // Null when nothing was typed or any entry is not a user ID; duplicates are dropped, order is kept.
    public static IReadOnlyList<string> UserIds(string typed)
    {
        // Only commas, spaces and newlines split entries, so "1, 2\n2" gives 1, 2, 2. A tab or
        // carriage return stays inside an entry, which then fails the ID check and nulls the whole
        // list.
        string[] ids = typed.Split([',', ' ', '\n'], StringSplitOptions.RemoveEmptyEntries);
        if (ids.Length == 0 || !ids.All(IsUserId))
            return null;
        HashSet<string> seen = [];
        // HashSet.Add returns false for a repeat, so the first occurrence of each ID is kept in
        // its place.
        return [.. ids.Where(seen.Add)];
    }

    // 404/410 end a pairing.
    public static bool IsTerminal(System.Exception e) =>
        PagesRest.Status(e) is 404 or 410;

    private void Set(Phase phase, string notice = null)
    {
        Current = phase;
        Notice = notice;
        Changed?.Invoke();
    }

    public void Start()
    {
        // Starts only from a resting phase; a repeated Start while opening, waiting, ready or
        // applying does nothing.
        if (Current is not Phase.Idle and not Phase.Expired and not Phase.Failed)
            return;
        // Stops any earlier run and releases its pairing before a new one opens.
        _task?.Cancel();
        Forget();
        Set(new Phase.Starting());
        // Run is not awaited and reports every outcome through Set; this token lets a later Start
        // or Close stop it.
        CancellationTokenSource task = _task = new();
        Run(task.Token);
    }

    private async Task Run(CancellationToken ct)
    {
        TelegramSetupStart started;
        try
        {
            started = await _calls.Start(ct);
        }
        catch (System.Exception e)
        {
            if (!ct.IsCancellationRequested)
                Set(new Phase.Failed(PagesRest.Reason(e)));
            return;
        }
        if (ct.IsCancellationRequested)
        {
            // The page moved on while Start was in flight: release the pairing it still created.
            try
            {
                await _calls.Cancel(started.PairingId);
            }
            catch (System.Exception)
            {
            }
            return;
        }
        // Stored only now, so Forget never cancels a pairing this run did not keep.
        _pairingId = started.PairingId;
        ExpiresAt = started.ExpiresAt;
        Set(new Phase.Waiting(started));
        await Poll(started, ct);
    }

    private async Task Poll(TelegramSetupStart started, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(Interval, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            if (Current is not Phase.Waiting)
                return;
            // Checked before asking the relay: with ExpiresAt 12:05:00 and Now 12:05:01 the
            // pairing expires without another Status call.
            if (ExpiresAt is DateTimeOffset expires && Now() >= expires)
            {
                Expire();
                return;
            }
            try
            {
                TelegramSetupStatus status = await _calls.Status(started.PairingId, ct);
                // Close or Finish may have moved on while Status was in flight; a late answer must
                // not overwrite that.
                if (ct.IsCancellationRequested || Current is not Phase.Waiting)
                    break;
                if (status is TelegramSetupStatus.Ready ready)
                {
                    Set(new Phase.Ready(ready.BotUsername, ready.OwnerUserId));
                    break;
                }
                // Still pending: clear a notice left by an earlier failed ask.
                if (Notice is not null)
                    Set(Current);
            }
            catch (System.Exception e)
            {
                if (ct.IsCancellationRequested || Current is not Phase.Waiting)
                    break;
                // A terminal answer, or any failure once the window has ended, expires the pairing; anything else keeps polling.
                if (IsTerminal(e) || ExpiresAt is { } windowEnds && Now() >= windowEnds)
                {
                    Expire();
                    break;
                }
                // The phase stays Waiting with only the notice changed, and the loop keeps asking.
                Set(Current, $"Still waiting for Telegram. {PagesRest.Reason(e)}");
            }
        }
    }

    private void Expire()
    {
        _pairingId = null;
        Set(new Phase.Expired());
    }

    public void Finish(IReadOnlyList<string> allowed)
    {
        if (Current is not Phase.Ready ready || _pairingId is not string id)
            return;
        if (allowed.Count == 0)
        {
            Set(Current, "Add at least one Telegram user ID.");
            return;
        }
        // Applying makes Close a no-op, so the pairing cannot be cancelled while Apply runs.
        Set(new Phase.Applying());
        CancellationTokenSource task = _task = new();
        ApplyRun(id, allowed, ready, task.Token);
    }

    private async Task ApplyRun(string id, IReadOnlyList<string> allowed, Phase.Ready ready, CancellationToken ct)
    {
        try
        {
            TelegramSetupApplied applied = await _calls.Apply(id, allowed, ct);
            // Cleared on success so a later Close does not cancel the pairing just applied.
            _pairingId = null;
            Set(new Phase.Applied(applied));
            AppliedEvent?.Invoke(applied);
        }
        catch (System.Exception e)
        {
            if (ct.IsCancellationRequested)
                return;
            if (IsTerminal(e))
            {
                Expire();
                return;
            }
            // Returns to the Ready phase captured at Finish, with the reason as notice, so Finish
            // can be tried again.
            Set(ready, PagesRest.Reason(e));
            FinishRefused?.Invoke();
        }
    }

    public void Close()
    {
        if (Current is Phase.Applying)
            return;
        _task?.Cancel();
        _task = null;
        Forget();
        if (Current is Phase.Applied)
            return;
        Set(new Phase.Idle());
    }

    // Cancels the open pairing at the relay in the background, ignoring any failure.
    private void Forget()
    {
        // The ID is taken and cleared before the background task starts, so a second Forget finds
        // nothing to cancel.
        string id = _pairingId;
        if (id is null)
            return;
        _pairingId = null;
        CancelTask = Task.Run(async () =>
        {
            try
            {
                await _calls.Cancel(id);
            }
            catch (System.Exception)
            {
            }
        });
    }

    // The time left as m:ss, or null once the window has ended or none is known.
    public string Remaining(DateTimeOffset date)
    {
        if (ExpiresAt is not DateTimeOffset expires)
            return null;
        // Floor keeps a partial second from rounding up: 125.7 s gives "2:05", and 0.4 s gives 0
        // and so null.
        int seconds = (int)Math.Floor((expires - date).TotalSeconds);
        if (seconds <= 0)
            return null;
        return $"{seconds / 60}:{seconds % 60:00}";
    }
}
