/*
 * Builds an ordered list of pass, fail, warn or unknown rows that says whether a Telnyx phone
 * setup can place calls. RunAsync makes the live account reads one after another, turns each
 * failed read into a null, and passes the collected PhoneSetupCheckReads to Evaluate. Evaluate is
 * pure, so it can also be called directly with prepared reads. It stops after the key row when no
 * key is saved or the numbers read failed; otherwise it adds rows for the number, connection,
 * voice profile, assistant, the optional model and recording checks, and the balance. CountryOf
 * maps a dialed number to a country code for the whitelist comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Taltedex.Core.PhoneCalls;

/// <summary>One row of the phone setup diagnostic.</summary>
public sealed record PhoneSetupCheckRow(string Id, string Title, PhoneSetupCheckState State, string Detail, string? Fix = null);

/// <summary>Raw reads the diagnostic inspects. Nulls mean the corresponding check should be Unknown.</summary>
public sealed record PhoneSetupCheckReads
{
    /// <summary>
    /// Account numbers the From Number must appear in. When this is null, any E.164 From Number
    /// passes without the lookup.
    /// </summary>
    public IReadOnlyList<TelnyxNumber>? Numbers { get; init; }
    public TelnyxCallControlApp? Connection { get; init; }
    public TelnyxVoiceProfile? VoiceProfile { get; init; }
    public TelnyxAssistantDetail? Assistant { get; init; }
    public TelnyxBalance? Balance { get; init; }
    /// <summary>
    /// When non-blank, Evaluate emits only a failing key row carrying this text and skips every
    /// other check.
    /// </summary>
    public string? KeyError { get; init; }
    /// <summary>Optional destination for an outbound probe, used for the country whitelist check.</summary>
    public string? DestinationNumber { get; init; }
}

public static class PhoneSetupCheck
{
    /// <summary>Below this balance (in the account's currency) the check warns. Only ever a warning — never blocks a call.</summary>
    public const decimal MinRecommendedBalance = 1.00m;

    /// <summary>Pure evaluation, in the order a human would fix things top-down.</summary>
    public static IReadOnlyList<PhoneSetupCheckRow> Evaluate(PhoneSetup setup, bool hasKey, PhoneSetupCheckReads reads)
    {
        var rows = new List<PhoneSetupCheckRow>();

        // Without a key nothing else can be read, so the result is this single row.
        if (!hasKey)
        {
            rows.Add(new PhoneSetupCheckRow("key", "Telnyx API Key", PhoneSetupCheckState.Fail,
                "No Telnyx API key saved.",
                "Paste your Telnyx v2 API key in Phone Settings."));
            return rows;
        }

        // RunAsync fills KeyError when its first read fails and treats that as a bad key; every
        // later row would be Unknown, so evaluation stops here.
        if (!string.IsNullOrWhiteSpace(reads.KeyError))
        {
            rows.Add(new PhoneSetupCheckRow("key", "Telnyx API Key", PhoneSetupCheckState.Fail,
                reads.KeyError!,
                "Check that your key is active in the Telnyx portal."));
            return rows;
        }
        rows.Add(new PhoneSetupCheckRow("key", "Telnyx API Key", PhoneSetupCheckState.Pass, "Connected to Telnyx."));

        // From Number
        if (!PhoneFormatting.IsE164(setup.FromNumber))
        {
            rows.Add(new PhoneSetupCheckRow("from", "From Number", PhoneSetupCheckState.Fail,
                "No outbound phone number selected.",
                "Choose one of your Telnyx numbers."));
        }
        else if (reads.Numbers != null && !reads.Numbers.Any(n => string.Equals(n.PhoneNumber, setup.FromNumber, StringComparison.Ordinal)))
        {
            // Matching against the account list is an exact ordinal comparison, so a number stored
            // in another format counts as missing. A null list skips this branch and the number
            // passes.
            rows.Add(new PhoneSetupCheckRow("from", "From Number", PhoneSetupCheckState.Fail,
                PhoneFormatting.FormatShown(setup.FromNumber) + " wasn’t found on this account.",
                "Pick an active number from your Telnyx account."));
        }
        else
        {
            rows.Add(new PhoneSetupCheckRow("from", "From Number", PhoneSetupCheckState.Pass, PhoneFormatting.FormatShown(setup.FromNumber)));
        }

        // Connection
        if (string.IsNullOrWhiteSpace(setup.ConnectionId))
        {
            rows.Add(new PhoneSetupCheckRow("connection", "Voice Connection", PhoneSetupCheckState.Fail,
                "No Call Control application selected.",
                "Assign your number to a Call Control application in Telnyx."));
        }
        else if (reads.Connection == null)
        {
            // ConnectionId is set but the app couldn't be read, because RunAsync swallows the read
            // error, so the state is Unknown rather than Fail.
            rows.Add(new PhoneSetupCheckRow("connection", "Voice Connection", PhoneSetupCheckState.Unknown,
                "Couldn’t inspect Call Control application."));
        }
        else if (!reads.Connection.Active)
        {
            rows.Add(new PhoneSetupCheckRow("connection", "Voice Connection", PhoneSetupCheckState.Fail,
                reads.Connection.Name + " is inactive.",
                "Enable the Call Control application in Telnyx."));
        }
        else
        {
            rows.Add(new PhoneSetupCheckRow("connection", "Voice Connection", PhoneSetupCheckState.Pass, reads.Connection.Name));
        }

        // Outbound voice profile + country whitelist
        if (reads.Connection != null && string.IsNullOrWhiteSpace(reads.Connection.OutboundVoiceProfileId))
        {
            // Only an app that was read and lacks a profile id fails here. An unread app falls
            // through to the null VoiceProfile branch and shows Unknown.
            rows.Add(new PhoneSetupCheckRow("profile", "Outbound Voice Profile", PhoneSetupCheckState.Fail,
                "No outbound voice profile attached.",
                "Attach an Outbound Voice Profile to your Call Control app in Telnyx."));
        }
        else if (reads.VoiceProfile == null)
        {
            rows.Add(new PhoneSetupCheckRow("profile", "Outbound Voice Profile", PhoneSetupCheckState.Unknown,
                "Couldn’t read outbound voice profile."));
        }
        else if (!reads.VoiceProfile.Enabled)
        {
            rows.Add(new PhoneSetupCheckRow("profile", "Outbound Voice Profile", PhoneSetupCheckState.Fail,
                reads.VoiceProfile.Name + " is disabled.",
                "Enable the Outbound Voice Profile in Telnyx."));
        }
        else
        {
            // The probe destination takes priority and the From Number stands in for it otherwise.
            // For example, a destination starting +44 yields GB, and with a whitelist of [US] the
            // row below fails.
            var destCountry = CountryOf(reads.DestinationNumber ?? setup.FromNumber);
            // An empty whitelist or an unmapped country (null) skips the check and passes. The
            // comparison ignores case, so "gb" matches GB.
            var whitelist = reads.VoiceProfile.WhitelistedDestinations;
            if (destCountry != null && whitelist.Count > 0 &&
                !whitelist.Contains(destCountry, StringComparer.OrdinalIgnoreCase))
            {
                // This failure keeps the id "profile" under a different title, so a consumer keyed
                // on Id sees one profile row whichever branch runs.
                rows.Add(new PhoneSetupCheckRow("profile", "Allowed Countries", PhoneSetupCheckState.Fail,
                    destCountry + " is not whitelisted on " + reads.VoiceProfile.Name + ".",
                    "Add " + destCountry + " to Whitelisted Destinations in Telnyx."));
            }
            else
            {
                rows.Add(new PhoneSetupCheckRow("profile", "Outbound Voice Profile", PhoneSetupCheckState.Pass,
                    destCountry != null ? reads.VoiceProfile.Name + " (" + destCountry + " allowed)" : reads.VoiceProfile.Name));
            }
        }

        // Assistant
        if (string.IsNullOrWhiteSpace(setup.AssistantId))
        {
            rows.Add(new PhoneSetupCheckRow("assistant", "AI Assistant", PhoneSetupCheckState.Fail,
                "No AI Assistant selected.",
                "Pick or create a phone assistant in Phone Settings."));
        }
        else if (reads.Assistant == null)
        {
            // A set AssistantId with no read result is reported as not found. RunAsync also leaves
            // the assistant null when its read throws, so an API error appears here as Fail, not
            // Unknown.
            rows.Add(new PhoneSetupCheckRow("assistant", "AI Assistant", PhoneSetupCheckState.Fail,
                "Selected AI Assistant wasn’t found.",
                "Pick or recreate an AI Assistant."));
        }
        else if (!reads.Assistant.TelephonyEnabled)
        {
            rows.Add(new PhoneSetupCheckRow("assistant", "Assistant Telephony", PhoneSetupCheckState.Fail,
                reads.Assistant.Name + " has telephony turned off.",
                "Enable Telephony on this assistant."));
        }
        else
        {
            rows.Add(new PhoneSetupCheckRow("assistant", "Assistant Telephony", PhoneSetupCheckState.Pass, reads.Assistant.Name + " ready for calls."));
        }

        // Model advisory: telephony + ask_owner tool pauses need a standard tool-calling model.
        var model = reads.Assistant?.Model;
        // The model row appears only when the assistant was read and reports a model. Any model
        // name containing "realtime", in any letter case, becomes a Warn.
        if (!string.IsNullOrEmpty(model))
        {
            var realtime = model!.Contains("realtime", StringComparison.OrdinalIgnoreCase) ||
                           model.Contains("gpt-4o-mini-realtime", StringComparison.OrdinalIgnoreCase);
            rows.Add(new PhoneSetupCheckRow("model", "Assistant Model",
                realtime ? PhoneSetupCheckState.Warn : PhoneSetupCheckState.Pass,
                realtime
                    ? model + " may skip ask_owner tool pauses reliably."
                    : model!,
                realtime
                    ? "Consider switching to a standard tool-calling model if mid-call questions miss."
                    : null));
        }

        // Compares the assistant's recording flag with setup.RecordCalls. A mismatch is only a
        // Warn, and the row is omitted when the assistant wasn't read.
        if (reads.Assistant != null)
        {
            var want = setup.RecordCalls;
            var recOk = reads.Assistant.RecordingEnabled == want;
            rows.Add(new PhoneSetupCheckRow("recording", "Call Recording Sync",
                recOk ? PhoneSetupCheckState.Pass : PhoneSetupCheckState.Warn,
                recOk
                    ? (want ? "Recording enabled." : "Recording off.")
                    : "Assistant recording setting differs; Taltedex syncs it automatically when dialing."));
        }

        // Balance
        if (reads.Balance == null)
        {
            rows.Add(new PhoneSetupCheckRow("balance", "Account Balance", PhoneSetupCheckState.Unknown,
                "Couldn’t read account balance."));
        }
        else if (reads.Balance.Amount < MinRecommendedBalance)
        {
            // The test is strictly below MinRecommendedBalance: 0.50 USD warns as "Low balance:
            // 0.50 USD.", while exactly 1.00 passes.
            rows.Add(new PhoneSetupCheckRow("balance", "Account Balance", PhoneSetupCheckState.Warn,
                $"Low balance: {reads.Balance.Amount:F2} {reads.Balance.Currency}.",
                "Add credit in the Telnyx billing portal so calls don’t drop."));
        }
        else
        {
            rows.Add(new PhoneSetupCheckRow("balance", "Account Balance", PhoneSetupCheckState.Pass,
                $"{reads.Balance.Amount:F2} {reads.Balance.Currency} available."));
        }

        return rows;
    }

    /// <summary>Runs every live diagnostic read, then evaluates. Per-read failures degrade gracefully to Unknown.</summary>
    public static async Task<IReadOnlyList<PhoneSetupCheckRow>> RunAsync(
        ITelnyxApi api, string apiKey, PhoneSetup setup, string? destinationNumber = null, CancellationToken ct = default)
    {
        // A blank key short-circuits before any network call but still passes the destination
        // through.
        if (string.IsNullOrWhiteSpace(apiKey))
            return Evaluate(setup, hasKey: false, new PhoneSetupCheckReads { DestinationNumber = destinationNumber });

        TelnyxCallControlApp? app = null;
        TelnyxVoiceProfile? profile = null;
        TelnyxAssistantDetail? assistant = null;
        TelnyxBalance? balance = null;
        IReadOnlyList<TelnyxNumber>? numbers;

        // The numbers read doubles as the key probe, so any failure here becomes KeyError and ends
        // the run. The exception filters let cancellation propagate instead of turning it into
        // rows.
        try { numbers = await api.AllPhoneNumbersAsync(apiKey, ct); }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            return Evaluate(setup, hasKey: true, new PhoneSetupCheckReads { KeyError = PhoneMessages.Format(ex, apiKey), DestinationNumber = destinationNumber });
        }

        if (!string.IsNullOrWhiteSpace(setup.ConnectionId))
        {
            try { app = await api.CallControlAppAsync(apiKey, setup.ConnectionId!, ct); }
            catch (Exception) when (!ct.IsCancellationRequested) { /* left null → Unknown */ }
        }
        // The profile is read only if the app read succeeded and names a profile, so an unread app
        // also leaves profile null.
        if (!string.IsNullOrWhiteSpace(app?.OutboundVoiceProfileId))
        {
            try { profile = await api.VoiceProfileAsync(apiKey, app!.OutboundVoiceProfileId!, ct); }
            catch (Exception) when (!ct.IsCancellationRequested) { }
        }
        if (!string.IsNullOrWhiteSpace(setup.AssistantId))
        {
            try { assistant = await api.AssistantAsync(apiKey, setup.AssistantId!, ct); }
            catch (Exception) when (!ct.IsCancellationRequested) { }
        }
        // Balance is always attempted. All reads run one at a time in this order.
        try { balance = await api.BalanceAsync(apiKey, ct); } catch (Exception) when (!ct.IsCancellationRequested) { }

        return Evaluate(setup, hasKey: true, new PhoneSetupCheckReads
        {
            Numbers = numbers,
            Connection = app,
            VoiceProfile = profile,
            Assistant = assistant,
            Balance = balance,
            DestinationNumber = destinationNumber
        });
    }

    /// <summary>ISO 3166-1 alpha-2 for the handful of country codes a profile might whitelist; null if unknown.</summary>
    public static string? CountryOf(string? e164)
    {
        // Validates first, then trims before the prefix tests. Prefixes not listed, such as +353,
        // return null, which makes Evaluate skip the whitelist check.
        if (!PhoneFormatting.IsE164(e164)) return null;
        var d = e164!.Trim();
        if (d.StartsWith("+1", StringComparison.Ordinal))  return "US";    // NANP; close enough for the check
        if (d.StartsWith("+44", StringComparison.Ordinal)) return "GB";
        if (d.StartsWith("+61", StringComparison.Ordinal)) return "AU";
        if (d.StartsWith("+49", StringComparison.Ordinal)) return "DE";
        if (d.StartsWith("+33", StringComparison.Ordinal)) return "FR";
        if (d.StartsWith("+81", StringComparison.Ordinal)) return "JP";
        if (d.StartsWith("+34", StringComparison.Ordinal)) return "ES";
        if (d.StartsWith("+39", StringComparison.Ordinal)) return "IT";
        if (d.StartsWith("+31", StringComparison.Ordinal)) return "NL";
        if (d.StartsWith("+46", StringComparison.Ordinal)) return "SE";
        if (d.StartsWith("+41", StringComparison.Ordinal)) return "CH";
        if (d.StartsWith("+52", StringComparison.Ordinal)) return "MX";
        if (d.StartsWith("+55", StringComparison.Ordinal)) return "BR";
        if (d.StartsWith("+91", StringComparison.Ordinal)) return "IN";
        return null;
    }
}
