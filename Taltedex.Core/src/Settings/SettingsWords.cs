using System.Collections.Generic;
using Taltedex.Core.Net;
using Taltedex.Core.Transcripts;
using Taltedex.Core.Gateways;
using System;
using System.Linq;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Settings;

/// <summary>
/// Wording shared by every client's Settings.
/// </summary>
public static class SettingsWords
{
    /// <summary>Contrast, in its Settings wording.</summary>
    public const string ContrastNote =
        "Sets your messages, boxes, lines and secondary text further apart from the page, in your theme’s own colors. For themes that look flat.";

    /// <summary>The theme list's note.</summary>
    public const string GridNote =
        "Themes include the Taltedex desktop app's themes and app-only options. Light or Dark (set in Appearance) applies on top.";

    /// <summary>The reduced timestamp mode, worded once for every client.</summary>
    public const string FewerTimestampsNote =
        "Shows a day line only when the date changes, and a time only under the bot’s replies.";

    /// <summary>What the switch turns on: both directions, worded once for every client.</summary>
    public const string MessageReactionsNote =
        "Adds Tapbacks to a message’s menu, and lets the bot react to yours.";

    /// <summary>One wording for the Files Button in Chats, on every surface that exposes it.</summary>
    public const string FileBrowserLabel = "Files Button in Chats";

    /// <summary>One wording for the empty-chat Greeting.</summary>
    public const string IntroSplashLabel = "Greeting on Empty Chats";

    /// <summary>
    /// Footer for hiding steps after a reply. A failed step stays on screen even when the others
    /// are cleared.
    /// </summary>
    public const string AfterReplyFooter =
        "Hide shows each step while the bot works, then clears them when it replies (as in Telegram). A step that failed stays. To see a reply’s steps again, right-click it and choose Show Steps.";

    public const string SoundsFooter =
        "Completion Sound plays when a bot’s reply finishes.";

    public const string SessionsPageTitle = "Archiving & Project Folder";

    /// <summary>Shown when a folder cannot be opened.</summary>
    public const string FolderMissing = "Couldn’t open the folder.";

    /// <summary>A setting was not written, so we should not pretend it applied.</summary>
    public const string FolderFailed = "Couldn’t update the default folder.";

    // ------------------------------------------------------------------
    // About
    // ------------------------------------------------------------------

    public const string AboutFooter = "Your personal agent, based on Taltedex Agent by Quavavan Research (MIT).";
    public const string SupportUrl = "https://vendor.example/support";
    public const string PrivacyUrl = "https://vendor.example/privacy";

    /// <summary>What the Previews switch is for.</summary>
    public const string PreviewsFooter =
        "Off, alerts only say who needs you.";

    // ------------------------------------------------------------------
    // Notification behavior
    // ------------------------------------------------------------------

    /// <summary>The off-Chat banner toggle.</summary>
    public const string BannersFooter =
        "A banner at the top of IxdaZo when a bot you aren’t looking at finishes a reply.";

    /// <summary>What letting go of the mic does when Send on Release is off.</summary>
    public const string SendOnReleaseHint =
        "When this is off, letting go stops the recording so you can play it back before sending.";

    /// <summary>The Gateway card's hint.</summary>
    public const string GatewayCardHint = "Opens gateway settings";

    /// <summary>The confirmation for clearing starred and recent models.</summary>
    public static string ClearModelsMessage(int favorites, int recents)
    {
        // Pluralises with the count first, e.g. 1 gives "1 model" and 3 gives "3 models".
        // ClearModelsMessage only calls it with a nonzero count.
        static string Count(int n, string one, string many) =>
            n == 1 ? "1 " + one : $"{n} {many}";

        // Four cases, keyed on which count is zero. For example, favorites 2 and recents 1 give
        // "Unstars 2 models and forgets 1 recent model."
        string what = favorites == 0 ? recents == 0
                ? "No models are starred or recent on this device."
                : "Forgets " + Count(recents, "recent model", "recent models") + "."
            : recents == 0 ? "Unstars " + Count(favorites, "model", "models") + "."
            : $"Unstars {Count(favorites, "model", "models")} and forgets {Count(recents, "recent model", "recent models")}.";
        // Appended in every case, including when nothing is starred or recent.
        return what + " Bots, chats and each bot’s default model stay.";
    }

    /// <summary>The look note, with the device-only suffix.</summary>
    public static string LookNote =>
        "Draws IxdaZo like the Taltedex desktop app: your theme’s own colors on every screen, square corners and solid bars instead of glass. " + DeviceWord.OnlyHere;

    /// <summary>The interface-size note (see LookNote).</summary>
    public static string ScaleNote =>
        "Makes text, faces and rows larger or smaller, in both looks. Ctrl+Plus and Ctrl+Minus change it too, and Ctrl+0 puts it back. " + DeviceWord.OnlyHere;

    /// <summary>What a skin that ignores Light and Dark says.</summary>
    public static string OneLookNote(Skin skin) =>
        $"{skin.Label} has one look, so Light and Dark draw the same.";

    /// <summary>What Reset Appearance puts back, asked before it does.</summary>
    public const string ResetAppearanceMessage =
        "Theme, text size, chat bubbles, backgrounds and the bot chats style go back to how they started. Your chats and bots stay as they are.";

    /// <summary>
    /// The Appearance footer: the skin's forced-look note first (when the
    /// skin has one), then the general look note.
    /// </summary>
    public static string LookFooter(ThemeState state)
    {
        // The forced-look sentence must come before LookNote, so pieces are collected in order and
        // then joined with single spaces.
        var pieces = new List<string>();
        // Only a non-null forced look adds a sentence. Any forced value other than Dark is worded
        // "light".
        if (Appearance.ForcedBy(state.Skin) is { } forced)
            pieces.Add(state.Skin.Label + " has only a " +
                (forced == AppearanceSetting.Dark ? "dark" : "light") + " look.");
        // LookNote is always present and always last.
        pieces.Add(LookNote);
        return string.Join(" ", pieces);
    }

    /// <summary>The Tool Call Style footer.</summary>
    public static string ToolCallStyleFooter =>
        "Each tool call shows as a step. Click a line of steps to list them.";

    /// <summary>The Gateway page's note: which computer holds these settings.</summary>
    public static string GatewayFooter =>
        "Taltedex’ settings, saved on the computer running Taltedex so they apply wherever you use Taltedex. Other bots keep their own. Voice’s Read Replies Aloud and Send Memo on Release, and the default project folder, are kept on this PC.";

    /// <summary>The default project folder's page note.</summary>
    public static string DefaultFolderFooter =>
        "New chats start in this folder on the computer running Taltedex unless you pick another. Leave it empty to use the folder set in Settings › Workspace › Projects.";

    // ------------------------------------------------------------------
    // Model wording
    // ------------------------------------------------------------------

    /// <summary>Whose models a page shows: with several bots, the default bot's, each bot keeping its own.</summary>
    private static string Whose(string bot, bool multi) =>
        multi ? $" These are {bot}’s; each bot keeps its own." : "";

    /// <summary>The Models section's note.</summary>
    public static string ModelSectionFooter(string defaultBot, bool multi) =>
        "The models your bot answers with, and the ones it falls back to." + Whose(defaultBot, multi);

    /// <summary>The Main Model section's header.</summary>
    public static string MainModelHeader(string defaultBot) => defaultBot + "’s Main Model";

    /// <summary>The Main Model section's note.</summary>
    public static string MainModelFooter(string defaultBot, bool multi) =>
        "New chats use this model unless you pick another in the chat." + Whose(defaultBot, multi);

    /// <summary>The note under the main model's defaults.</summary>
    public static string MainDefaultsFooter(string defaultBot) =>
        $"How hard {defaultBot} thinks before it answers, and whether it asks for the faster tier.";

    /// <summary>A model page's note, naming the bot the page is for when there are several.</summary>
    public static string BotScoped(string text, string bot, string defaultBot, bool multi) =>
        !multi ? text : bot == defaultBot ? text + Whose(defaultBot, true) : $"{text} These are {bot}’s.";

    /// <summary>The Mixture of Agents note with a single preset.</summary>
    public static string MoaFooter(string defaultBot, bool multi) =>
        "/moa asks several models at once and combines their answers." + Whose(defaultBot, multi);

    // ------------------------------------------------------------------
    // Notification wording
    // ------------------------------------------------------------------

    /// <summary>
    /// The note under the Notifications switch; <paramref name="outside"/>
    /// adds the Outside Chats clause.
    /// </summary>
    public static string NotificationsOffFooter(bool outside) =>
        outside
            ? "Off silences everything above, and Outside Chats below."
            : "Off silences everything above.";

    // ------------------------------------------------------------------
    // Voice wording
    // ------------------------------------------------------------------

    /// <summary>The Voice page's note about the Read Replies Aloud switch.</summary>
    public static string ReadRepliesHint =>
        "Speaks each new reply in the chat on screen with the voice below. A voice conversation always speaks its replies. " + DeviceWord.OnlyHere;

    /// <summary>The Voice page's Memo note, which depends on Send on Release.</summary>
    public static string MemoNote(bool sendOnRelease) => sendOnRelease
        ? "Voice memos: click and hold the mic to record, let go to send. Click it to record hands-free. Type by voice with Windows voice typing (Win+H)."
        : "Voice memos: click and hold the mic to record, let go to play it back before you send. Click it to record hands-free. Type by voice with Windows voice typing (Win+H).";

    // ------------------------------------------------------------------
    // The gateway page
    // ------------------------------------------------------------------

    /// <summary>A connection state's name, with "…" while it is in motion.</summary>
    public static string StateWords(GatewayConnection state) => state switch
    {
        GatewayConnection.Ready => "Connected",
        GatewayConnection.Connecting => "Connecting…",
        GatewayConnection.Reconnecting => "Reconnecting…",
        GatewayConnection.Offline => "Offline",
        _ => "Signed Out",
    };

    /// <summary>The bot count and the Taltedex version, each as its own piece when known.</summary>
    public static IReadOnlyList<string> FactPieces(int bots, string version)
    {
        var pieces = new List<string>();
        // The non-breaking space keeps the number and its word on one line, e.g. "3 Bots". A count
        // of zero or less adds no piece.
        if (bots > 0) pieces.Add(bots + "\u00A0" + (bots == 1 ? "Bot" : "Bots"));
        // A null or empty version adds no piece, so the status line can be just the state name.
        if (!string.IsNullOrEmpty(version)) pieces.Add("Taltedex\u00A0" + version);
        return pieces;
    }

    /// <summary>What the page's state card says, on one line.</summary>
    public static string StatusLine(GatewayConnection state, int bots, string version) =>
        string.Join(" · ", new[] { StateWords(state) }.Concat(FactPieces(bots, version)));

    /// <summary>
    /// The gateway card's accessible name. The host is left out when it is
    /// empty or the same as the name.
    /// </summary>
    public static string GatewayCardLabel(string name, string status, string host) =>
        host.Length == 0 || string.Equals(host, name, StringComparison.OrdinalIgnoreCase)
            ? name + ", " + status
            : $"{name}, {status}, {host}";

    // ------------------------------------------------------------------
    // Version
    // ------------------------------------------------------------------

    /// <summary>
    /// Drops a leading "v" or "V" and everything from the first "+" or "-".
    /// </summary>
    public static string CleanVersion(string raw)
    {
        // Trimmed before the prefix check, so " v1.2 " still loses its "v". The raw value must not
        // be null.
        string line = raw.Trim();
        // Only one leading letter is dropped.
        if (line.StartsWith('v') || line.StartsWith('V')) line = line[1..];
        // Cuts at whichever of '+' or '-' comes first, e.g. "v1.4.2-beta+7" gives "1.4.2".
        int plus = line.IndexOfAny(['+', '-']);
        // With neither character present the trimmed text is kept whole. A leading '+' or '-'
        // leaves an empty string.
        return plus < 0 ? line : line[..plus];
    }

    /// <summary>The version to word, or null when the status carries none at all.</summary>
    public static string Version(JsonNode status)
    {
        var raw = J.Str(status, "version");
        // A whitespace-only version counts as none, the same as a missing one.
        return raw is null || raw.Trim().Length == 0 ? null : CleanVersion(raw);
    }
}
