using System.Globalization;

namespace Taltedex.Core.Tasks
{
    // The words the Tasks Settings sheet asks in, so every platform's sheet shares
    // the same words and cannot drift apart.
    public static class TodoSettingsCopy
    {
        public const string MenuTitle = "Tasks Settings…";
        public const string Title = "Tasks Settings";
        public const string Done = "Done";

        public const string CatchTasks = "Catch Tasks in Chats";
        public const string GettingReady = "Getting Tasks Ready";
        public const string TimesADay = "Times a Day";
        /// <summary>
        /// 0 is allowed and reads "Never" through PerDay.
        /// </summary>
        public const int PerDayMin = 0, PerDayMax = 24;
        public const string QuietFrom = "Quiet From", QuietUntil = "Quiet Until";
        public const string GettingReadyFooter = "How often your bots may work on tasks set to get ready, across every bot. Nothing runs in the quiet hours.";

        public const string Ideas = "Ideas";
        public const string SuggestTasks = "Suggest Tasks";
        public const string WhoLooks = "Who Looks";
        public const string EachDayAt = "Each Day At";
        public const string IdeasADay = "Ideas a Day";
        public const int IdeasMin = 1, IdeasMax = 5;
        public const string DefaultIdeasAt = "07:30";
        public const int DefaultIdeasMax = 3;

        /// <summary>The choices the capture picker offers, in the order the sheet shows them
        /// and as the id the gateway stores.</summary>
        public static readonly IReadOnlyList<(string Label, string Id)> CaptureOptions =
        [
            ("Ask First", "ask"),
            ("Automatic", "auto"),
            ("Off", "off"),
        ];

        /// <summary>What the Catch Tasks picker actually does, so choosing changes what the
        /// person reads rather than only a stored field.</summary>
        public static string CaptureFooter(string capture) => capture switch
        {
            "auto" => "When you say you need to do something, a bot adds it to Tasks, takes the part it can do, and tells you. Undo takes it back.",
            "off" => "Bots add tasks only when you ask them to.",
            _ => "When you say you need to do something, a bot asks what it could do for it first. Pick what it should do, or just add it; skip, and nothing goes on your list.",
        };

        /// <summary>
        /// Uses the invariant culture, so the count reads the same on every platform.
        /// </summary>
        public static string PerDay(int n) => n == 0 ? "Never" : n.ToString(CultureInfo.InvariantCulture);
        public static string UpTo(int n) => "Up to " + n;

        /// <summary>Names the bot rather than assuming it is the default, so this line says
        /// whose day the suggestions come out of.</summary>
        public static string IdeasFooter(string botName)
            => "Once a day, " + botName + " looks through your recent chats and whatever else it can reach, like your calendar or email, and suggests a few tasks under Ideas. It can’t put anything on your list itself: nothing goes there until you add it.";

        /// <summary>Hours and minutes from the parts between colons that read as numbers,
        /// clamped into 0-23 and 0-59; text with none reads as 00:00.</summary>
        public static TimeSpan Time(string? text)
        {
            // Parts that do not parse are dropped, so later parts move up. "7:5" reads 07:05,
            // "25:70" clamps to 23:59, and "x:30" takes 30 as the hour, giving 23:00.
            var numbers = (text ?? "").Split(':').Select(p => int.TryParse(p, out var n) ? n : (int?)null).OfType<int>().ToList();
            int h = numbers.Count > 0 ? numbers[0] : 0;
            int m = numbers.Count > 1 ? numbers[1] : 0;
            return new TimeSpan(Math.Clamp(h, 0, 23), Math.Clamp(m, 0, 59), 0);
        }

        /// <summary>
        /// Uses only the hour and minute parts, so 07:05 reads "07:05" in the same form as
        /// DefaultIdeasAt.
        /// </summary>
        public static string Text(TimeSpan time) => $"{time.Hours:00}:{time.Minutes:00}";
    }

    /// <summary>
    /// What the Tasks Settings sheet says and does. Views read <see cref="Draft"/> and
    /// <see cref="Bots"/> and call these methods; where the value travels is
    /// <see cref="TasksStore.SaveSettingsAsync"/>'s business, and no platform decides
    /// what counts as a valid value.
    ///
    /// Every change saves the moment it is made, so a change drawn in a switch always
    /// reaches the gateway.
    /// </summary>
    public sealed class TodoSettingsModel(TasksStore store, IReadOnlyList<(string Id, string Name)> bots)
    {
        /// <summary>
        /// Raised only after a save succeeds that changed a setting the suggestion pass depends on.
        /// </summary>
        public event Action? IdeasChanged;
        public event Action? Changed;

        public TasksStore Store { get; } = store;
        public TodoSettings Draft { get; private set; } = store.Settings;

        /// <summary>Every bot this gateway lists, offered under Who Looks. With one or none
        /// the row stays out rather than showing a picker with nothing to pick.</summary>
        public IReadOnlyList<(string Id, string Name)> Bots { get; } = bots;

        /// <summary>False leaves both the Suggest Tasks switch and its rows out: a gateway
        /// that does not store the toggle does not run the pass either.</summary>
        public bool ShowsIdeas => Draft.Ideas.HasValue;

        /// <summary>Whether suggestions are switched on; false when the gateway stores no
        /// value.</summary>
        public bool IdeasOn => Draft.Ideas == true;

        /// <summary>No stored bot means the gateway's default bot.</summary>
        public string Looker => Draft.IdeasBot ?? "default";

        /// <summary>
        /// Needs suggestions on and at least two bots to choose between.
        /// </summary>
        public bool ShowsWhoLooks => IdeasOn && Bots.Count > 1;

        /// <summary>An id the gateway no longer lists reads as itself.</summary>
        public string BotName(string id) => Bots.FirstOrDefault(b => b.Id == id).Name ?? id;

        public Task<bool> SetCapture(string capture) => Change(Draft with { Capture = capture });

        /// <summary>
        /// 30 is stored as 24 and -1 as 0.
        /// </summary>
        public Task<bool> SetPrepPerDay(int n) => Change(Draft with { PrepPerDay = Math.Clamp(n, TodoSettingsCopy.PerDayMin, TodoSettingsCopy.PerDayMax) });

        public Task<bool> SetQuietStart(TimeSpan t) => Change(Draft with { QuietStart = TodoSettingsCopy.Text(t) });

        public Task<bool> SetQuietEnd(TimeSpan t) => Change(Draft with { QuietEnd = TodoSettingsCopy.Text(t) });

        public Task<bool> SetIdeas(bool on) => Change(Draft with { Ideas = on });

        public Task<bool> SetIdeasBot(string bot) => Change(Draft with { IdeasBot = bot });

        public Task<bool> SetIdeasAt(TimeSpan t) => Change(Draft with { IdeasAt = TodoSettingsCopy.Text(t) });

        /// <summary>
        /// 0 is stored as 1 and 9 as 5.
        /// </summary>
        public Task<bool> SetIdeasMax(int n) => Change(Draft with { IdeasMax = Math.Clamp(n, TodoSettingsCopy.IdeasMin, TodoSettingsCopy.IdeasMax) });

        async Task<bool> Change(TodoSettings next)
        {
            // Nothing is compared here. CommitAsync skips the save when the draft matches what the
            // store holds.
            Draft = next;
            Changed?.Invoke();
            return await CommitAsync();
        }

        /// <summary>Saves the draft and reports whether the settings are on the gateway;
        /// on failure the draft goes back to the stored settings.</summary>
        public async Task<bool> CommitAsync()
        {
            if (Draft == Store.Settings) return true;

            var next = Draft;
            var before = Store.Settings;
            // Compared against the settings before the save, since a successful save may replace
            // Store.Settings.
            var ideas = next.Ideas != before.Ideas || next.IdeasBot != before.IdeasBot
                        || next.IdeasAt != before.IdeasAt || next.IdeasMax != before.IdeasMax;
            if (!await Store.SaveSettingsAsync(next))
            {
                // Revert what this drew, and only if it is still the unsaved draft: a
                // person who changed a row while this save was out has already said what
                // they mean now.
                if (Draft == next) { Draft = Store.Settings; Changed?.Invoke(); }
                return false;
            }
            // Ideas listeners hear only of a change the suggestion pass keys on.
            if (ideas) IdeasChanged?.Invoke();
            return true;
        }
    }
}
