namespace Taltedex.Core.Transcripts
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Remembers how long each turn took, keyed by the message that outcome belongs to, capped
    /// at <see cref="Limit"/> so a chatty machine cannot grow it without bound.
    /// </summary>
    /// <remarks>
    /// Keying by message id rather than by position in the transcript is the point: an outcome
    /// that re-sorts takes its seconds with it, because nothing here knows which row number it
    /// happens to be on.
    /// </remarks>
    public sealed class TurnMarkStore
    {
        /// <summary>The most readings kept.</summary>
        public const int Limit = 200;

        /// <summary>The settings key a store round-trips through.</summary>
        public const string StorageKey = "hqn.transcript.turnMarks.v1";

        private readonly Action<IReadOnlyList<TurnMarkEntry>>? _save;
        private readonly object _lock = new();

        // Insertion order, oldest first.
        private readonly List<string> _order = [];
        private readonly Dictionary<string, double> _seconds = [];

        /// <param name="stored">The persisted rows, oldest first, earlier copies winning on a repeated key.</param>
        /// <param name="save">Persists the whole list. Null on a surface that has nowhere to write it to.</param>
        public TurnMarkStore(IEnumerable<TurnMarkEntry>? stored = null, Action<IReadOnlyList<TurnMarkEntry>>? save = null)
        {
            this._save = save;
            // Stored rows are taken as they are, even past Limit; the first Set trims them. Their
            // keys are already in the scope-and-id form that Key builds.
            if (stored is null) return;
            foreach (var entry in stored)
                if (entry.Key is not null && !this._seconds.ContainsKey(entry.Key))
                {
                    this._order.Add(entry.Key);
                    this._seconds[entry.Key] = entry.Seconds;
                }
        }

        /// <summary>
        /// The separator keeps the two halves apart, so scope "ab" with id "c" and scope "a" with
        /// id "bc" give different keys.
        /// </summary>
        private static string Key(string scope, string messageId) => scope + "\u0001" + messageId;

        /// <summary>Records that a turn took this long. Non-finite or negative values are refused.</summary>
        public void Set(double value, string scope, string messageId)
        {
            // A refused value returns without saving. Zero is accepted.
            if (!double.IsFinite(value) || value < 0 || scope.Length == 0 || messageId.Length == 0) return;

            IReadOnlyList<TurnMarkEntry> snapshot;
            lock (this._lock)
            {
                var key = Key(scope, messageId);
                // A repeated key moves to the newest end, so the cap drops the reading set longest
                // ago, not the one read longest ago.
                if (this._seconds.ContainsKey(key)) this._order.Remove(key);
                this._seconds[key] = value;
                this._order.Add(key);

                // Oldest first out.
                while (this._order.Count > Limit)
                {
                    this._seconds.Remove(this._order[0]);
                    this._order.RemoveAt(0);
                }

                // The copy is taken under the lock and saved outside it, so the save callback
                // never runs while the lock is held.
                snapshot = this._order.Select(o => new TurnMarkEntry(o, this._seconds.GetValueOrDefault(o))).ToList();
            }

            this._save?.Invoke(snapshot);
        }

        /// <summary>The reading for that turn, or null when there is none.</summary>
        public double? Seconds(string scope, string messageId)
        {
            lock (this._lock)
                return this._seconds.TryGetValue(Key(scope, messageId), out var s) ? s : null;
        }

        /// <summary>
        /// Moves a reading from one message id to another, so the outcome keeps its seconds
        /// however it re-sorts.
        /// </summary>
        public void Move(string scope, string from, string to)
        {
            // A zero reading is moved too. The old id keeps its reading and ages out under the cap
            // like any other.
            if (from == to || this.Seconds(scope, from) is not { } value) return;
            this.Set(value, scope, to);
        }

        /// <summary>Number of readings currently held. For diagnostics.</summary>
        public int Count { get { lock (this._lock) return this._order.Count; } }
    }

    /// <summary>
    /// Which messages a surface had already shown when it last looked. Kept per chat, so a
    /// corner that lands on a chat cold can still say "this is new since you were last here".
    /// </summary>
    /// <remarks>
    /// The count is an <b>optimisation</b>; it is not the identity, because the identity is the
    /// message: see <see cref="SeenMark.NewestId"/>.
    /// </remarks>
    public sealed class SeenStore
    {
        /// <summary>The most chats kept.</summary>
        public const int Limit = 120;

        /// <summary>The settings key the list round-trips through.</summary>
        public const string StorageKey = "hqn.transcript.seen.v1";

        private readonly Action<IReadOnlyList<SeenEntry>>? _save;
        private readonly object _lock = new();
        private readonly List<string> _order = [];
        private readonly Dictionary<string, SeenMark> _marks = [];

        /// <param name="stored">The persisted rows, oldest first, the earlier copy winning on a repeated chat.</param>
        /// <param name="save">Persists the whole list.</param>
        public SeenStore(IEnumerable<SeenEntry>? stored = null, Action<IReadOnlyList<SeenEntry>>? save = null)
        {
            this._save = save;
            if (stored is null) return;
            foreach (var entry in stored)
                if (entry.Chat is not null && entry.Mark is not null && !this._marks.ContainsKey(entry.Chat))
                {
                    this._order.Add(entry.Chat);
                    this._marks[entry.Chat] = entry.Mark;
                }
        }

        /// <summary>Records that these messages were on screen.</summary>
        public void Mark(string chat, string newestId, int count, DateTimeOffset? now = null)
        {
            // An empty chat or id is ignored and nothing is saved. The count is stored as given.
            if (chat.Length == 0 || newestId.Length == 0) return;

            IReadOnlyList<SeenEntry> snapshot;
            lock (this._lock)
            {
                // Marking a chat again makes it the newest, so the cap evicts the chat marked
                // longest ago.
                if (this._marks.ContainsKey(chat)) this._order.Remove(chat);
                this._marks[chat] = new SeenMark(newestId, count, now ?? DateTimeOffset.Now);
                this._order.Add(chat);

                while (this._order.Count > Limit)
                {
                    this._marks.Remove(this._order[0]);
                    this._order.RemoveAt(0);
                }

                snapshot = this._order.Where(this._marks.ContainsKey).Select(k => new SeenEntry(k, this._marks[k])).ToList();
            }

            this._save?.Invoke(snapshot);
        }

        /// <summary>The reading for that chat, or null when there isn't one — a chat nothing has looked at yet.</summary>
        public SeenMark? MarkFor(string chat)
        {
            lock (this._lock) return this._marks.GetValueOrDefault(chat);
        }

        /// <summary>Number of chats currently held. For diagnostics.</summary>
        public int Count { get { lock (this._lock) return this._order.Count; } }

        /// <summary>
        /// Where a corner that opens on this chat should put its cursor: the start of whatever is
        /// new since the last reading, or the end when there is nothing new.
        ///
        /// <see cref="SeenMark.NewestId"/> is the identity and it decides: find that message by id
        /// and the new messages are the ones after it. <see cref="SeenMark.Count"/> is an index
        /// and only an index — it is used when the id will not turn up.
        /// </summary>
        public static SeenLanding Landing(SeenMark? mark, IReadOnlyList<string> ids, IReadOnlyList<bool> incoming)
        {
            // An empty chat, or one whose last message is the one last seen, has nothing new.
            if (mark is null || ids.Count == 0 || ids[^1] == mark.NewestId) return SeenLanding.Usual;

            int first;
            int knownAt = -1;
            // Searched from the end, so if an id appears twice the later copy decides.
            for (int i = ids.Count - 1; i >= 0; i--)
                if (ids[i] == mark.NewestId) { knownAt = i; break; }
            // Count is read as the number of rows already shown, which makes it the index of the
            // first new row: a count of 5 over 8 ids starts at 5. A count of zero, or one that
            // reaches the end, gives no bookmark.
            if (knownAt >= 0)
                first = knownAt + 1;
            else if (mark.Count > 0 && mark.Count < ids.Count)
                first = mark.Count;
            else
                return SeenLanding.Usual;

            if (first >= ids.Count) return SeenLanding.Usual;
            // Only an incoming row can be the landing. Rows after the mark that are not incoming
            // are passed over, and a missing flag counts as not incoming. With no incoming row,
            // the cursor waits at the end.
            for (int i = first; i < ids.Count; i++)
                if (i < incoming.Count && incoming[i]) return SeenLanding.UnseenAt(i);
            return SeenLanding.Usual;
        }
    }
}
