using System.Text.Json.Nodes;

namespace Taltedex.Core.BotPages;

/// <summary>
/// Messaging: the platforms a profile's gateway answers on (the listing at /api/messaging/platforms), their keys and on-switch,
/// who may message them (pairing), and Telegram's guided setup.
///</summary>
public sealed class MessagingApi
{
    /// <summary>
    /// Shared wait for ordinary calls. Setup and test calls pass their own longer or shorter waits
    /// instead.
    /// </summary>
    static readonly TimeSpan Thirty = TimeSpan.FromSeconds(30);

    private IPagesGateway gateway;
    public MessagingApi(IPagesGateway gw) { gateway = gw; }

    /// <summary>The messaging platforms, each with its on-switch and its list of keys.</summary>
    public async Task<IReadOnlyList<MessagingPlatform>> PlatformsAsync(string profile, CancellationToken ct = default)
    {
        JsonNode answer = await PagesRest.JsonAsync(gateway, "GET", "/api/messaging/platforms", PagesRest.ProfileQuery(profile), null, Thirty, ct);
        // The listing must carry a "platforms" array. Without it the answer is rejected as
        // unreadable here, rather than being handed to the list builder.
        if (J.Arr(answer, "platforms") == null) throw PagesRest.UnreadableAnswer(answer);
        return MessagingPlatform.List(answer);
    }

    /// <summary>Save the keys the user filled in (and the switch). False unless the gateway reports the change as served without a restart.</summary>
    public async Task<bool> UpdateAsync(string platform, JsonObject body, string profile, CancellationToken ct = default)
    {
        // Every id placed in a path in this class (platform, pairing id) goes through Segment
        // first. The profile always travels as a query.
        JsonNode answer = await PagesRest.JsonAsync(gateway, "PUT", "/api/messaging/platforms/" + PagesRest.Segment(platform),
            PagesRest.ProfileQuery(profile), body, Thirty, ct);
        // Only an explicit true counts as served live. Any other answer returns false, meaning the
        // change waits on a gateway restart.
        return J.Bool(answer, "hot_served") == true;
    }

    /// <summary>Check an already-saved key against its app — nothing from the screen is sent with the check.</summary>
    public async Task<MessagingTestResult> TestAsync(string platform, string profile, CancellationToken ct = default)
    {
        // A real check can take several seconds, so this call waits longer than the 30-second default.
        JsonNode answer = await PagesRest.JsonAsync(gateway, "POST", "/api/messaging/platforms/" + PagesRest.Segment(platform) + "/test",
            PagesRest.ProfileQuery(profile), null, TimeSpan.FromSeconds(45), ct);
        return MessagingTestResult.From(answer);
    }

    /// <summary>Who has messaged this profile's platforms and asked to be let in.</summary>
    public async Task<MessagingPairing> PairingAsync(string profile, CancellationToken ct = default)
    {
        // Approve and Revoke below send no query. Their profile goes inside the body instead.
        JsonNode answer = await PagesRest.JsonAsync(gateway, "GET", "/api/pairing", PagesRest.ProfileQuery(profile), null, Thirty, ct);
        return MessagingPairing.From(answer);
    }

    /// <summary>Approve a waiting messenger.</summary>
    public Task ApproveAsync(string platform, string requestId, string profile, CancellationToken ct = default)
        => gateway.RestAsync("POST", "/api/pairing/approve", null, MessagingBodies.Approve(platform, requestId, profile), Thirty, ct);

    /// <summary>Turn off a messenger's access.</summary>
    public Task RevokeAsync(string platform, string userId, string profile, CancellationToken ct = default)
        => gateway.RestAsync("POST", "/api/pairing/revoke", null, MessagingBodies.Revoke(platform, userId, profile), Thirty, ct);

    /// <summary>Start Telegram's guided setup — Taltedex creates the bot and waits for the first message.</summary>
    public async Task<TelegramSetupStart> TelegramStartAsync(string botName, string profile, CancellationToken ct = default)
    {
        // The bot name travels in the body and the profile in the query. This waits 45 seconds,
        // longer than the default, like the key test.
        JsonNode answer = await PagesRest.JsonAsync(gateway, "POST", "/api/messaging/telegram/onboarding/start",
            PagesRest.ProfileQuery(profile), MessagingBodies.TelegramStart(botName), TimeSpan.FromSeconds(45), ct);
        // A start answer that From can't turn into a result becomes an error here, so callers
        // never get null.
        return TelegramSetupStart.From(answer) ?? throw new PagesMessageException("Telegram’s setup service gave an answer that couldn’t be read.");
    }

    /// <summary>How the setup is doing.</summary>
    public async Task<TelegramSetupStatus> TelegramStatusAsync(string pairingId, string profile, CancellationToken ct = default)
    {
        // A status check waits only 20 seconds, shorter than the default.
        JsonNode answer = await PagesRest.JsonAsync(gateway, "GET", "/api/messaging/telegram/onboarding/" + PagesRest.Segment(pairingId),
            PagesRest.ProfileQuery(profile), null, TimeSpan.FromSeconds(20), ct);
        return TelegramSetupStatus.From(answer);
    }

    /// <summary>Finish the setup: Telegram is enabled for <paramref name="allowed"/>.</summary>
    public async Task<TelegramSetupApplied> TelegramApplyAsync(string pairingId, IReadOnlyList<string> allowed, string profile, CancellationToken ct = default)
    {
        // The longest wait in this class (60 seconds). The profile is sent twice, once in the
        // query and once inside the body built with the allowed IDs.
        JsonNode answer = await PagesRest.JsonAsync(gateway, "POST", "/api/messaging/telegram/onboarding/" + PagesRest.Segment(pairingId) + "/apply",
            PagesRest.ProfileQuery(profile), MessagingBodies.TelegramApply(allowed, profile), TimeSpan.FromSeconds(60), ct);
        return TelegramSetupApplied.From(answer);
    }

    /// <summary>Stop a live setup.</summary>
    public Task TelegramCancelAsync(string pairingId, string profile, CancellationToken ct = default)
        => gateway.RestAsync("DELETE", "/api/messaging/telegram/onboarding/" + PagesRest.Segment(pairingId), PagesRest.ProfileQuery(profile), null, TimeSpan.FromSeconds(15), ct);
}

/// <summary>Which messengers are failing, and the Issues row that names them.</summary>
public static class MessagingIssues
{
    /// <summary>The messengers whose status is bad.</summary>
    public static IReadOnlyList<MessagingPlatform> Failing(IEnumerable<MessagingPlatform> platforms) =>
        [.. platforms.Where(p => p.Status.Kind == MessagingStatus.Tone.Bad)];

    /// <summary>The one-row Issues summary the overview shows, when a messenger is failing.</summary>
    public static (string Title, string Details)? RowWords(IEnumerable<MessagingPlatform> platforms)
    {
        // Only platforms whose status tone is Bad are counted. Any other tone never makes a row.
        IReadOnlyList<MessagingPlatform> bad = Failing(platforms);
        // Null means no Issues row at all, rather than a row reading "0 Issues".
        if (bad.Count == 0) return null;
        // 1 failing gives "1 Issue"; 3 failing gives "3 Issues".
        string title = bad.Count == 1 ? "1 Issue" : bad.Count + " Issues";
        // An app with an empty Name is labelled by its Id. Entries are joined with ". ", e.g.
        // "Telegram: <status>. <id>: <status>".
        string details = string.Join(". ", bad.Select(p => (p.Name.Length == 0 ? p.Id : p.Name) + ": " + p.Status.Text));
        return (title, details);
    }
}

/// <summary>The page's own words: click targets and navigation.</summary>
public static class MessagingWords
{
    /// <summary>The title row's heading.</summary>
    public const string Title = "Messaging";
    /// <summary>
    /// These words are shown exactly as written. They use typographic apostrophes and a single
    /// ellipsis character, and changing them changes what users see.
    /// </summary>
    public const string Loading = "Loading messaging apps…";
    public const string LoadFailTitle = "Couldn’t Load Messaging";
    public const string EmptyTitle = "No Messaging Apps";
    public const string EmptyText = "This gateway has no messaging apps to set up.";
    public const string NoLongerTitle = "No Longer Listed";
    public const string NoLongerText = "Your gateway no longer lists this messaging app.";
    public const string SetUpTelegram = "Set Up with Telegram";
    public const string SetUpTelegramFooter = "Taltedex creates the bot and finds your Telegram user ID for you. You confirm it in Telegram.";
    public const string On = "On";
    public const string Keys = "Keys";
    public const string NoKeysReadOnly = "This messaging app has no keys.";
    public const string NoKeys = "Nothing to paste for this messaging app. Turn it on with the switch above.";
    public const string AllAdvanced = "Every key of this messaging app is under Advanced.";
    public const string Advanced = "Advanced";
    public const string TestConnection = "Test Connection";
    public const string Testing = "Testing…";
    public const string WhoCanMessage = "Who Can Message This Bot";
    public const string NoOne = "No one has asked to message this bot here.";
    public const string Waiting = "Waiting";
    public const string Approved = "Approved";
    public const string Approve = "Approve";
    public const string Approving = "Approving…";
    public const string Remove = "Remove";
    /// <summary>
    /// The hyphen in "Right‑click" differs from a plain hyphen, so editing it by hand may swap in a
    /// different character.
    /// </summary>
    public const string RemoveHint = "Right‑click a person to remove them.";
    public const string SetupGuide = "Setup Guide";
    public const string RemoveMessage = "They won’t be able to message this bot until you approve them again.";
    public const string TypeValue = "Type a value first.";
    public const string TelegramSaved = "Telegram Saved";
    public const string TelegramConnected = "Telegram Connected";
    public const string Restarting = "Your gateway is restarting.";
    public const string Status = "Status";
    public const string SetOnGateway = "Set on Your Gateway";
    public const string NotSet = "Not Set";
    public const string Saved = "Saved";
    public const string Replace = "Replace";
    public const string Add = "Add";
    public const string NewValue = "New value";
    public const string ValuePlaceholder = "Value";
    public const string Save = "Save";
    public const string GetAKey = "Get a Key";
    public const string RemoveKey = "Remove Key";
    public const string Starting = "Starting…";
    public const string Saving = "Saving…";
    public const string LinkExpired = "Link Expired";
    public const string StartAgain = "Start Again";
    public const string StartFailTitle = "Couldn’t Start Telegram Setup";
    public const string TryAgain = "Try Again";
    public const string OpenTelegram = "Open Telegram";
    public const string QrNote = "The QR code is for Telegram on another device.";
    public const string QrName = "Telegram setup code";
    public const string WaitingForTelegram = "Waiting for Telegram…";
    public const string UserIdLabel = "Telegram User ID";
    public const string UserIdHelp = "Telegram didn’t say who you are. Type your numeric Telegram user ID (the bot @userinfobot tells you), so only you can message this bot.";
    public const string Finish = "Finish";

    /// <summary>A platform's heading: “For Telegram”.</summary>
    public static string For(string botName) => "For " + botName;
    /// <summary>
    /// The name is inserted verbatim, with no quoting or trimming.
    /// </summary>
    public static string TurnOnFail(string name) => "Couldn’t Turn On " + name;
    public static string TurnOffFail(string name) => "Couldn’t Turn Off " + name;
    public static string ApproveFail(string name) => "Couldn’t Approve " + name;
    public static string RemoveFail(string name) => "Couldn’t Remove " + name;
    public static string RemoveTitle(string name) => "Remove " + name + "?";
    /// <summary>
    /// The key name and platform name are inserted as given.
    /// </summary>
    public static string RemoveKeyFooter(string key, string platformName) =>
        $"Removes {key} from {"the computer running Taltedex"}. {platformName} may stop working until you add it again.";

    /// <summary>The waiting step's intro: open Telegram here, or scan the code when it can't be opened.</summary>
    public static string WaitingIntro(bool canOpen) => canOpen
        ? "Click Open Telegram and confirm there. Taltedex creates the bot and finds your Telegram user ID for you."
        : "Scan the code with Telegram and confirm there. Taltedex creates the bot and finds your Telegram user ID for you.";

    /// <summary>What to do when Telegram couldn't be opened.</summary>
    public static string OpenFailed => "Telegram didn’t open. Install Telegram on this PC, or scan the code with Telegram on another device.";

    /// <summary>The time the link has left, kept as given.</summary>
    public static string ExpiresIn(string left) => "Expires in " + left;

    /// <summary>The sentence about who may message the bot, naming the owner's user ID.</summary>
    public static string OnlyYou(string owner) => "Only you (Telegram user " + owner + ") can message this bot at first. You can approve more people later.";

    /// <summary>The connection line's bot name where Taltedex said it — shown with exactly one @ (it arrives with or without).</summary>
    public static string Connected(string? bot)
    {
        // Trim strips every leading and trailing @ and space. So " @@bot " becomes "bot", and the
        // line shows "Connected to @bot".
        string stem = (bot ?? "").Trim('@', ' ');
        // A null name, or one made only of @ and spaces, falls back to the generic line with no @
        // at all.
        return stem.Length == 0 ? "Connected to Telegram" : "Connected to @" + stem;
    }
}
