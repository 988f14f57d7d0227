using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Browser;

/// <summary>The Computer, for one bot's browser: what that bot uses and what you can do about it.</summary>
/// <remarks>
/// Failures notify, because nobody should have to watch a screen for a moment
/// that could take a while.
/// </remarks>
public sealed class BrowserChoiceModel {
    public BrowserService Service { get; }
    public string BotId { get; }
    public string BotName { get; }
    public BrowserChoice Choice { get; private set; }
    public ChromeProfiles Profiles { get; private set; }
    /// <summary>The key for Browser Use's cloud browsers, and the switch behind the Cloud choice.</summary>
    public BrowserCloud Cloud { get; private set; }
    public string Working { get; private set; }
    public string Failure { get; private set; }
    /// <summary>Why the page couldn't be read at all, which is not the same as "nothing to change".</summary>
    public string LoadFailure { get; private set; }
    /// <summary>True until the first attempt finishes, so a slow computer is not told it has none.</summary>
    public bool Loading { get; private set; } = true;

    public event Action Changed;

    /// <summary>Asked to play feedback. Wired by the app, kept off the model so it tests cold.</summary>
    public Action<BrowserHaptic> OnHaptic { get; set; }

    public BrowserChoiceModel(BrowserService service, string botId, string botName) {
        Service = service;
        BotId = botId;
        BotName = botName;
    }

    /// <summary>
    /// Raises Changed only when there was a failure to clear, so dismissing twice redraws once.
    /// </summary>
    public void DismissFailure() {
        if (Failure is null) return;
        Failure = null;
        Changed?.Invoke();
    }

    /// <summary>
    /// Reads the bot's choice, then the shared cloud key, then the Chrome profile list. The profile
    /// list is read only for a bot that is neither on the cloud nor hosted. Cancelling leaves
    /// LoadFailure null but still ends Loading.
    /// </summary>
    public async Task LoadAsync(CancellationToken ct = default) {
        Loading = true;
        LoadFailure = null;
        Changed?.Invoke();
        try {
            // The first read alone decides whether there is anything to show.
            var choice = await Service.ChoiceAsync(BotId, ct).ConfigureAwait(false);
            // Set even when null, so a bot with no choice clears the old one. Cloud and Profiles
            // then keep whatever they held before.
            Choice = choice;
            if (choice is not null) {
                Cloud = await Service.CloudAsync(ct).ConfigureAwait(false);
                if (!choice.Cloud && !choice.Hosted) {
                    // A failed list read keeps the previous Profiles rather than clearing it.
                    try { Profiles = await Service.ChromeProfilesAsync(ct).ConfigureAwait(false); }
                    catch (Exception) { /* no list: the own choice is still usable */ }
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e) {
            Service.Note?.Invoke("read browser choice failed (" + e.GetType().Name + ")");
            // The gateway's own message is shown when it has one. Any other failure gets the fixed
            // sentence.
            LoadFailure = e is Net.GatewayException g && g.Message.Length > 0
                ? g.Message
                : "Couldn’t read this bot’s browser. Try again.";
        }
        finally {
            Loading = false;
            Changed?.Invoke();
        }
    }

    /// <summary>Whether a row shows this bot's profile in use, so the sheet warns before the window changes.</summary>
    public bool NeedsWindowConfirm
        => Service.Activity.Rows.Any(r => r.Profile == BotId && r.InUse);

    /// <summary>
    /// Working doubles as the lock: while it is set, every other change returns at once and does
    /// nothing. It is set before the first await, so a second tap after that point is dropped.
    /// </summary>
    public async Task ApplyAsync(BrowserChoiceChange change, CancellationToken ct = default) {
        if (Working is not null) return;
        Working = change switch {
            BrowserChoiceChange.Copy => "Copying your Chrome profile…",
            BrowserChoiceChange.Refresh => "Copying your sign-ins again…",
            BrowserChoiceChange.Own => Choice?.Hosted == true
                ? "Switching back to Taltedex Cloud’s browser…" : "Switching back to its own profile…",
            BrowserChoiceChange.Window => "Restarting " + BotName + "’s browser…",
            BrowserChoiceChange.TakeOver => "Setting up " + BotName + "’s browser…",
            BrowserChoiceChange.Cloud => "Switching to Browser Use Cloud…",
            _ => "Updating browser…",
        };
        Changed?.Invoke();
        // Working stays set through SettleAsync, so the busy sentence can last up to about thirty
        // seconds after the change itself succeeded.
        try {
            // Choice is replaced only on success. A failed change leaves the last known choice on
            // screen.
            Choice = await Service.SetChoiceAsync(BotId, change, ct).ConfigureAwait(false);
            Service.Note?.Invoke(Outcome(change, status: null));
            OnHaptic?.Invoke(BrowserHaptic.Success);
            // Taking over or going back to its own profile starts the browser again, so the
            // screen waits here while the choice still says it is starting.
            if (change is BrowserChoiceChange.TakeOver or BrowserChoiceChange.Own
                && Choice?.Hosted != true) await SettleAsync(ct).ConfigureAwait(false);
        }
        catch (Net.GatewayException e) {
            Service.Note?.Invoke(Outcome(change, e.Status));
            // The order is: Taltedex's detail from the body first. Then the exception's message, but
            // only for status 0, where no HTTP reply came. Otherwise the fixed sentence.
            Failure = Detail(e.Body) ?? (e.Status == 0 && e.Message.Length > 0
                ? e.Message
                : "The computer running Taltedex didn’t make that change. Try again.");
            OnHaptic?.Invoke(BrowserHaptic.Warning);
        }
        catch (Exception e) {
            // Any other exception is noted as status 0, which Outcome words as a failure without
            // an HTTP code.
            Service.Note?.Invoke(Outcome(change, 0));
            Failure = e.Message.Length > 0 ? e.Message : "The computer running Taltedex didn’t make that change. Try again.";
            OnHaptic?.Invoke(BrowserHaptic.Warning);
        }
        finally {
            Working = null;
            Changed?.Invoke();
        }
    }

    /// <summary>Waits through the start a change triggers, so the screen moves on by itself
    /// instead of waiting on a reload anyone has to remember.</summary>
    /// <remarks>
    /// Reads the choice again every three seconds, at most ten times, while it says the browser
    /// is starting.
    /// </remarks>
    async Task SettleAsync(CancellationToken ct) {
        if (Profiles is null) {
            // The screen was opened for something else, and the copy cannot be named without
            // the list.
            try { Profiles = await Service.ChromeProfilesAsync(ct).ConfigureAwait(false); }
            catch (Exception) { /* the sentence names the state without it */ }
        }
        // At most ten waits of 3 s, about 30 s plus the reads. The loop stops as soon as Blocked
        // is anything but "starting" or the token is cancelled.
        for (var i = 0; i < 10 && Choice?.Blocked == "starting" && !ct.IsCancellationRequested; i++) {
            try { await Task.Delay(TimeSpan.FromSeconds(3), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            try {
                var choice = await Service.ChoiceAsync(BotId, ct).ConfigureAwait(false);
                // A null read is ignored, so the screen never drops back to having no choice
                // mid-start.
                if (choice is not null) { Choice = choice; Changed?.Invoke(); }
            }
            catch (Exception) { /* keep the last, truthful answer */ }
        }
    }

    /// <summary>
    /// Saves the typed Browser Use key, and on "Save & change browser" switches to the cloud
    /// in the same act: two taps that must not be able to race.
    /// </summary>
    public async Task SaveKeyAsync(string typed, bool thenSwitch, CancellationToken ct = default) {
        // typed must not be null. Surrounding spaces are trimmed before the key is sent.
        var key = typed.Trim();
        // An empty key or a change already running returns silently, with no failure and no
        // haptic.
        if (key.Length == 0 || Working is not null) return;
        Working = "Checking the key with Browser Use…";
        Changed?.Invoke();
        try {
            Cloud = await Service.SaveCloudKeyAsync(key, ct).ConfigureAwait(false);
            Service.Note?.Invoke("cloud key: saved");
            // Cleared before switching because ApplyAsync refuses to start while Working is set.
            // On that path the success haptic comes from ApplyAsync.
            Working = null;
            Changed?.Invoke();
            // ApplyAsync catches its own failures and sets Failure itself. The catch below
            // therefore reports only the key save.
            if (thenSwitch) await ApplyAsync(BrowserChoiceChange.Cloud.Instance, ct).ConfigureAwait(false);
            else OnHaptic?.Invoke(BrowserHaptic.Success);
        }
        catch (Exception e) {
            Working = null;
            // 0 stands for both a non-gateway exception and a gateway call that got no HTTP reply.
            var status = e is Net.GatewayException g ? g.Status : 0;
            Service.Note?.Invoke(status > 0 ? $"cloud key: refused (HTTP {status})" : "cloud key: failed");
            Failure = Detail((e as Net.GatewayException)?.Body)
                ?? (e is Net.GatewayException gg && gg.Status == 0 && gg.Message.Length > 0 ? gg.Message : null)
                ?? "The computer running Taltedex couldn’t check the key. Try again.";
            OnHaptic?.Invoke(BrowserHaptic.Warning);
            Changed?.Invoke();
        }
    }

    /// <summary>Removes the saved Browser Use key.</summary>
    public async Task ForgetKeyAsync(CancellationToken ct = default) {
        if (Working is not null) return;
        Working = "Removing the key…";
        Changed?.Invoke();
        try {
            Cloud = await Service.SaveCloudKeyAsync("", ct).ConfigureAwait(false);
            Service.Note?.Invoke("cloud key: removed");
        }
        catch (Exception e) {
            Service.Note?.Invoke("remove cloud key failed (" + e.GetType().Name + ")");
            // Always the fixed sentence here. The gateway's detail is logged by type name only.
            Failure = "The computer running Taltedex couldn’t remove the key. Try again.";
        }
        finally {
            Working = null;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// status null means success, above 0 an HTTP code, and 0 or below a failure without one.
    /// Example: a hidden Window change with status 409 gives "choice hidden window: failed (HTTP
    /// 409)".
    /// </summary>
    public static string Outcome(BrowserChoiceChange change, int? status) {
        var what = change switch {
            BrowserChoiceChange.Own => "own",
            BrowserChoiceChange.Copy => "copy",
            BrowserChoiceChange.Refresh => "refresh",
            BrowserChoiceChange.Window w => w.Normal ? "normal window" : "hidden window",
            BrowserChoiceChange.TakeOver => "take over",
            BrowserChoiceChange.Cloud => "cloud",
            _ => "change",
        };
        return status is null ? "choice " + what + ": ok"
            : status > 0 ? $"choice {what}: failed (HTTP {status})"
            : "choice " + what + ": failed";
    }

    /// <summary>Why the Computer can't change here, or null when it can or the page explains it itself.</summary>
    public static string? Explanation(BrowserChoice choice, string name)
        => choice.Changeable
            || choice.Cloud // the page has its own description and switch for it
            || (choice.Hosted && choice.Blocked == "hosted") // the page describes it and offers the switch
            ? null
            : choice.Blocked switch {
                "real_profile" => name + " is set to use your real Chrome profile through Taltedex’s own setting, so IxdaZo doesn’t run its browser.",
                "released" => name + "’s browser was turned off in its Taltedex settings.",
                "external" or "fixed" => name + " is connected to a Chrome you started yourself, so IxdaZo doesn’t run its browser.",
                "remote" => name + " uses a browser on another computer, so IxdaZo leaves it alone.",
                "camofox" => name + " browses through Camofox, so IxdaZo leaves it alone.",
                "off" => "IxdaZo’s browser add‑on is switched off for " + name + ", so its browser can’t be changed here.",
                "no_browser" => name + " doesn’t use a browser. Its browser tools are turned off in Taltedex.",
                "starting" => "IxdaZo is still starting " + name + "’s browser. This takes a moment.",
                _ => "IxdaZo doesn’t run " + name + "’s browser, so its profile and window can’t be changed here.",
            };

    /// <summary>A short row value describing one bot's choice: "Its Own" or "Copy of Personal".</summary>
    public static string Summary(BrowserChoice choice) {
        // Changeable wins over Blocked. A changeable bot names its copy when it has one.
        if (choice.Changeable) return choice.Copy is { } copy ? "Copy of " + copy.Name : "Its Own";
        return choice.Blocked switch {
            "cloud" => "Browser Use Cloud",
            "hosted" => "Taltedex Cloud",
            "real_profile" => "Real Chrome",
            "released" or "off" => "Off",
            "no_browser" => "No Browser",
            "fixed" or "external" => "Your Chrome",
            "remote" => "Another Computer",
            "camofox" => "Camofox",
            "starting" => "Starting",
            _ => "Not Set Up",
        };
    }

    /// <summary>The confirmation's title for taking the bot's browser over, or null when that isn't offered.</summary>
    public static string? TakeOverTitle(BrowserChoice choice, string name) =>
        choice.CanTakeOver && !choice.Changeable && !choice.Cloud
            ? "Let IxdaZo Run " + name + "’s Browser"
            : null;

    /// <summary>What the confirmation says is about to change, so it can't say the wrong thing
    /// for the state that will be left behind.</summary>
    public static string TakeOverMessage(BrowserChoice choice, string name) {
        // Every Blocked value other than these two, null included, reads as the Chrome the user
        // started.
        var leaving = choice.Blocked switch {
            "real_profile" => "its “use real Chrome profile” setting in Taltedex is turned off",
            "released" => "its browser setting in Taltedex is turned back on",
            _ => "it stops using the Chrome you started yourself",
        };
        return $"IxdaZo will run a Chrome just for {name} on {HostWords.Phrase}, and {leaving}. "
            + "Then you can give it a copy of your Chrome profile and watch it here. "
            + "You can switch back in Taltedex’s settings at any time.";
    }

    /// <summary>Taltedex's own detail from a gateway error body, trimmed, or null for none.</summary>
    public static string? Detail(string? body) {
        // Null for an empty body, for no parsed root, or for a missing or empty detail. Otherwise
        // the detail passes through BrowserJson.Prefix with 200.
        if (string.IsNullOrEmpty(body)) return null;
        var root = J.Parse(body);
        if (root is null) return null;
        var detail = BrowserJson.Str(root, "detail");
        return detail is { Length: > 0 } ? BrowserJson.Prefix(detail, 200) : null;
    }

    /// <summary>What an unavailable Chrome read means in words a person can act on.</summary>
    public static string Unsupported(string? reason, string? program = null) => reason switch {
        "no_chrome" => "Google Chrome isn’t installed on " + HostWords.Phrase + ".",
        "no_access" => "" + HostWords.Sentence + " is blocking Taltedex from reading Chrome’s profiles. Grant Full Disk Access to "
            + (program is null ? "Taltedex’s Python" : "“" + program + "”") + ", then quit and reopen Taltedex.",
        _ => "No Chrome profiles were found on " + HostWords.Phrase + ". Open Chrome there once, then come back.",
    };
}
