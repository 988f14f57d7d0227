/*
 * Picks the text a bot tile shows for a chat and decides whether store rows newer than a given
 * time hold anything meant for the user. Both paths order JSON store rows by row id, fold them
 * with HistoryFold, then resolve deliveries and bot DMs into UpdateGroups rows through ChatRows.
 * Messages and rows are addressed by message index and row index, so every lookup must use the
 * message list that ChatRows returns. Shown scans newest to oldest, while NewsForYou scans oldest
 * to newest after quick timestamp checks.
 */
using System.Text.Json.Nodes;
using Taltedex.Core.Chat;
using Taltedex.Core.Groups;
using Taltedex.Core.Model;
using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Bots;

/// <summary>"News for you?" rules and shown-row distillation for the bot-said tile.</summary>
public static class BotSaidRules
{
    public const int Parallel = 3;

    public const int Tail = 30;

    public const int DeepTail = 160;

    public const int Rule = 2;

    /// <summary>Bot-said settle delay.</summary>
    public static readonly TimeSpan FlushDelay = TimeSpan.FromMilliseconds(120);

    /// <summary>Marker text of a silent-only answer.</summary>
    public const string NothingShown = "[SILENT]";

    /// <summary>Change mark of a roster chat: last active, message counts and preview.</summary>
    public static string Mark(RosterSessionRef chat) =>
        $"{chat.LastActive ?? 0}" +
        $"|{chat.MessageCount ?? -1}" +
        $"|{chat.LiveMessageCount ?? -1}" +
        $"|{chat.Preview ?? ""}";

    /// <summary>Whether a shown text is the bot's own words.</summary>
    public static bool IsOwnWords(string? text)
    {
        var own = (text ?? "").Trim();
        // Blank text and silent-only markers are never the bot's own words.
        if (own.Length == 0 || RosterPreview.IsSilentOnly(own)) return false;

        // Cron output, process notes, deliveries, scheduled wakes, voice transcripts and
        // system-prefixed notes are all rejected before the final check.
        if (CronDeliveries.MayBeCron(own) || CronDeliveries.ProcessNote(own) is not null) return false;
        if (RosterPreview.IsDelivery(own)
            || TimelineNotes.IsScheduledWake(own)
            || UpdateGroups.IsVoiceTranscript(own)) return false;
        if (own.StartsWith("[System:", StringComparison.Ordinal) ||
            own.StartsWith("[System note:", StringComparison.OrdinalIgnoreCase)) return false;

        // Text that cleaning empties, for example markup alone, is also rejected.
        return RosterPreview.CleanPreviewText(own).Length > 0;
    }

    /// <summary>
    /// Text of the latest own-words, non-interim bot reply row of the latest Assistant messages.
    /// </summary>
    public static string? Latest(
        IEnumerable<JsonNode> rows, DeliveryMessages.Seat? own = null,
        IReadOnlyList<DeliveryMessages.Seat>? seats = null)
        => Shown(rows, own, seats).Text;

    /// <summary>
    /// Latest shown row and whether an earlier non-assistant message settles it.
    /// </summary>
    public static ShownResult Shown(
        IReadOnlyList<ChatMessage> raw,
        DeliveryMessages.Seat? own = null,
        IReadOnlyList<DeliveryMessages.Seat>? seats = null)
    {
        var rows = ChatRows(raw, own, seats);
        var messages = rows.Messages;
        // Walks messages from newest to oldest and skips anything that is not an Assistant
        // message, so the first match found is the latest one.
        for (var messageIndex = messages.Count - 1; messageIndex >= 0; messageIndex--) {
            if (messages[messageIndex].Role != Role.Assistant) continue;

            var ordered = rows.Rows.At(messageIndex);
            // Rows within a message are also read newest first; interim replies and non-reply rows
            // are passed over.
            for (var rowIndex = ordered.Count - 1; rowIndex >= 0; rowIndex--) {
                var row = ordered[rowIndex];
                var member = new UpdateGroups.Member(messageIndex, rowIndex);
                if (!UpdateGroups.IsBotsReply(row) ||
                    !IsOwnWords(row.Text) ||
                    rows.Rows.Interim(member))
                    continue;

                // Collapse whitespace runs to single spaces and cap at 200 characters.
                var collapsed = string.Join(" ",
                    row.Text.Split(null as char[], StringSplitOptions.RemoveEmptyEntries));
                // For example, a 250-character reply collapses and is then cut to its first 200
                // characters.
                var text = collapsed.Length > 200 ? collapsed[..200] : collapsed;

                // Settled once an earlier non-assistant message exists.
                var settled = messages.Take(messageIndex).Any(message =>
                    message.Role != Role.Assistant);

                // The result is settled when any message before this one is not from the
                // assistant. For [User, Assistant] with the reply at index 1 it is true; for a
                // lone [Assistant] it is false.
                return new ShownResult(text, settled);
            }
        }

        // No Assistant message held a qualifying reply, so there is no text and the result is
        // unsettled.
        return new ShownResult(null, false);
    }

    /// <summary>
    /// Orders the rows by row id and folds them before the same scan; Latest uses this overload.
    /// </summary>
    public static ShownResult Shown(
        IEnumerable<JsonNode> rows, DeliveryMessages.Seat? own = null,
        IReadOnlyList<DeliveryMessages.Seat>? seats = null)
        => Shown(HistoryFold.Fold(OrderByRowId(rows)), own, seats);

    /// <summary>"News for you?": whether rows newer than <paramref name="since"/> hold anything meant for the user.</summary>
    public static bool NewsForYou(
        IEnumerable<JsonNode> rows,
        double since,
        DeliveryMessages.Seat? own = null,
        IReadOnlyList<DeliveryMessages.Seat>? seats = null,
        bool whole = false)
    {
        var source = OrderByRowId(rows);

        // One timestamp per store row, keyed by row_id for grouped-message lookup.
        var stamps = new List<(long? rowId, double at)>();
        foreach (var row in source) {
            // Missing, non-finite, zero or negative timestamps are ignored.
            if (J.Num(row, "timestamp") is not { } at || !double.IsFinite(at) || at <= 0) continue;
            stamps.Add((RowIdOf(row), at));
        }
        // When no row has a usable timestamp, any row at all counts as news and empty input does
        // not.
        if (stamps.Count == 0) return source.Count > 0;
        // For example, with since = 100 and stamps 90 and 95, nothing is newer, so the answer is
        // false.
        if (!stamps.Any(t => t.at > since)) return false;
        // Unless whole is set, stamps that are all newer than since (for example 150 and 160
        // against 100) answer true without folding. Mixed stamps (90 and 150) go on to the
        // per-message check.
        if (!whole && !stamps.Any(t => t.at <= since)) return true;

        // A folded message qualifies when its own time, or any row stamp sharing its row id,
        // is newer than `since`.
        var folded = HistoryFold.Fold(source);
        var qualified = new HashSet<string>(StringComparer.Ordinal);
        foreach (var message in folded) {
            // The time is in milliseconds divided by 1000 to get seconds. A message with neither
            // time counts as 0 and can then qualify only through a row-id match.
            var at = (message.LatestTimestamp ?? message.Timestamp)?.ToUnixTimeMilliseconds() / 1000d ?? 0;
            if (at > since) qualified.Add(message.Id);
            else if (message.RowId is { } rid &&
                     stamps.Any(t => t.rowId == rid && t.at > since)) qualified.Add(message.Id);
        }

        // Qualification is keyed by message Id because the resolved messages are indexed
        // differently from the folded list.
        var (messages, updateRows) = ChatRows(folded, own, seats);
        var qualifies = false;
        for (var messageIndex = 0; messageIndex < messages.Count; messageIndex++) {
            var message = messages[messageIndex];
            // A message without any stamp keeps the previous message's qualification.
            if (message.RowId is not null || message.Timestamp is not null
                    || message.LatestTimestamp is not null)
                qualifies = qualified.Contains(message.Id);
            // Every row of a qualifying message is tested; the first row meant for the user ends
            // the search.
            if (!qualifies) continue;

            var ordered = updateRows.At(messageIndex);
            for (var rowIndex = 0; rowIndex < ordered.Count; rowIndex++) {
                // A bubble counts unless it is an interim or blank bot reply. A background result
                // counts when it is not Bot Talk and is cron, voice or outside a Bot Talk turn.
                // Prompts and errors always count; other kinds never do.
                if (IsForYou(ordered[rowIndex],
                        new UpdateGroups.Member(messageIndex, rowIndex), updateRows))
                    return true;
            }
        }

        return false;
    }

    // Per-kind "for you" mapping over UpdateGroups-shaped rows.
    private static bool IsForYou(UpdateRow row, UpdateGroups.Member member, UpdateGroups.Rows rows)
        => row.Kind switch {
            UpdateRowKind.Bubble =>
                !UpdateGroups.IsBotsReply(row) || !rows.Interim(member) && !string.IsNullOrWhiteSpace(row.Text),
            UpdateRowKind.BackgroundResult =>
                !UpdateGroups.IsBotTalk(row) &&
                (row.Cron || row.Voice || !IsInBotTalkTurn(member, rows)),
            UpdateRowKind.Prompt or UpdateRowKind.Error => true,
            _ => false
        };

    /// <summary>
    /// Scan upward from this member, at most 8 messages back, for the nearest Bot Talk row,
    /// turn end or settled own reply.
    /// </summary>
    public static bool IsInBotTalkTurn(UpdateGroups.Member member, UpdateGroups.Rows rows)
    {
        // The window is this message plus up to 8 earlier ones. For example, member.Message = 3
        // scans only messages 3 down to 0.
        var low = Math.Max(0, member.Message - 8);
        for (var messageIndex = member.Message; messageIndex >= low; messageIndex--) {
            var ordered = rows.At(messageIndex);
            // On the member's own message the scan starts just above its row; earlier messages are
            // read from their last row.
            var start = messageIndex == member.Message ? member.Row : ordered.Count;
            for (var rowIndex = start - 1; rowIndex >= 0; rowIndex--) {
                var row = ordered[rowIndex];
                if (UpdateGroups.IsBotTalk(row)) return true;
                // A turn end met before any Bot Talk row means the member lies outside a Bot Talk
                // turn.
                if (UpdateGroups.EndsTalk(row)) return false;
                // A non-interim own reply is a boundary, not a Bot Talk frame.
                if (UpdateGroups.IsBotsReply(row) &&
                    !rows.Interim(new UpdateGroups.Member(messageIndex, rowIndex)))
                    return false;
            }
        }

        // Nothing decisive was found within the window, so the member is treated as outside a
        // turn.
        return false;
    }

    // Oldest→newest by store row id; rows without one go last, in input order.
    internal static List<JsonNode> OrderByRowId(IEnumerable<JsonNode> rows)
        => rows.Select((row, idx) => (row, idx, id: RowIdOf(row)))
               .OrderBy(x => x.id ?? long.MaxValue)
               .ThenBy(x => x.idx)
               .Select(x => x.row)
               .ToList();

    // row_id, else id.
    internal static long? RowIdOf(JsonNode row)
        => J.Int(row, "row_id") ?? J.Int(row, "id");

    // Greatest finite positive timestamp.
    internal static double? NewestTimestamp(IEnumerable<JsonNode> rows)
    {
        double? newest = null;
        foreach (var row in rows) {
            if (J.Num(row, "timestamp") is not { } at || !double.IsFinite(at) || at <= 0) continue;
            // Equal or smaller stamps are skipped. For example, 5, 3 and 7 yield 7, and input with
            // no valid stamp yields null.
            if (newest is { } greatest && at <= greatest) continue;
            newest = at;
        }

        return newest;
    }

    // `own` may be null — empty Seat so a null Profile can never match by accident.
    // `seats` may be null — treated as empty.
    private static (IReadOnlyList<ChatMessage> Messages, UpdateGroups.Rows Rows) ChatRows(
        IReadOnlyList<ChatMessage> raw, DeliveryMessages.Seat? own,
        IReadOnlyList<DeliveryMessages.Seat>? seats)
    {
        var seatList = seats ?? [];
        var resolved = own ?? new DeliveryMessages.Seat("", "", null);
        // Deliveries are resolved first, then bot DMs, and both use the same seat list.
        var messages = DeliveryMessages.Resolve(raw, seatList).Messages;
        messages = BotDMs.Resolve(messages, seatList).Messages;
        // A sender is built only when the seat has a non-empty Profile.
        ChatSender? sender() => string.IsNullOrEmpty(resolved.Profile) ? null
            : new ChatSender(resolved.Profile, resolved.Name, resolved.Head, resolved.Profile, null);

        // A blank seat name falls back to "Taltedex".
        var botName = string.IsNullOrWhiteSpace(resolved.Name) ? "Taltedex" : resolved.Name;
        var input = new UpdateGroups.Input {
            Messages = messages,

            BotName = botName,
            Bots = seatList,

            // No identity ⇒ sender null ⇒ nothing can match as own face.
            OwnFace = sender()
        };

        // The resolved messages are returned with the rows so that callers index both the same
        // way.
        return (messages, new UpdateGroups.Rows(input));
    }

    /// <summary>
    /// The shown row text plus whether an earlier non-assistant message settles it.
    /// </summary>
    public sealed record ShownResult(string? Text, bool Settled);
}
