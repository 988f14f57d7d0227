/*
 * Loads one profile's messaging platforms and pairing lists from the gateway, builds the page from
 * them, and sends changes back: turning platforms on or off, saving or clearing keys, running
 * tests, approving or removing people, and restarting. Each read is tagged with a generation
 * number, so a reply that arrives after a newer read has started is dropped. Each write captures
 * the profile in view and skips its UI callback if the profile has since changed. Results reach
 * the view through Host.Ui, which then redraws. MessagingRowStatus keeps a static per-account
 * badge, which reads of the "default" profile update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Taltedex.Core.BotPages;
using IxdaZo.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.BotPages;

/// <summary>
/// Messaging: one profile’s chat apps, with a switcher when this gateway
/// has more than one profile.
/// </summary>
internal sealed class MessagingModel : Screen
{
    /// <summary>
    /// Build picks its output from this: Loading shows a spinner, Failed shows an error box, and
    /// Loaded shows the rows.
    /// </summary>
    private enum Phase { Loading, Loaded, Failed }

    /// <summary>
    /// The exact text doubles as a marker, because IsUnavailable compares _failure against it.
    /// </summary>
    private const string NotAvailableText = "Not available on this Taltedex. Updating Taltedex may add it.";

    public override string Title => "Messaging";

    private Phase _phase = Phase.Loading;
    private string _profile;
    private string _failure = "";
    /// <summary>
    /// Each Read takes the next number, and only the newest read applies its result. For example,
    /// read 3 starts for profile A and a switch to B starts read 4; when read 3 returns, 3 != 4, so
    /// it is dropped.
    /// </summary>
    private int _generation;   // switching bots can race

    /// <summary>
    /// A new wrapper is built on each access from whatever gateway Host holds at that moment.
    /// </summary>
    private MessagingApi Api => new(Host.Gateway);
    private GatewayActionsApi Actions => new(Host.Gateway);

    private GatewayActionRun _restart;
    /// <summary>
    /// Created on first use, so its handlers are wired once; SetProfile resets the run rather than
    /// replacing it.
    /// </summary>
    internal GatewayActionRun Restart => _restart ??= MakeRestart();

    internal bool RestartNeeded { get; set; }

    /// <summary>
    /// Read once from the saved choice under "messaging" for this account, given the current bot
    /// names, then cached until SetProfile replaces it.
    /// </summary>
    internal string Profile =>
        _profile ??= PageHost.Choices.Read("messaging", Host.Account,
            [.. Host.BotChoices.Select(b => b.Name)]);

    internal bool CanWrite => Host.Online;
    internal bool ShowsBotPicker => Host.BotChoices.Count > 1;

    // A connected gateway without this API. The bar's search box drops away
    // rather than landing in a dead spot.
    internal bool IsUnavailable =>
        _phase == Phase.Failed && _failure == NotAvailableText;

    internal IReadOnlyList<MessagingPlatform> Platforms { get; private set; } = [];
    internal MessagingPairing Pairing { get; private set; } = MessagingPairing.Empty;

    /// <summary>
    /// Returns null when no platform has this id.
    /// </summary>
    internal MessagingPlatform Platform(string id) => Platforms.FirstOrDefault(p => p.Id == id);

    /// <summary>
    /// Keys carry a "platform:" or "person:" prefix, so platform and person ids share one set
    /// without colliding.
    /// </summary>
    internal readonly HashSet<string> Busy = [];
    /// <summary>
    /// A null value marks a test in flight, and a non-null value is the last result.
    /// </summary>
    internal readonly Dictionary<string, MessagingTestResult> Tests = [];

    private readonly PageSearchBox _search = new("Search", 220);
    /// <summary>
    /// Stays true until a read succeeds, and decides whether a "not available" error takes over the
    /// page.
    /// </summary>
    private bool _firstRead = true;

    /// <summary>Whether to show a raised notice. Restart needed or underway.</summary>
    internal bool ShowsRestartNotice => RestartNeeded || Restart.Current is not GatewayActionRun.Phase.Idle;

    private GatewayActionRun MakeRestart()
    {
        var run = new GatewayActionRun(Actions);
        run.Changed += () => Host.Ui(() => Host.Top?.Redraw());
        run.Finished += ok => Host.Ui(() =>
        {
            // A failed restart leaves RestartNeeded set, so the notice remains; either way the
            // page is read again.
            if (ok) RestartNeeded = false;
            Reload();
        });
        return run;
    }

    /// <summary>
    /// Typing only redraws; Build does the filtering through MessagingPlatform.Sorted.
    /// </summary>
    public MessagingModel() => _search.QueryChanged += _ => Redraw();

    public override IEnumerable<UIElement> Bar()
    {
        // Hidden while the page is unavailable, so the search box never sits over an error.
        _search.IsAvailable = !IsUnavailable;
        return [_search];
    }

    public override void Shown()
    {
        _search.FocusOn(Host);
        // Drop any earlier link before wiring a new one, so switching pages
        // never stacks handlers.
        Host.OnlineChanged -= Link;
        Host.OnlineChanged += Link;
        Reload();
    }

    public override void Left() => Host.OnlineChanged -= Link;

    /// <summary>
    /// Coming back online reloads; going offline keeps what is shown.
    /// </summary>
    private void Link(bool online) { if (online) Reload(); }

    public override void Refresh() => Reload();

    // ---- profile -----------------------------------------------------------

    internal void SetProfile(string profile)
    {
        // Picking the profile already in view does nothing, so it causes no reload.
        if (profile == Profile) return;
        _profile = profile;
        // Everything tied to the old profile is cleared before the new read, so none of it shows
        // under the new bot.
        PageHost.Choices.Save("messaging", Host.Account, profile);
        Platforms = [];
        Pairing = MessagingPairing.Empty;
        Tests.Clear();
        Busy.Clear();
        RestartNeeded = false;
        Restart.Reset();
        _phase = Phase.Loading;
        Redraw();
        Reload();
    }

    // ---- loading -----------------------------------------------------------

    internal void Reload()
    {
        // Without a gateway nothing happens and the phase stays as it was.
        if (Host.Gateway is null) return;
        _ = Read();
    }

    internal async Task Read()
    {
        // Taken before any await, so the newest caller always holds the highest number.
        var mine = ++_generation;
        var profile = Profile;
        // Pairing can't fail a whole page, but it may yet arrive.
        var people = Task.Run(async () =>
        {
            try { return await Api.PairingAsync(profile); }
            catch (Exception) { return null; }
        });

        try
        {
            var rows = await Api.PlatformsAsync(profile);
            // Awaited after the platforms, so both reach the view in one UI update.
            var pairs = await people;
            Host.Ui(() =>
            {
                if (mine != _generation) return;
                _firstRead = false;
                Platforms = rows;
                // A null pairing result keeps the previous pairing lists.
                if (pairs is not null) Pairing = pairs;
                _phase = Phase.Loaded;
                // Only the "default" profile feeds the Bots list badge.
                if (profile == "default")
                    MessagingRowStatus.Note(Host.Account, rows);
                Host.Top?.Redraw();
            });
        }
        catch (Exception e)
        {
            // Rows already loaded stay put when a mid-session read fails.
            await people;
            Host.Ui(() =>
            {
                if (mine != _generation) return;
                // The "not on this Taltedex" state is chosen only when the first read fails. After
                // rows have loaded once, the same error falls through to the rule below and keeps
                // what is shown.
                if (_firstRead && PagesRest.IsNotAvailable(e))
                {
                    _phase = Phase.Failed;
                    _failure = NotAvailableText;
                    RedrawBar();
                    Redraw();
                    return;
                }
                // When a mid-session read fails with rows already shown, the rows and phase stay
                // as they are and no error appears.
                if (Platforms.Count == 0)
                {
                    _phase = Phase.Failed;
                    _failure = PagesRest.Reason(e);
                    Redraw();
                }
            });
        }
    }

    // ---- changes -----------------------------------------------------------

    internal async Task SetEnabled(string id, bool on)
    {
        if (!CanWrite) return;
        var p = Platform(id);
        // Skips unknown ids, toggles that change nothing, and a platform whose save is still
        // running.
        if (p is null || p.Enabled == on || Busy.Contains("platform:" + id)) return;

        var profile = Profile;
        // Show the result first; the row walks back if the save fails.
        Platforms = [.. Platforms.Select(x => x.Id == id ? x with { Enabled = on } : x)];
        Busy.Add("platform:" + id);
        Host.Top?.Redraw();

        try
        {
            var hot = await Api.UpdateAsync(id, MessagingBodies.Enabled(on), profile);
            Host.Ui(() =>
            {
                // After a profile switch, SetProfile has already cleared Busy and the rows, so
                // nothing is applied.
                if (profile != Profile) return;
                Busy.Remove("platform:" + id);
                // A false reply means the change didn't take effect live, so a restart is flagged.
                if (!hot) RestartNeeded = true;
                // Sync allowlists and credentials move with the platform, so
                // take the whole set again.
                Reload();
                Host.Top?.Redraw();
            });
        }
        catch (Exception e)
        {
            Host.Ui(() =>
            {
                if (profile != Profile) return;
                Busy.Remove("platform:" + id);
                // Flips Enabled back to its earlier value on the current row.
                Platforms = [.. Platforms.Select(x => x.Id == id ? x with { Enabled = !on } : x)];
                Host.Top?.Redraw();
            });
            // The failure dialog shows whether or not the profile has since changed.
            await Kit.Failure(Root,
                on ? MessagingWords.TurnOnFail(p.Name) : MessagingWords.TurnOffFail(p.Name),
                PagesRest.Reason(e));
        }
    }

    /// <summary>
    /// Save a credential. Throws on failure so the setup card can say so
    /// itself, rather than returning an honest-looking "done".
    /// </summary>
    internal async Task SaveKey(string platform, string key, string value)
    {
        // Whitespace-only input is rejected after trimming.
        var v = value.Trim();
        if (v.Length == 0) throw new PagesMessageException("Type a value first.");
        if (!CanWrite) throw new PagesMessageException("You can change this once your gateway is back.");
        // API errors propagate to the caller; nothing has changed locally, so there is nothing to
        // roll back.
        var hot = await Api.UpdateAsync(platform, MessagingBodies.Env(key, v), Profile);
        AppLog.Note("messaging", "key saved");
        if (!hot) RestartNeeded = true;
        // Awaits the read, so the caller resumes only after the refetch.
        await Read();
    }

    internal async Task RemoveKey(string platform, string key)
    {
        if (!CanWrite) throw new PagesMessageException("You can change this once your gateway is back.");
        var hot = await Api.UpdateAsync(platform, MessagingBodies.Clear(key), Profile);
        AppLog.Note("messaging", "key removed");
        if (!hot) RestartNeeded = true;
        await Read();
    }

    internal async Task Test(string id)
    {
        // A null entry means a test for this id is already running, so a second request is
        // ignored.
        if (Tests.TryGetValue(id, out var previous) && previous is null) return;
        Tests[id] = null;
        Host.Top?.Redraw();
        var profile = Profile;
        MessagingTestResult result;
        try { result = await Api.TestAsync(id, profile); }
        catch (Exception e) { result = new MessagingTestResult(false, PagesRest.Reason(e)); }
        Host.Ui(() =>
        {
            if (profile != Profile) return;
            Tests[id] = result;
            Host.Top?.Redraw();
        });
    }

    internal async Task Approve(PairingPerson person)
    {
        // Only people with a request id, that is, pending requests, can be approved.
        if (!CanWrite || person.RequestId is null || Busy.Contains("person:" + person.Id)) return;
        Busy.Add("person:" + person.Id);
        Host.Top?.Redraw();
        var profile = Profile;
        try
        {
            await Api.ApproveAsync(person.Platform, person.RequestId, profile);
            Host.Ui(() =>
            {
                if (profile != Profile) return;
                Busy.Remove("person:" + person.Id);
                // Move the person across locally so the list settles before
                // the refetch confirms it.
                var approved = Pairing.Approved.Any(p => p.Id == person.Id)
                    ? Pairing.Approved
                    : [.. Pairing.Approved, new PairingPerson(person.Platform, person.UserId, person.UserName, null, null)];
                var pending = Pairing.Pending.Where(p => p.Id != person.Id).ToList();
                Pairing = new MessagingPairing(pending, approved);
                Reload();
                Host.Top?.Redraw();
            });
        }
        catch (Exception e)
        {
            // Busy is cleared without a profile check, and a reload then shows what the server
            // holds.
            Host.Ui(() => { Busy.Remove("person:" + person.Id); Host.Top?.Redraw(); });
            await Kit.Failure(Root, MessagingWords.ApproveFail(person.Name), PagesRest.Reason(e));
            Reload();
        }
    }

    internal async Task AskRemove(PairingPerson person)
    {
        if (!CanWrite) return;
        var ok = await Kit.Confirm(Root, MessagingWords.RemoveTitle(person.Name),
            "They won’t be able to message this bot until you approve them again.",
            "Remove", destructive: true);
        // Checked after the dialog, since another action on this person may have started while it
        // was open.
        if (!ok || Busy.Contains("person:" + person.Id)) return;
        Busy.Add("person:" + person.Id);
        Host.Top?.Redraw();
        var profile = Profile;
        try
        {
            await Api.RevokeAsync(person.Platform, person.UserId, profile);
            Host.Ui(() =>
            {
                if (profile != Profile) return;
                Busy.Remove("person:" + person.Id);
                // The with-expression keeps Pending as it is and drops only this person from
                // Approved.
                Pairing = Pairing with { Approved = [.. Pairing.Approved.Where(p => p.Id != person.Id)] };
                Reload();
                Host.Top?.Redraw();
            });
        }
        catch (Exception e)
        {
            Host.Ui(() => { Busy.Remove("person:" + person.Id); Host.Top?.Redraw(); });
            await Kit.Failure(Root, MessagingWords.RemoveFail(person.Name), PagesRest.Reason(e));
        }
    }

    internal async Task AskRestart()
    {
        if (!CanWrite || Restart.IsBusy) return;
        // Captured before the dialog, so the restart targets the profile that was in view when
        // asked.
        var profile = Profile;
        if (!await Kit.ConfirmRestart(Root)) return;
        Restart.Start(ct => Actions.RestartAsync(profile, ct));
    }

    /// <summary>The Telegram setup flow for the bot in view.</summary>
    internal TelegramSetup TelegramSetup()
    {
        // The profile and API are captured once, so every step of the flow stays on this bot even
        // if the view switches.
        var profile = Profile;
        var api = Api;
        return new TelegramSetup(new TelegramSetup.Calls(
            Start: ct => api.TelegramStartAsync(null, profile, ct),
            Status: (id, ct) => api.TelegramStatusAsync(id, profile, ct),
            Apply: (id, allowed, ct) => api.TelegramApplyAsync(id, allowed, profile, ct),
            Cancel: id => api.TelegramCancelAsync(id, profile)));
    }

    internal void TelegramApplied(TelegramSetupApplied applied, string flowProfile)
    {
        // A flow that finished for another profile changes nothing here.
        if (flowProfile != Profile) return;
        // Flagged only when a restart is required and the flow didn't start one.
        if (applied.NeedsRestart && !applied.RestartStarted) RestartNeeded = true;
        Host.Hud(applied.RestartStarted ? "Telegram Saved" : "Telegram Connected");
        Reload();
        if (applied.RestartStarted)
            _ = Task.Delay(4000).ContinueWith(_ => Host.Ui(Reload));
    }

    // ---- view --------------------------------------------------------------

    public override UIElement Build()
    {
        FrameworkElement Picker() => Kit.Card(
            Kit.BotPicker("Bot", Host.BotChoices, Profile, SetProfile));

        // With one bot the state is returned alone; with several it sits below the picker in a
        // column at most 680 wide.
        FrameworkElement UnderPicker(FrameworkElement state) =>
            !ShowsBotPicker ? state : new StackPanel
            {
                MaxWidth = 680, Padding = new Thickness(20, 8, 20, 0),
                Children = { Picker(), state }
            };

        switch (_phase)
        {
            case Phase.Loading:
                return Kit.Loading("Loading messaging apps…", Reload);
            case Phase.Failed:
            {
                var boxed = Kit.Error("Couldn’t Load Messaging", _failure, Reload);
                // The unavailable state shows no picker.
                return IsUnavailable ? boxed : UnderPicker(boxed);
            }
        }

        var empty = Kit.State("\uE8F2", "No Messaging Apps",
            "This gateway has no messaging apps to set up.");
        if (Platforms.Count == 0) return UnderPicker(empty);

        var scroll = Kit.Column(out var stack, width: 680);
        if (ShowsBotPicker) stack.Children.Add(Picker());

        var shown = MessagingPlatform.Sorted(Platforms, _search.Query);
        // When the query matches no platform, a search-miss notice replaces the section.
        if (shown.Count == 0)
        {
            stack.Children.Add(Kit.SearchMiss(_search.Query));
            return scroll;
        }

        stack.Children.Add(Kit.SectionLabel(MessagingWords.For(Host.BotName(Profile))));
        stack.Children.Add(Kit.Card(shown.Select(RowView).ToArray()));

        if (!Host.Online) stack.Children.Add(Kit.Footer("You can change this once your gateway is back."));
        return scroll;
    }

    /// <summary>
    /// Any tone not listed falls back to the secondary brush.
    /// </summary>
    internal static Brush ToneBrush(MessagingStatus.Tone t) => t switch
    {
        MessagingStatus.Tone.Good => Kit.Green,
        MessagingStatus.Tone.Warn => Kit.Orange,
        MessagingStatus.Tone.Bad => Kit.Red,
        _ => Kit.Secondary,
    };

    private UIElement RowView(MessagingPlatform p)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        row.Children.Add(new FontIcon
        {
            Glyph = p.Glyph, FontSize = 18, Width = 30, VerticalAlignment = VerticalAlignment.Center
        });

        var copy = new StackPanel { Spacing = 3 };
        copy.Children.Add(Kit.Text(p.Name, 14, bold: true));
        copy.Children.Add(Kit.StatusLine(p.Status.Text, ToneBrush(p.Status.Kind),
            p.Status.Kind == MessagingStatus.Tone.Bad));
        row.Children.Add(copy);

        // The accessible name joins the name and status with a comma, and the automation id is
        // "messaging.row." followed by the platform id.
        var button = Kit.LinkRow(row, () => Host.Push(new MessagingPlatformScreen(this, p.Id)),
            name: p.Name + ", " + p.Status.Text);
        AutomationProperties.SetAutomationId(button, "messaging.row." + p.Id);
        return button;
    }
}

/// <summary>
/// Messaging’s badge in the Bots list.
/// </summary>
public static class MessagingRowStatus
{
    /// <summary>
    /// Keyed by account; For returns null both for an account never noted and for one noted with no
    /// issue.
    /// </summary>
    private static readonly Dictionary<string, (string Label, string Description)?> Issues = [];

    public static event Action Changed;

    public static (string Label, string Description)? For(string account) =>
        Issues.TryGetValue(account, out var p) ? p : null;

    public static void Note(string account, IReadOnlyList<MessagingPlatform> platforms)
    {
        var issue = MessagingIssues.RowWords(platforms);
        // Changed fires only when the stored value differs, and always on the first note for an
        // account, even when that note has no issue.
        if (Issues.TryGetValue(account, out var previous) && previous == issue) return;
        Issues[account] = issue;
        Changed?.Invoke();
    }
}
