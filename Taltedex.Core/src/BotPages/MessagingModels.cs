using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Taltedex.Core.BotPages
{
    // Typed views over the gateway's bot endpoints. Each From parses defensively: a field may be
    // missing or of the wrong type, and nothing here throws at a caller.

    /// <summary>
    /// Who is allowed to talk to the assistant on one messaging channel, and who is waiting.
    /// </summary>
    public sealed record MessagingPairing(
        IReadOnlyList<PairingPerson> Pending,
        IReadOnlyList<PairingPerson> Approved)
    {
        /// <summary>
        /// One shared value for callers that have no gateway answer yet.
        /// </summary>
        public static readonly MessagingPairing Empty = new([], []);

        public static MessagingPairing From(JsonNode json)
        {
            IReadOnlyList<PairingPerson> People(string key, bool needsRequest)
            {
                // A fresh set for each list, so one person may appear in both pending and
                // approved.
                var seen = new HashSet<string>();
                // Entries that PairingPerson.From returns null for are dropped by OfType. A
                // pending entry without a RequestId is skipped because Approve needs one.
                // Duplicate Ids keep only the first occurrence.
                return [.. (J.Arr(json, key) ?? []).Select(PairingPerson.From).OfType<PairingPerson>()
                    .Where(p => !needsRequest || !string.IsNullOrEmpty(p.RequestId))
                    .Where(p => seen.Add(p.Id))];
            }
            return new MessagingPairing(People("pending", true), People("approved", false));
        }

        /// <summary>The waiting people on one platform - the owner's approve/reject surface.</summary>
        public IReadOnlyList<PairingPerson> PendingFor(string platform)
            => [.. Pending.Where(p => p.Platform == platform.ToLowerInvariant())];

        /// <summary>The people one platform has let through.</summary>
        public IReadOnlyList<PairingPerson> ApprovedFor(string platform)
            => [.. Approved.Where(p => p.Platform == platform.ToLowerInvariant())];
    }

    /// <summary>The gateway's read of a bot token.</summary>
    public sealed record MessagingTestResult(bool Ok, string Message)
    {
        public static MessagingTestResult From(JsonNode json)
        {
            var ok = J.Bool(json, "ok") ?? false;
            var text = J.Str(json, "message")?.Trim() ?? "";
            // A blank message is replaced by a default that follows ok, so Message is never empty.
            return new MessagingTestResult(ok, text.Length == 0
                ? ok ? "Connected." : "The gateway gave no answer for this test." : text);
        }
    }

    /// <summary>One pairing attempt: a short-lived deep link the owner opens from the contact they want to use.</summary>
    public sealed record TelegramSetupStart(
        string PairingId,
        string DeepLink,
        string QrPayload,
        string? SuggestedUsername = null,
        DateTimeOffset? ExpiresAt = null)
    {
        public static TelegramSetupStart? From(JsonNode json)
        {
            var pairingId = PagesRest.PgString(J.Get(json, "pairing_id"));
            if (string.IsNullOrEmpty(pairingId)) return null;
            var deepLink = J.Str(json, "deep_link") ?? "";
            var qr = J.Str(json, "qr_payload") ?? "";
            // With neither a link nor a payload there is nothing for the owner to open, so the
            // attempt counts as failed.
            if (deepLink.Length == 0 && qr.Length == 0) return null;
            // Each of the link and the QR payload falls back to the other, so both are non-empty
            // in every returned value.
            return new TelegramSetupStart(pairingId, deepLink.Length == 0 ? qr : deepLink,
                qr.Length == 0 ? deepLink : qr,
                J.Str(json, "suggested_username"),
                PagesRest.ParseDate(J.Get(json, "expires_at")));
        }

        /// <summary>The Telegram link the owner is sent to, or null when the setup gave back none.</summary>
        public Uri? OpenUrl
            => Uri.TryCreate(DeepLink, UriKind.Absolute, out var u)
               && u.Scheme.ToLowerInvariant() is "https" or "tg" ? u : null;
    }

    /// <summary>Where a pairing attempt stands: the owner's message has not arrived yet, or it has.</summary>
    public abstract record TelegramSetupStatus
    {
        /// <summary>Nobody has taken the owner up on the link yet.</summary>
        public sealed record Waiting : TelegramSetupStatus;

        /// <summary>The owner messaged the new bot; it is paired and ready to save.</summary>
        public sealed record Ready(string? BotUsername, string? OwnerUserId) : TelegramSetupStatus;

        public static TelegramSetupStatus From(JsonNode json)
        {
            // Anything but exactly "ready" counts as waiting, including a missing or misspelled
            // status.
            if (J.Str(json, "status") != "ready") return new Waiting();
            var owner = PagesRest.PgString(J.Get(json, "owner_user_id"));
            // An owner ID that fails IsUserId becomes null, but the status stays Ready.
            return new Ready(J.Str(json, "bot_username"), owner is not null && TelegramSetup.IsUserId(owner) ? owner : null);
        }
    }

    /// <summary>What saving a from-Telegram setup did, beyond cutting over.</summary>
    public sealed record TelegramSetupApplied(
        string? BotUsername = null,
        bool NeedsRestart = false,
        bool RestartStarted = false,
        string? RestartError = null)
    {
        /// <summary>
        /// Missing or non-boolean flags read as false.
        /// </summary>
        public static TelegramSetupApplied From(JsonNode json) => new(
            J.Str(json, "bot_username"),
            J.Bool(json, "needs_restart") ?? false,
            J.Bool(json, "restart_started") ?? false,
            J.Str(json, "restart_error"));
    }

    /// <summary>JSON bodies for the messaging write endpoints, kept here so every caller shares one wire shape.</summary>
    public static class MessagingBodies
    {
        /// <summary>The body for switching one channel on or off.</summary>
        public static JsonObject Enabled(bool on) => new() { ["enabled"] = on };

        /// <summary>A body that writes one value into a channel's env section, for a token or an ID.</summary>
        public static JsonObject Env(string key, string value) => new() { ["env"] = new JsonObject { [key] = value } };

        /// <summary>A body that deletes one value from a channel's env section.</summary>
        public static JsonObject Clear(string key) => new() { ["clear_env"] = new JsonArray { key } };

        public static JsonObject Approve(string platform, string requestId, string? profile)
            => PagesRest.ProfileParams(profile, new JsonObject { ["platform"] = platform, ["request_id"] = requestId });

        public static JsonObject Revoke(string platform, string userId, string? profile)
            => PagesRest.ProfileParams(profile, new JsonObject { ["platform"] = platform, ["user_id"] = userId });

        /// <summary>The body that starts a Telegram pairing attempt, with the bot's name when one is given.</summary>
        public static JsonObject TelegramStart(string? botName)
        {
            var t = botName?.Trim();
            // A blank or whitespace-only name sends an empty object rather than an empty bot_name.
            return t is { Length: > 0 } ? new JsonObject { ["bot_name"] = t } : new JsonObject();
        }

        /// <summary>
        /// IDs go out as JSON strings in the given order. An empty sequence sends an empty array.
        /// </summary>
        public static JsonObject TelegramApply(IEnumerable<string> allowed, string? profile)
            => PagesRest.ProfileParams(profile,
                new JsonObject { ["allowed_user_ids"] = new JsonArray(allowed.Select(v => (JsonNode?)v).ToArray()) });
    }
}
