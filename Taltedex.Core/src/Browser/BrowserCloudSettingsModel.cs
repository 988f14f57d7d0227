using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Taltedex.Core.Browser;

/// <summary>
/// The Browser Use Cloud settings every bot shares: the key, and the one switch that runs
/// every bot's browser in Browser Use's cloud instead.
/// </summary>
/// <remarks>
/// One key and one switch serve every bot, so the page shows them once. A missing add-on reads
/// as "nothing to set", and a failed read keeps the key as it was. Failures notify
/// (<see cref="BrowserService.Note"/>).
/// </remarks>
public sealed class BrowserCloudSettingsModel {
    public BrowserService Service { get; }
    public BrowserCloud Cloud { get; private set; }
    /// <summary>Whether the gateway offers the switch for every bot.</summary>
    public bool OffersAll { get; private set; }
    /// <summary>Taltedex Cloud gives every bot a browser, so the screen reads it that way.</summary>
    public bool Hosted { get; private set; }
    /// <summary>The gateway's browser add-on is missing, so there is nothing to read or switch.</summary>
    public bool AddOnMissing { get; private set; }
    /// <summary>Hands the user to setting up the add-on.</summary>
    public Action SetUp { get; set; }
    /// <summary>The names left as they were by the last cloud-for-all change.</summary>
    public IReadOnlyList<string> Skipped { get; private set; } = Array.Empty<string>();
    public string LoadFailure { get; private set; }
    /// <summary>What is being done right now, else null.</summary>
    public string Working { get; private set; }
    public string Failure { get; private set; }
    /// <summary>True until the first attempt finishes, so a slow network is not presented as no cloud.</summary>
    public bool Loading { get; private set; } = true;

    public event Action Changed;

    /// <summary>Asked to play feedback. Wired by the app, kept off the model so it tests cold.</summary>
    public Action<BrowserHaptic> OnHaptic { get; set; }

    /// <summary>
    /// setUp may be null when there is nowhere to send the user.
    /// </summary>
    public BrowserCloudSettingsModel(BrowserService service, Action setUp = null) {
        Service = service;
        SetUp = setUp;
    }

    /// <summary>The browser a bot uses when the cloud is off, for help text.</summary>
    public string OtherBrowser
        => Hosted ? "the browser Taltedex Cloud gives it" : "its own browser on " + HostWords.Phrase;

    public void DismissFailure() {
        if (Failure is null) return;
        Failure = null;
        Changed?.Invoke();
    }

    /// <summary>Reads the key and the switch once.</summary>
    public async Task LoadAsync(CancellationToken ct = default) {
        Loading = true;
        LoadFailure = null;
        Changed?.Invoke();
        try {
            // With no service nothing is read, yet finally still ends Loading. Every action below
            // also returns at once without a service.
            if (Service is null) return;
            var read = await Service.CloudSettingsAsync(ct).ConfigureAwait(false);
            // A null read clears the key and turns both switches off.
            Cloud = read?.Cloud;
            OffersAll = read?.Toggleable == true;
            Hosted = read?.Hosted == true;
            // Cleared only by a successful read. A failed read leaves the last answer about the
            // add-on.
            AddOnMissing = false;
        }
        catch (Exception e) when (BrowserService.IsMissing(e)) {
            // Only the add-on's absence means "no key". A refused or failed call says the key
            // could not be read, and keeping the last known is different from erasing it.
            Cloud = null;
            AddOnMissing = true;
        }
        catch (OperationCanceledException) { }
        catch (Exception e) {
            // Cloud, OffersAll and Hosted keep their last values here.
            Service?.Note?.Invoke("read Browser Use Cloud failed (" + e.GetType().Name + ")");
            LoadFailure = e is Net.GatewayException g && g.Message.Length > 0
                ? g.Message
                : "Couldn’t read Browser Use Cloud. Try again.";
        }
        finally {
            Loading = false;
            Changed?.Invoke();
        }
    }

    /// <summary>Saves the typed key, and on "Save & add" continues into the switch in the same act:
    /// two taps that must not be able to race.</summary>
    public async Task SaveKeyAsync(string typed, bool thenAll, CancellationToken ct = default) {
        var key = typed.Trim();
        if (Service is null || key.Length == 0 || Working is not null) return;
        Working = "Checking the key with Browser Use…";
        Changed?.Invoke();
        try {
            Cloud = await Service.SaveCloudKeyAsync(key, ct).ConfigureAwait(false);
            Service.Note?.Invoke("cloud key: saved");
            // Cleared before continuing because ApplyAllAsync returns at once while Working is
            // set.
            Working = null;
            Changed?.Invoke();
            if (thenAll) await ApplyAllAsync(true, ct).ConfigureAwait(false);
            else OnHaptic?.Invoke(BrowserHaptic.Success);
        }
        catch (Exception e) {
            Working = null;
            var status = e is Net.GatewayException g ? g.Status : 0;
            Service.Note?.Invoke(status > 0 ? $"cloud key: refused (HTTP {status})" : "cloud key: failed");
            Failure = BrowserChoiceModel.Detail((e as Net.GatewayException)?.Body)
                ?? (e is Net.GatewayException gg && gg.Status == 0 && gg.Message.Length > 0 ? gg.Message : null)
                ?? "" + HostWords.Sentence + " couldn’t check the key. Try again.";
            OnHaptic?.Invoke(BrowserHaptic.Warning);
            Changed?.Invoke();
        }
    }

    /// <summary>Removing the key first turns the cloud off for every bot when it is on, so none
    /// keeps running on a key that is gone.</summary>
    public async Task ForgetKeyAsync(CancellationToken ct = default) {
        if (Service is null || Working is not null) return;
        Working = "Removing the key…";
        Changed?.Invoke();
        try {
            // The cloud is switched off before the key goes. If switching off fails, the catch
            // runs, the key is kept and Skipped stays as it was.
            if (Cloud?.All == true)
                Cloud = await Service.SetCloudForAllAsync(false, ct).ConfigureAwait(false);
            Cloud = await Service.SaveCloudKeyAsync("", ct).ConfigureAwait(false);
            // With the key gone no cloud switch is left, so no bot counts as skipped.
            Skipped = Array.Empty<string>();
            Service.Note?.Invoke("cloud key: removed");
        }
        catch (Exception e) {
            Service.Note?.Invoke("remove Browser Use key failed (" + e.GetType().Name + ")");
            Failure = "" + HostWords.Sentence + " couldn’t remove the key. Try again.";
        }
        finally {
            Working = null;
            Changed?.Invoke();
        }
    }

    public async Task ApplyAllAsync(bool on, CancellationToken ct = default) {
        if (Service is null || Working is not null) return;
        Working = on ? "Switching every bot to Browser Use Cloud…"
            : Hosted ? "Switching every bot back to Taltedex Cloud’s browser…"
            : "Giving every bot its own browser back…";
        Changed?.Invoke();
        try {
            var state = await Service.SetCloudForAllAsync(on, ct).ConfigureAwait(false);
            Cloud = state;
            // Skipped only means something after turning the cloud on. Turning it off clears the
            // list, though the note still counts what the gateway sent.
            Skipped = on ? state.SkippedList : Array.Empty<string>();
            Service.Note?.Invoke($"cloud for all bots: {(on ? "on" : "off")}, {state.SkippedList.Count} skipped");
            OnHaptic?.Invoke(BrowserHaptic.Success);
        }
        catch (Exception e) {
            var status = e is Net.GatewayException g ? g.Status : 0;
            Service.Note?.Invoke(status > 0 ? $"cloud for all bots: failed (HTTP {status})" : "cloud for all bots: failed");
            Failure = BrowserChoiceModel.Detail((e as Net.GatewayException)?.Body)
                ?? (e is Net.GatewayException gg && gg.Status == 0 && gg.Message.Length > 0 ? gg.Message : null)
                ?? "The computer running Taltedex didn’t make that change. Try again.";
            OnHaptic?.Invoke(BrowserHaptic.Warning);
        }
        finally {
            Working = null;
            Changed?.Invoke();
        }
    }

    /// <summary>Names several bots as "A and B" or "A, B and 2 more" to say which were left out
    /// of the switch; null for none.</summary>
    public static string SkippedLine(IReadOnlyList<string> names) {
        // names must not be null. Example: A, B, C, D gives "A, B and 2 more were left as they
        // were: …". One name switches to the singular.
        if (names.Count == 0) return null;
        string listed = names.Count switch {
            1 => names[0],
            2 => names[0] + " and " + names[1],
            _ => $"{names[0]}, {names[1]} and {names.Count - 2} more",
        };
        return $"{listed} {(names.Count == 1 ? "was" : "were")} left as {(names.Count == 1 ? "it was" : "they were")}: "
            + $"{(names.Count == 1 ? "its" : "their")} browser tools or the browser add‑on are turned off.";
    }
}
