using System.Text.Json.Nodes;
using Taltedex.Core.Notifications;
using Taltedex.Core.Questions;
using Taltedex.Core.Settings;

namespace Taltedex.Core.Shell;

/// <summary>
/// A sample approval request’s toast, and a record of its buttons’ activations that checks each one
/// carries the request’s route and the action its title promises.
/// </summary>
public sealed class RecordedToastActions
{
    /// <summary>
    /// The request id the sample toast carries.
    /// </summary>
    private const string Request = "fixture-request";

    private readonly List<Entry> _entries = [];

    /// <summary>
    /// The buttons recorded, in order, each with the route built from its arguments.
    /// </summary>
    public IReadOnlyList<Entry> Entries => _entries.AsReadOnly();

    /// <summary>
    /// The toast an approval request gets from <see cref="LocalAlerts"/> for a sample session and profile.
    /// </summary>
    public static LocalToast Sample() => new LocalAlerts(
        () => NotificationPrefs.Default,
        static () => true,
        static _ => false,
        static () => true,
        static () => true).ObserveRequest(Request, PromptKind.Approval, "fixture-runtime",
            new JsonObject { ["command"] = "Sample preview" },
            new LocalAlertEntry(new NotificationWho("Sam", "", "", true), "20260929_120000_aabbcc02",
                "sam")).Toast;

    /// <summary>
    /// Records a button’s activation after checking that its arguments carry exactly the sample
    /// request’s route and that its action matches its title; throws otherwise.
    /// </summary>
    public void Record(ToastButton button)
    {
        var arguments = button.Arguments;
        // All action values are gathered before the key check. Because that check demands exactly
        // one action key, Single below can't throw.
        var routed = arguments.Where(a => a.Key == "action").Select(a => a.Value).ToArray();

        // An ordinal sort makes the arguments' order irrelevant, while a missing, extra or
        // repeated key breaks the exact six-key match.
        if (!arguments.Select(a => a.Key).Order(StringComparer.Ordinal).SequenceEqual(
                ["action", "kind", "profile", "request", "session", "stored"])
            || !arguments.Contains(new("kind", "approval.request"))
            || !arguments.Contains(new("session", "20260929_120000_aabbcc02"))
            || !arguments.Contains(new("stored", "20260929_120000_aabbcc02"))
            || !arguments.Contains(new("profile", "sam"))
            || !arguments.Contains(new("request", Request)))
        {
            throw new InvalidOperationException("unexpected recorded action route");
        }

        var action = routed.Single();
        // Any other title fails, even one carrying a known action.
        var dispatches = button.Title switch
        {
            "Approve Once" => action == "approve",
            "Deny" => action == "deny",
            _ => false
        };

        if (!dispatches)
        {
            throw new InvalidOperationException("unexpected recorded action label");
        }

        // The route is built only after both checks, so every recorded entry belongs to a verified
        // button.
        _entries.Add(new(button.Title, action, NotificationResponse.From(arguments)));
    }

    /// <summary>
    /// One button’s record: its title, the action read out of it, and the route built from its arguments.
    /// </summary>
    public sealed record Entry(string Label, string Action, NotificationResponse Route);
}
