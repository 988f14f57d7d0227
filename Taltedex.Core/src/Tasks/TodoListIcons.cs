namespace Taltedex.Core.Tasks
{
    /// <summary>
    /// The small set of icons a task list can use, as SF Symbol names. The set is the same
    /// for every list and gateway.
    /// </summary>
    public static class TodoListIcons
    {
        /// <summary>
        /// Equals the first entry of All, and is what ShownIcon shows for a list that saves no
        /// icon.
        /// </summary>
        public const string Fallback = "list.bullet";

        public static readonly IReadOnlyList<string> All = new[]
        {
            "list.bullet", "briefcase", "house", "cart", "heart", "star",
            "book", "airplane", "dollarsign.circle", "person.2",
            "wrench.and.screwdriver", "leaf", "graduationcap", "gift",
            "pawprint", "flag",
        };

        /// <summary>
        /// Only icons whose spoken word differs from their key's first dotted part, capitalised,
        /// need an entry; Spoken derives the rest.
        /// </summary>
        static readonly Dictionary<string, string> Words = new()
        {
            ["list.bullet"] = "List",
            ["house"] = "Home",
            ["cart"] = "Shopping",
            ["dollarsign.circle"] = "Money",
            ["person.2"] = "People",
            ["wrench.and.screwdriver"] = "Tools",
            ["graduationcap"] = "School",
            ["pawprint"] = "Pets",
        };

        /// <summary>What the chooser reads out, so a VoiceOver user hears a name rather
        /// than a symbol's dotted key.</summary>
        public static string Spoken(string icon)
        {
            if (Words.TryGetValue(icon, out var word)) return word;
            // The part before the first dot, so "briefcase" reads "Briefcase". An empty icon
            // leaves an empty part, which reads "Icon".
            var key = icon.Split('.')[0];
            return key.Length > 0 ? char.ToUpperInvariant(key[0]) + key[1..] : "Icon";
        }
    }

    // The words the list edit sheet uses.
    public static class TaskListEditCopy
    {
        public const string Title = "Edit List";
        public const string NamePlaceholder = "List Name";
        public const string Done = "Done";
        public const string Colour = "Colour";
        public const string ColourFooter =
            "A small dot in this colour marks the list’s tasks in Today, Upcoming and search.";
        public const string Icon = "Icon";
        public const string Bot = "Bot";
        public const string KeptBy = "Kept By";
        public const string NoOne = "No One";
        public const string NewTasks = "New Tasks";
        public const string AddWithoutAsking = "Add Without Asking";
        public const string AskFirst = "Ask First";
        public const string ShowInToday = "Show in Today";
        public const string DeleteList = "Delete List…";

        /// <summary>What the sheet says under the bot row: which bot keeps this list and
        /// whether it asks before adding new tasks.</summary>
        public static string BotFooter(string? botName, bool asksFirst)
            => botName is null
                ? "A bot that keeps a list files what belongs there and tells you when a task looks settled."
                : asksFirst
                    ? $"{botName} files what belongs here, and shows you new tasks as a card before they go on. It never marks your task done or rewords it: it offers, and you decide."
                    : $"{botName} files what belongs here and adds new tasks as it finds them. It never marks your task done or rewords it: it offers, and you decide.";

        /// <summary>What the list's switch in Today means: the next few open tasks of the
        /// list are shown there.</summary>
        public static string TodayFooter
            => $"Today shows this list’s next {3} tasks under the ones that are due, in the order you keep them.";
    }

    /// <summary>
    /// What happens when a task list is deleted: the open tasks and done ones are kept and
    /// put in no list.
    /// </summary>
    public static class TodoListDelete
    {
        /// <summary>
        /// Asks first, then deletes, and reports whether anything changed: false when the
        /// section is gone already or the person changed their mind.
        ///
        /// The counts in the question come from the store's copy of the list's tasks, so
        /// the question never has to wait on a save.
        /// </summary>
        public static async Task<bool> RunAsync(TasksStore store, string id,
            Func<string, string, Task<bool>> confirm)
        {
            // A list that is already gone deletes nothing and asks nothing.
            var section = store.Sections.FirstOrDefault(s => s.Id == id);
            if (section is null) return false;

            var orphaned = store.Tasks.Where(t => t.Section == id).ToList();
            // Both counts are taken before asking, from the store's copy. For example, open 1 and
            // done 2 give "Its 1 task and 2 done tasks are kept, in no list."
            var message = TodoListCopy.DeleteMessage(
                orphaned.Count(t => !t.IsDone), orphaned.Count(t => t.IsDone));

            // A list saved with a blank name is still named in the question, as "List".
            var name = section.Name.Length > 0 ? section.Name : TodoListCopy.FallbackName;
            if (!await confirm(TodoListCopy.DeleteTitle(name), message!)) return false;
            // Reports the store's answer, so a delete the gateway refuses still returns false
            // after a yes.
            return await store.DeleteSectionAsync(id);
        }
    }

    /// <summary>
    /// What an open list's edit sheet says and does. Views read Current and Bots and call
    /// these methods; no platform decides a name is valid on its own.
    ///
    /// The draft is a <see cref="TodoUserSection"/> rather than separate pieces of state,
    /// because SaveSectionAsync sends every field and a save must not drop another extra
    /// the sheet never touched. The extras save the moment they change; only the name
    /// waits for the person to finish typing, so a save does not fire on every keystroke.
    /// </summary>
    public sealed class TaskListEditModel
    {
        /// <summary>
        /// Raised whenever Draft or Name moves: before a save returns, and again if a failed save
        /// puts the stored list back.
        /// </summary>
        public event Action? Changed;

        public TasksStore Store { get; }
        public string Id { get; }
        public IReadOnlyList<(string Id, string Name)> Bots { get; }

        /// <summary>
        /// Changes replace the whole draft with a copy, so Change and SaveAsync can compare a held
        /// value against the current one.
        /// </summary>
        public TodoUserSection Draft { get; private set; }

        /// <summary>The field as the person left it, cleaned. Commit rewrites it with the
        /// stored name so a rejected save does not leave a new name on screen.</summary>
        public string Name { get; set; }

        TaskListEditModel(TasksStore store, TodoUserSection section,
                          IReadOnlyList<(string Id, string Name)> bots)
        {
            Store = store;
            Id = section.Id;
            Bots = bots;
            Draft = section;
            Name = section.Name;
        }

        /// <summary>Why a person cannot edit this list, or null when they can. The same
        /// test <see cref="Open"/> makes.</summary>
        public static string? Refusal(TasksStore store, string id)
        {
            if (store.ReadOnlyGateway) return "Changes are off for this gateway.";
            if (!store.SectionsSupported)
                return "Sections need the newest HQ add-on on your computer (0.9.36 or later).";
            return null;
        }

        /// <summary>
        /// Null when the person cannot edit this list: changes are off for this gateway, the
        /// gateway cannot store sections, or the list is already gone. Opening the sheet only
        /// when this is not null keeps a sheet with nothing to save from opening.
        ///
        /// <paramref name="bots"/> is every bot the gateway lists.
        /// </summary>
        public static TaskListEditModel? Open(
            TasksStore store, string id, IReadOnlyList<(string Id, string Name)> bots)
        {
            // Checks refusal before looking the list up, so a read-only gateway refuses even a
            // list that exists.
            if (Refusal(store, id) is not null) return null;
            if (store.Sections.FirstOrDefault(s => s.Id == id) is not { } section) return null;
            return new TaskListEditModel(store, section, bots);
        }

        /// <summary>
        /// Whether this gateway stores the list extras at all. A gateway that predates them
        /// drops them, so their rows stay out rather than showing controls that save nothing.
        /// The name row stays in: it saves against <see cref="TasksStore.SectionsSupported"/>.
        /// </summary>
        public bool ShowsExtras => Store.ListsSupported;

        /// <summary>
        /// Whether the sheet offers the New Tasks rows at all: the gateway has to store the
        /// extras and a bot has to keep the list, because with none there is no one to ask
        /// or let add.
        /// </summary>
        public bool ShowsNewTasks => ShowsExtras && Draft.Bot is not null;

        /// <summary>
        /// Runs when the person finishes typing. A blank field gets the draft's name back and saves
        /// nothing. A name equal to the draft's after cleaning also saves nothing, but the field
        /// still takes the cleaned form, so "  Home " becomes "Home". Both cases return false.
        /// </summary>
        public async Task<bool> CommitNameAsync()
        {
            var clean = TodoListCopy.CleanName(Name);
            if (clean is null)
            {
                Name = Draft.Name;
                Changed?.Invoke();
                return false;
            }
            Name = clean;
            if (clean == Draft.Name)
            {
                Changed?.Invoke();
                return false;
            }
            return await Change(Draft with { Name = clean });
        }

        /// <summary>The draft's colour, or null when it saves none. A colour this palette
        /// has no swatch for simply shows no dot.</summary>
        public string? Color
        {
            get
            {
                var c = Draft.Color;
                return c is not null && TodoListColors.All.Contains(c) ? c : null;
            }
        }

        /// <summary>The icon the picker is showing, i.e. what this list would display.</summary>
        public string ShownIcon => Draft.Icon ?? TodoListIcons.Fallback;

        /// <summary>The name a bot saves under, or the id itself for one this gateway no
        /// longer lists, so the row still says something true rather than going blank.</summary>
        public string BotName(string id)
            => Bots.FirstOrDefault(b => b.Id == id).Name ?? id;

        /// <summary>
        /// What the person reads under the bot row. It names the bot and says what its
        /// two choices do to this list.
        /// </summary>
        public string? BotFooter => TaskListEditCopy.BotFooter(
            Draft.Bot is { } b ? BotName(b) : null, Draft.AsksFirst);

        /// <summary>
        /// Refused when extras are hidden or the swatch is not in the palette. The toggle compares
        /// against Color, which shows null for a stored colour outside the palette, so picking then
        /// sets the new colour rather than clearing.
        /// </summary>
        public Task<bool> PickColorAsync(string color)
            => !ShowsExtras || !TodoListColors.All.Contains(color) ? Task.FromResult(false)
             : Change(Draft with { Color = Color == color ? null : color });

        /// <summary>Saves an icon known to this set, toggled like the colours above:
        /// the one already on takes itself back off. An icon this set does not list cannot
        /// be picked.</summary>
        public Task<bool> PickIconAsync(string icon)
            => !ShowsExtras || !TodoListIcons.All.Contains(icon) ? Task.FromResult(false)
             : Change(Draft with { Icon = Draft.Icon == icon ? null : icon });

        /// <summary>
        /// An empty string means no bot. A named bot must be one the gateway lists. Clearing is
        /// always allowed, and it hides the New Tasks rows through ShowsNewTasks.
        /// </summary>
        public Task<bool> SetBotAsync(string bot)
        {
            var next = string.IsNullOrEmpty(bot) ? null : bot;
            return !ShowsExtras || (next is not null && !Bots.Any(b => b.Id == next))
                ? Task.FromResult(false)
                : Change(Draft with { Bot = next });
        }

        /// <summary>
        /// With no bot keeping the list there is no one to ask, so this is refused.
        /// </summary>
        public Task<bool> SetAsksFirstAsync(bool asksFirst)
            => !ShowsNewTasks ? Task.FromResult(false) : Change(Draft with { AsksFirst = asksFirst });

        public Task<bool> SetInTodayAsync(bool inToday)
            => !ShowsExtras ? Task.FromResult(false) : Change(Draft with { InToday = inToday });

        /// <summary>Deletes the list after confirming: its open tasks and done ones stay,
        /// put in no list.</summary>
        public Task<bool> DeleteAsync(Func<string, string, Task<bool>> confirm)
            => TodoListDelete.RunAsync(Store, Id, confirm);

        async Task<bool> Change(TodoUserSection next)
        {
            // An unchanged value saves nothing and costs no round trip.
            if (next == Draft) return true;
            Draft = next;
            Changed?.Invoke();
            // On failure the save reverts what it drew, but only while it is still the
            // draft held: a different change the person has made since is kept.
            return await SaveAsync();
        }

        async Task<bool> SaveAsync()
        {
            var next = Draft;
            // A draft equal to what the store already holds counts as saved, with no round trip.
            if (Store.Sections.FirstOrDefault(s => s.Id == Id) == next) return true;
            if (await Store.SaveSectionAsync(next)) return true;
            // Compares against the draft this save started from, so a later change made while the
            // save was out is left alone.
            if (Draft == next && Store.Sections.FirstOrDefault(s => s.Id == Id) is { } stored)
            {
                Draft = stored;
                // Keeps the name field in step with the stored list after a revert.
                Name = stored.Name;
                Changed?.Invoke();
            }
            return false;
        }
    }

    /// <summary>
    /// The palette a list can be coloured with, as swatch names the same way
    /// <c>TodoListIcons</c> names its symbols. A fixed nine, so every client offers the
    /// same set.
    /// </summary>
    public static class TodoListColors
    {
        /// <summary>The colour a new list starts with: the first of the palette not already
        /// in use. Blue again once the palette is spent.</summary>
        public static string Next(IEnumerable<TodoUserSection> sections)
        {
            // Lists with no colour add nothing to the used set.
            var used = sections.Select(s => s.Color).OfType<string>().ToHashSet();
            // For example, with blue and green taken this gives "orange". With all nine taken it
            // gives "blue".
            return All.FirstOrDefault(c => !used.Contains(c)) ?? "blue";
        }

        public static readonly IReadOnlyList<string> All = new[]
        {
            "blue", "green", "orange", "red", "purple", "pink", "teal", "yellow", "gray",
        };

        /// <summary>How the list sheet's Colour chooser speaks a swatch, which a sighted
        /// person reads from the dot instead.</summary>
        public static string Name(string color)
            => color.Length > 0 ? char.ToUpperInvariant(color[0]) + color[1..] : color;
    }

    /// <summary>
    /// The words the list menu and its sheets use, so every client shows the same ones.
    /// </summary>
    public static class TodoListCopy
    {
        public const string NewList = "New List";
        public const string NewListMessage = "Group your tasks your way, like Home, Work or Errands.";
        public const string Add = "Add";
        public const string RenameList = "Rename List";
        public const string Save = "Save";
        public const string Cancel = "Cancel";
        public const string NamePlaceholder = "List Name";
        public const string NewListEllipsis = "New List…";
        public const string EditList = "Edit List…";
        public const string Rename = "Rename…";
        public const string MoveLeft = "Move Left";
        public const string MoveRight = "Move Right";
        public const string DeleteListEllipsis = "Delete List…";
        public const string DeleteList = "Delete List";
        public const string FallbackName = "List";
        /// <summary>
        /// Counted in graphemes by CleanName, not UTF-16 code units.
        /// </summary>
        public const int NameLimit = 60;

        public static string DeleteTitle(string name)
            => "Delete “" + name + "”?";

        /// <summary>
        /// Says what happens to the tasks a list still holds, open and done: they are kept,
        /// in no list. Null when the list holds none.
        /// </summary>
        public static string? DeleteMessage(int open, int done)
            => open == 0
                ? done == 0 ? null : done == 1
                    ? "Its done task is kept, in no list."
                    : $"Its {done} done tasks are kept, in no list."
                : done == 0
                    ? open == 1
                        ? "Its task is kept, in no list."
                        : $"Its {open} tasks are kept, in no list."
                : $"Its {(open == 1 ? "1 task" : $"{open} tasks")}"
                    + $" and {(done == 1 ? "1 done task" : $"{done} done tasks")} are kept, in no list.";

        /// <summary>A save that failed is a notice, and names why rather than saying
        /// nothing.</summary>
        public static string CouldNotSaveSections(string? reason)
            => "Couldn’t save your sections. " + reason;

        /// <summary>The list's name as it would be saved, or null when to save nothing and
        /// leave the sheet open (blank). A name longer than the limit is cut to it.</summary>
        public static string? CleanName(string? text)
        {
            var clean = (text ?? "").Trim();
            if (clean.Length == 0) return null;
            // A text within 60 code units is within 60 graphemes too, so the grapheme count is
            // taken only past that. Forty emoji are 80 code units but 40 graphemes, and stay
            // whole.
            if (clean.Length <= NameLimit) return clean;

            // 60 characters, graphemes: a combining mark or emoji stays whole. UTF-16 code
            // units are not this limit -- an emoji is two of them.
            var graphemes = new System.Globalization.StringInfo(clean);
            return graphemes.LengthInTextElements <= NameLimit
                ? clean
                : graphemes.SubstringByTextElements(0, NameLimit);
        }

        /// <summary>What the menu shows for a list sitting at <paramref name="index"/> of
        /// <paramref name="count"/>, in order, so every platform's menu offers the same
        /// entries.</summary>
        public static IReadOnlyList<TodoListMenuItem> Menu(int index, int count)
        {
            // The first list gets no Move Left and the last no Move Right, so a single list offers
            // neither. Index 0 of 3 gives Edit, Rename, Move Right, divider, Delete.
            var items = new List<TodoListMenuItem> { TodoListMenuItem.EditList, TodoListMenuItem.Rename };
            if (index > 0) items.Add(TodoListMenuItem.MoveLeft);
            if (index < count - 1) items.Add(TodoListMenuItem.MoveRight);
            items.Add(TodoListMenuItem.Divider);
            items.Add(TodoListMenuItem.DeleteList);
            return items;
        }

        /// <summary>
        /// The divider, and any other item, has no title and reads "".
        /// </summary>
        public static string Title(TodoListMenuItem item) => item switch
        {
            TodoListMenuItem.EditList => EditList,
            TodoListMenuItem.Rename => Rename,
            TodoListMenuItem.MoveLeft => MoveLeft,
            TodoListMenuItem.MoveRight => MoveRight,
            TodoListMenuItem.DeleteList => DeleteListEllipsis,
            _ => "",
        };
    }
}
