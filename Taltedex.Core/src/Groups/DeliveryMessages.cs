using System.Text.Json.Nodes;
using Taltedex.Core.Bots;
using Taltedex.Core.Heads;
using Taltedex.Core.Model;

namespace Taltedex.Core.Groups;

/// <summary>
/// The delivery header's roster binding: which seat a delivery's header keys to, and the
/// sender identity the transcript renders.
/// </summary>
public static class DeliveryMessages
{
    /// <summary>
    /// The cheap prefix test: only a user message that passes it is parsed.
    /// "Message from " is a reply delivery; "[Message from agent '" is another seat's message.
    /// </summary>
    public static bool MayBeDelivery(string text)
    {
        // Ordinal comparison makes both prefixes case-sensitive. Passing this test only earns a
        // parse, and DeliverySender.Parse still decides.
        return text.StartsWith("Message from ", StringComparison.Ordinal)
            || text.StartsWith("[Message from agent '", StringComparison.Ordinal);
    }

    /// <summary>
    /// A delivery's sender identity from its roster seat: the seat matching the handle, else
    /// the name; a header naming taltedex falls back to the default seat. A handle that no seat
    /// answers gets a keyed sender with the default profile.
    /// </summary>
    public static ChatSender Sender(DeliverySender.Parsed parsed, IReadOnlyList<Seat> roster)
    {
        // The handle is lowercased, and the name is trimmed of spaces only and lowercased. So "
        // Ada " matches a seat named "ada", but a tab-padded name does not.
        var handle = parsed.Handle.ToLowerInvariant();
        var name = parsed.Name.Trim(' ').ToLowerInvariant();
        // A handle match always wins over a name match. Among duplicates, the first seat in roster
        // order wins.
        var seat = roster.FirstOrDefault(s => RosterRules.Handle(s.Profile) == handle)
            ?? roster.FirstOrDefault(s => s.Name.Trim(' ').ToLowerInvariant() == name);
        // An unmatched header stays unresolved unless its handle or name is "taltedex". Only then
        // does it fall back to the "default" seat.
        if (seat == null && handle != "taltedex" && name != "taltedex")
        {
            seat = null;
        }
        else
        {
            seat = seat ?? roster.FirstOrDefault(s => s.Profile == "default");
        }

        if (seat != null)
        {
            return new ChatSender(
                $"delivery:{seat.Profile}", seat.Name, seat.Head, seat.Profile,
                ChatSenderColors.Hex(seat.Head, seat.Profile));
        }

        // The '?' keeps this key apart from every seat's "delivery:{profile}" key. For example,
        // handle "Zed" gives "delivery:?zed", with the untrimmed parsed name, no head and no
        // colour. A "taltedex" header lands here too when no seat has the "default" profile.
        return new ChatSender($"delivery:?{handle}", parsed.Name, null, "default", null);
    }

    /// <summary>
    /// The boundary pass: a user message whose first part parses as a delivery header gets
    /// the header's body as its text and the resolved sender. Reports whether anything changed.
    /// </summary>
    public static (IReadOnlyList<ChatMessage> Messages, bool Changed) Resolve(
        IReadOnlyList<ChatMessage> messages, IReadOnlyList<Seat> roster)
    {
        // The list is copied only on the first change. With no delivery, the input list itself
        // comes back with Changed false.
        List<ChatMessage>? result = null;
        for (var i = 0; i < messages.Count; i++)
        {
            var message = messages[i];
            // A message that already has a sender is skipped, so running the pass again over its
            // own output changes nothing.
            if (message.Role != Role.User || message.Sender != null
                || message.Parts.Count == 0 || message.Parts[0] is not TextPart { Text: var text })
            {
                continue;
            }

            if (!MayBeDelivery(text))
            {
                continue;
            }

            var parsed = DeliverySender.Parse(text);
            if (parsed == null)
            {
                continue;
            }

            result ??= messages.ToList();
            var parts = message.Parts.ToList();
            // Only the first part is replaced by the header's body; the other parts are kept as
            // they were.
            parts[0] = new TextPart(parsed.Body);
            result[i] = message with { Sender = Sender(parsed, roster), Parts = parts };
        }

        return (result ?? messages, result != null);
    }

    /// <summary>
    /// Whether any user message's first part parses as a delivery header; the cheap prefix
    /// test runs first.
    /// </summary>
    public static bool HasDelivery(IReadOnlyList<ChatMessage> messages)
    {
        // Unlike Resolve, this does not skip messages that already carry a sender.
        return messages.Any(m =>
            m.Role == Role.User
            && m.Parts.Count > 0
            && m.Parts[0] is TextPart { Text: var text }
            && MayBeDelivery(text)
            && DeliverySender.Parse(text) != null);
    }

    /// <summary>A roster seat, reduced to what the renderer reads.</summary>
    /// <param name="Profile">The member's slot.</param>
    /// <param name="Name">The member's name, the handle gate's alternative.</param>
    /// <param name="Head">The member's head, or null for the canonical head.</param>
    public sealed record Seat(string Profile, string Name, JsonNode? Head)
    {
        /// <summary>
        /// Heads are compared with JsonNode.DeepEquals, not by reference, so two seats with equal
        /// JSON heads count as equal.
        /// </summary>
        public bool Equals(Seat? other)
        {
            return other is not null && Profile == other.Profile && Name == other.Name
                && JsonNode.DeepEquals(Head, other.Head);
        }

        /// <summary>
        /// The head is left out of the hash. That stays consistent with Equals, because equal seats
        /// always share Profile and Name.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(Profile, Name);
        }
    }
}

/// <summary>
/// The live group's member seats, shared with the transcript render that resolves delivery
/// headers.
/// </summary>
public static class DeliveryRoster
{
    public static IReadOnlyList<DeliveryMessages.Seat> Seats { get; private set; } =
        Array.Empty<DeliveryMessages.Seat>();

    private static readonly Dictionary<Guid, Action> Listeners = new();

    /// <summary>
    /// Set the seats, firing the observers only on a real change.
    /// </summary>
    public static void Set(IReadOnlyList<DeliveryMessages.Seat> next)
    {
        // SequenceEqual goes through Seat.Equals, so setting a structurally identical roster fires
        // no observers.
        if (Seats.SequenceEqual(next))
        {
            return;
        }

        // The seats are copied, so later changes to the caller's list don't alter Seats.
        Seats = next.ToArray();
        // Listeners are snapshotted, so an observer can call Observe or StopObserving inside its
        // callback without breaking the loop.
        foreach (var change in Listeners.Values.ToList())
        {
            change();
        }
    }

    /// <summary>
    /// Observe seat changes; returns the id that stops the observation.
    /// </summary>
    public static Guid Observe(Action change)
    {
        var id = Guid.NewGuid();
        Listeners[id] = change;
        return id;
    }

    /// <summary>Retire an observer.</summary>
    public static void StopObserving(Guid id)
    {
        Listeners.Remove(id);
    }
}
