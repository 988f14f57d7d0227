// The community invite, the link an agent reaches for when someone wants to talk to other people running
// IxdaZo rather than to the project itself.
//
// This lives in Core rather than in each app so there is one value, defined once here, read by every platform.
using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Settings;

/// <summary>The Discord invite and the card's wording, one build-once constant every platform reads.</summary>
public static class CommunityInvite
{
    /// <summary>The invite link, exactly as it is shared.</summary>
    public const string DiscordUrl = "https://chat.example/invite";

    /// <summary>The Discord brand colour in #RRGGBB form, the same notation the rest of this file uses.</summary>
    public const string BlurpleHex = "#5865F2";

    /// <summary>The Discord brand colour packed as 0xRRGGBB, the form a platform toolkit colour constructor takes
    /// (Maui.Graphics' <c>new Color(uint)</c>, and the equivalent over the same packing everywhere else). Lives
    /// beside <see cref="BlurpleHex"/> for the same reason that one does: <see cref="CommunityInvite"/> is the one
    /// place the brand colour is decided, and a consumer turning it into a toolkit colour should not be a second
    /// place to revalidate it.</summary>
    public const uint BlurpleRgb = 0x5865F2;

    /// <summary>The Discord brand colour, pre-built from <see cref="BlurpleRgb"/> at full opacity. Tinting the
    /// invite's row always uses this frozen value, never the wallpaper-derived accent mix, so the Discord
    /// surface looks the same regardless of the background colour.</summary>
    public static readonly Rgba Blurple = Rgba.Hex(BlurpleRgb);

    /// <summary>The website. A consumer that wants it to be a real link uses this, the same way
    /// <see cref="DiscordUrl"/> and <see cref="GitHubUrl"/> are presented.</summary>
    public const string WebsiteUrl = "https://website.example";

    /// <summary>The GitHub repository.</summary>
    public const string GitHubUrl = "https://code.example/owner/app";

    /// <summary>The <see cref="IPreferences"/> key the card's per-device dismissal is kept under (see the
    /// persistence section below).</summary>
    public const string DismissedKey = "hqn.more.discordInvite.closed";

    /// <summary>The card's title, one line, each platform sets it in its own type system.</summary>
    public const string BannerTitle = "Join the IxdaZo Discord";

    /// <summary>The card's body, one line beneath the title.</summary>
    public const string BannerBody = "Chat with other people using IxdaZo, share feedback and hear about new builds first. Close this and the link stays at the bottom of About.";

    /// <summary>The card's button label.</summary>
    public const string BannerJoinLabel = "Join the Discord";

    /// <summary>The tooltip the card's button carries.</summary>
    public const string BannerJoinHint = "Opens the IxdaZo server in Discord.";

    /// <summary>The close control's label and tooltip, kept apart so a platform that gives them different
    /// affordances can still speak the same wording.</summary>
    public const string BannerCloseLabel = "Close";

    /// <summary>The close control's accessibility hint, which names what the target actually is.</summary>
    public const string BannerCloseHint = "Hides this card. The Discord link stays in About.";


    /// <summary>The row's label.</summary>
    public const string DiscordLabel = "Discord";

    /// <summary>Footer link labels. Each platform owns how it presents a link; these only keep the words
    /// from drifting apart again.</summary>
    public const string WebsiteLabel = "Website";

    /// <summary>The footer's GitHub link label.</summary>
    public const string GitHubLabel = "GitHub";

    /// <summary>The one preference surface the card's per-device dismissal reads and writes. Set by each
    /// platform's host.</summary>
    public static IPreferences? Store { get; set; }

    /// <summary>Raised after <see cref="Dismiss"/>, <see cref="Reset"/> or a change through <see cref="CardClosed"/>
    /// lands, so a host can retint any chrome it has put behind the card rather than be left carrying a stale
    /// colour once the card is merely hidden.</summary>
    public static event System.Action? Changed;
    /// <summary>True once the person has closed it. The card is nothing but a small piece of
    /// encouragement, so refusing it has to stick rather than reappear on every launch.</summary>
    public static bool IsDismissed(IPreferences? prefs) => prefs?.Get(DismissedKey) == "true";

    /// <summary>Remember the refusal on this device.</summary>
    public static void Dismiss(IPreferences? prefs)
    {
        // With no store there is nowhere to keep the refusal, so the call does nothing and Changed
        // is not raised. IsDismissed on a null store also reads false, so the card keeps showing.
        if (prefs is null) return;
        // IsDismissed counts only the exact string "true" as dismissed, so the value written here
        // must stay that literal. CardClosed's setter writes the same string.
        prefs.Set(DismissedKey, "true");
        // This fires only after the write, so a handler that calls IsDismissed already sees true.
        // The event is static, so every subscriber hears of a dismissal made through any
        // preferences instance, not just Store.
        Changed?.Invoke();
    }

    /// <summary>Show the card again, for a preferences reset.</summary>
    public static void Reset(IPreferences? prefs)
    {
        // The same null rule as Dismiss applies: nothing is written and no event fires.
        if (prefs is null) return;
        // IsDismissed treats any value other than "true" as not dismissed, so it returns false
        // after this whatever the store keeps for null. CardClosed's setter clears the key the
        // same way.
        prefs.Set(DismissedKey, null);
        // This fires even when the card was never dismissed. Handlers should therefore re-read
        // IsDismissed rather than assume the state changed.
        Changed?.Invoke();
    }

    /// <summary>Closing the card remembers the refusal, so it is not shown again next launch. The card is
    /// gone for good until preferences are reset, which is the only place that puts it back.</summary>
    public static bool CardClosed { get => IsDismissed(Store); set { if (Store is null) return; Store.Set(DismissedKey, value ? "true" : null); Changed?.Invoke(); } }
}
