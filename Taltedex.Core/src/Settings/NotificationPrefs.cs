using System.Collections.Generic;
using System.Linq;
using Taltedex.Core.Net;
using Taltedex.Core.Transcripts;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Settings;

/// <summary>
/// How background activity may tell you -- the selection, with stored types.
///
/// An immutable record: changes make a new record (see WithKind).
/// Persistence is one JSON document under "taltedex.notificationPrefs";
/// the banner switch is stored under its own key.
/// </summary>
public sealed record NotificationPrefs(
    bool Enabled,
    IReadOnlyDictionary<string, bool> Kinds,
    bool Previews)
{
    /// <summary>
    /// Declared explicitly with init, so `with` expressions such as WithKind can replace a single
    /// property.
    /// </summary>
    public bool Enabled { get; init; } = Enabled;
    public IReadOnlyDictionary<string, bool> Kinds { get; init; } = Kinds;
    public bool Previews { get; init; } = Previews;
    /// <summary>
    /// Changing this key makes existing stores load as Default.
    /// </summary>
    public const string Key = "taltedex.notificationPrefs";
    /// <summary>Stored apart from the kinds on purpose: a banner is not an event kind.</summary>
    public const string BannersKey = "taltedex.botActivityBanners";

    /// <summary>Every stored kind. <see cref="Shown"/> is what the rows show.</summary>
    public static readonly string[] AllKinds =
    {
        "approval", "input", "turnDone", "turnError", "backgroundDone", "credits", "plugin"
    };

    /// <summary>What the Notifications rows show. Plugin stays a stored kind.</summary>
    public static readonly string[] Shown = AllKinds.Where(k => k != "plugin").ToArray();

    /// <summary>
    /// Enabled, with previews, and every kind allowed until it is switched
    /// off.
    /// </summary>
    public static readonly NotificationPrefs Default = new(
        Enabled: true,
        Kinds: new Dictionary<string, bool>(),
        Previews: true);

    /// <summary>Whether a kind may alert: enabled, and the kind not switched off.</summary>
    public bool Allows(string kind) =>
        Enabled && (!Kinds.TryGetValue(kind, out var on) || on);

    /// <summary>The row label for a kind.</summary>
    public static string Label(string kind) => kind switch
    {
        "approval" => "Approval Needed",
        "input" => "Input Needed",
        "turnDone" => "Response Ready",
        "turnError" => "Turn Failed",
        "backgroundDone" => "Background Task Finished",
        "credits" => "Credit Alerts",
        "plugin" => "Plugin Notifications",
        _ => kind,
    };

    /// <summary>What a row notifies about.</summary>
    public static string Detail(string kind) => kind switch
    {
        "approval" => "A command is waiting for you to approve or reject it.",
        "input" => "Taltedex asked a question or needs a password or secret.",
        "turnDone" => "A bot finished a reply while you were somewhere else.",
        "turnError" => "A reply couldn’t finish.",
        "backgroundDone" => "A backgrounded terminal command completed.",
        "credits" => "Credit access is paused or restored.",
        "plugin" => "A gateway plugin sent a notification.",
        _ => "",
    };

    /// <summary>
    /// A stored value that is not a JSON object gives Default: enabled, with previews, and every
    /// kind allowed.
    /// </summary>
    public static NotificationPrefs Load(IPreferences prefs)
    {
        var o = J.Parse(prefs.Get(Key) ?? "") as JsonObject;
        if (o is null) return Default;

        // Only boolean entries are kept. For example, {"credits": "no"} is skipped, so credits
        // stays allowed.
        var kinds = new Dictionary<string, bool>();
        var k = J.Obj(o, "kinds");
        if (k is not null)
            foreach (var (key, v) in k)
                if (v is JsonValue jv && jv.TryGetValue<bool>(out var b)) kinds[key] = b;

        // enabled defaults on, like everything else here: off is an
        // explicit choice, and older stores that never wrote the key
        // simply keep alerting.
        return new NotificationPrefs(
            Enabled: J.Bool(o, "enabled") != false,
            Kinds: kinds,
            // Same default rule as Enabled: only an explicit off removes them.
            Previews: J.Bool(o, "previews") != false);
    }

    /// <summary>
    /// Writes all three fields every time. A kind switched back on is stored as true rather than
    /// removed.
    /// </summary>
    public void Save(IPreferences prefs)
    {
        var kinds = new JsonObject();
        foreach (var (key, v) in Kinds) kinds[key] = v;
        prefs.Set(Key, new JsonObject
        {
            ["enabled"] = Enabled,
            ["kinds"] = kinds,
            ["previews"] = Previews,
        }.ToJsonString());
    }

    /// <summary>A new record with one kind's flag changed; no mutation.</summary>
    public NotificationPrefs WithKind(string kind, bool on) =>
        this with { Kinds = new Dictionary<string, bool>(Kinds) { [kind] = on } };

    // The off-Chat banner switch is a plain flag; absent = on.
    public static bool Banners(IPreferences prefs) =>
        prefs.Get(BannersKey) != "false";

    /// <summary>
    /// Off is written as "false" explicitly, because an absent value reads as on.
    /// </summary>
    public static void SetBanners(IPreferences prefs, bool on) =>
        prefs.Set(BannersKey, on ? "true" : "false");
}
