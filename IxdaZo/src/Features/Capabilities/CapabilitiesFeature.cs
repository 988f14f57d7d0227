// IxdaZo — what it means for the Shell to open a Capabilities destination. The
// Capabilities folder holds the page, the marketplace page, the card, the install form,
// and this: the small amount of coupling between the feature and everything else — the
// services it reads and the pages it opens.

using IxdaZo.Shell;
using Taltedex.Core;
using Taltedex.Core.Capabilities;
using Taltedex.Core.Model;

namespace IxdaZo.Features.Capabilities;

/// <summary>What a Page is handed when it is opened: the tab to appear
/// on — a card's "See Available" opens Available N Selected, not Tools — which bot
/// context it applies to (null reads as all bots), whether that bot is locked
/// (a card behind the agent switcher), and what to
/// show foremost once it is opened.</summary>
public sealed record CapabilitiesTarget(
    CapabilitiesTab? Tab = null,
    string? Profile = null,
    bool BotLocked = false,
    string? Focus = null);

/// <summary>
/// Connects the Capabilities feature to the shell: the places it registers and the client its
/// services use.
/// </summary>
public static class CapabilitiesFeature
{
    /// <summary>
    /// Call this once. Each call registers the places again and adds another ClientChanged handler.
    /// </summary>
    public static void Register()
    {
        IxdaZo.Shell.Places.Register("capabilities", typeof(IxdaZo.Features.Capabilities.CapabilitiesPage));
        IxdaZo.Shell.Places.Register("marketplace", typeof(IxdaZo.Features.Capabilities.MarketplacePage));
        // The handler is subscribed before the current client is read, so a change in between is
        // applied rather than missed.
        Services.AppState.ClientChanged += IxdaZo.Features.Capabilities.CapabilitiesServices.Use;
        // The event fires only on later changes, so a client that already exists is handed over
        // here.
        if (Services.AppState.Client is { } client) IxdaZo.Features.Capabilities.CapabilitiesServices.Use(client);
    }

    /// <summary>"Manage Capabilities" on a bot's settings card: its tools, its skills,
    /// its connectors — locked to that bot.</summary>
    public static void OpenForBot(Bot bot)
        => IxdaZo.Shell.Navigator.Open("capabilities",
            new IxdaZo.Features.Capabilities.CapabilitiesTarget(Profile: bot.Name, BotLocked: true));

    /// <summary>A card's action button: "Configure Tools" opens the Tools tab,
    /// "Installed" the Skills tab, "See Available"/"Browse" the lists on theirs —
    /// for that bot.</summary>
    public static void OpenForBot(Bot bot, CapabilitiesTab tab)
        => IxdaZo.Shell.Navigator.Open("capabilities",
            new IxdaZo.Features.Capabilities.CapabilitiesTarget(Tab: tab, Profile: bot.Name, BotLocked: true));

    /// <summary>Everything the marketplace has that <paramref name="bot"/> does not —
    /// tools under Tools, connectors under Connections, packages under Skills, each
    /// dimmed with a one-click install.</summary>
    public static void OpenMarketplace(Bot? bot = null)
        => IxdaZo.Shell.Navigator.Open("marketplace", bot?.Name);
}
