/*
 * Builds and shows a modal dialog that edits where task ideas are drawn from, and saves the
 * result. PresentAsync first seeds local state from saved settings, then from the ideas store's
 * current page, then from fixed defaults. That state is the sources record, the active bot list,
 * the note text and the connector catalog. Rebuild regenerates the whole panel from that state
 * each time a switch or checkbox changes it. When an ideas store is given, the connector catalog
 * loads in the background and triggers one more Rebuild on the UI thread. Only Save writes
 * settings. SourceToggle builds every labelled switch row.
 */
using System;
using System.Linq;
using Taltedex.Core.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System.Threading.Tasks;
using IxdaZo.Features.Kanban;

namespace IxdaZo.Features.Tasks;

internal static class IdeasSourcesDialog
{
    /// <summary>
    /// Used as the note TextBox's MaxLength, shown in the live counter, and used again to cut the
    /// trimmed note before saving.
    /// </summary>
    public const int NoteMaxLength = 800;

    /// <summary>
    /// Returns true only when the user pressed Save and SaveSettingsAsync reported success. Any
    /// other way of closing returns false and leaves settings untouched.
    /// </summary>
    public static async Task<bool> PresentAsync(XamlRoot root, TasksStore store, TaskIdeasStore? ideasStore)
    {
        // Captured on the calling thread, so PresentAsync must be called from the UI thread. The
        // background catalog load posts its Rebuild back through this queue.
        var ui = DispatcherQueue.GetForCurrentThread();
        // Each entry pairs a bot's Name with its display label. The single "default" fallback
        // guarantees that roster[0] exists, and it hides both per-bot sections because they need
        // more than one bot.
        var roster = PageKit.Bots.Select(b => (b.Name, PageKit.BotName(b.Name))).ToList();
        if (roster.Count == 0)
            roster.Add(("default", "Taltedex"));

        var sources = store.Settings.IdeasSources ?? ideasStore?.Page.Sources
            ?? new TodoIdeasSources(true, null, true, false, false, null);
        // The active bot list is never empty on entry: with nothing saved, it starts with the
        // first roster bot.
        var activeBots = store.Settings.ActiveIdeasBots.ToList();
        if (activeBots.Count == 0) activeBots.Add(roster[0].Name);
        var note = store.Settings.IdeasNote ?? ideasStore?.Page.Note ?? "";
        var available = ideasStore?.Page.AvailableSources ?? TaskIdeasAvailableSources.Empty;
        // Stays true only while a store exists and its catalog fetch has not finished. It drives
        // the spinner under Connected Apps.
        var loadingApps = ideasStore is not null;

        var body = new StackPanel { Spacing = 8, Width = 460 };
        var scroll = new ScrollViewer
        {
            Content = body,
            MaxHeight = 560,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        AutomationProperties.SetAutomationId(scroll, "tasks.ideas.sources");

        // A new box is created on every Rebuild. The variable lives outside Rebuild so that the
        // next Rebuild and the Save path can read the latest text.
        TextBox? noteBox = null;

        // Clears every child and recreates all controls from the captured state variables.
        // Handlers change those variables through closures and then call Rebuild, so no control
        // outlives a state change.
        void Rebuild()
        {
            // Copies the typed text before the old box is thrown away, so the new box starts with
            // the same note.
            if (noteBox is not null) note = noteBox.Text;
            body.Children.Clear();
            body.Children.Add(PageKit.Header("Built-in Sources"));
            // Only the Chats switch rebuilds, because the per-bot list depends on whether Chats is
            // on.
            body.Children.Add(SourceToggle(
                "Chats",
                TaskIdeasSummary.ChatBotsSubtitle(sources, roster),
                sources.Chats,
                "tasks.ideas.sources.chats",
                on => { sources = sources with { Chats = on }; Rebuild(); }));
            // The per-bot chat filter appears only when Chats is on and there is more than one bot
            // to choose between.
            if (sources.Chats && roster.Count > 1)
            {
                var botsWrap = new StackPanel
                {
                    Spacing = 4,
                    Margin = new Thickness(16, 0, 0, 4),
                };
                botsWrap.Children.Add(PageKit.Text("Include chats from:", 12, false, PageKit.Secondary, true));
                // An empty ChatBots list means every bot is included, so every box starts checked.
                var allIncluded = sources.ChatBots.Count == 0;
                var botChecks = new TaskWrapPanel { HorizontalSpacing = 10, VerticalSpacing = 4 };
                foreach (var bot in roster)
                {
                    var id = bot.Name;
                    var label = bot.Item2;
                    var included = allIncluded || sources.ChatBots.Contains(id, StringComparer.Ordinal);
                    var cb = new CheckBox { Content = label, IsChecked = included, MinWidth = 0 };
                    AutomationProperties.SetAutomationId(cb, $"tasks.ideas.sources.chatbot.{id}");
                    cb.Click += (_, _) =>
                    {
                        // "Empty list = every bot"; the moment the user touches a per-bot box, materialise the
                        // explicit list from the current roster (or the stored subset, when one is set).
                        var list = sources.ChatBots.Count == 0
                            ? roster.Select(r => r.Name).ToList()
                            : sources.ChatBots.ToList();
                        if (cb.IsChecked == true)
                        {
                            if (!list.Contains(id, StringComparer.Ordinal)) list.Add(id);
                        }
                        else
                        {
                            list.RemoveAll(x => string.Equals(x, id, StringComparison.Ordinal));
                        }
                        // For example, with roster A, B, C and an empty list, unchecking B stores
                        // [A, C]. Checking B again gives three of three, which collapses back to
                        // empty, meaning all. Unchecking the last bot turns Chats off and clears
                        // the list, so turning Chats back on starts with all bots.
                        if (list.Count == 0)
                        {
                            sources = sources with { Chats = false, ChatBots = Array.Empty<string>() };
                        }
                        else if (list.Count >= roster.Count)
                        {
                            sources = sources with { ChatBots = Array.Empty<string>() };
                        }
                        else
                        {
                            sources = sources with { ChatBots = list };
                        }
                        Rebuild();
                    };
                    botChecks.Children.Add(cb);
                }
                botsWrap.Children.Add(botChecks);
                body.Children.Add(botsWrap);
            }
            // Memory, Files and Web change nothing else in the layout, so they update the record
            // without a Rebuild.
            body.Children.Add(SourceToggle(
                "Memory",
                "What your bots remember about ongoing projects",
                sources.Memory,
                "tasks.ideas.sources.memory",
                on => sources = sources with { Memory = on }));
            body.Children.Add(SourceToggle(
                "Files",
                "Workspace notes and documents your bots can read",
                sources.Files,
                "tasks.ideas.sources.files",
                on => sources = sources with { Files = on }));
            body.Children.Add(SourceToggle(
                "Web",
                "Check live pages or feeds when relevant",
                sources.Web,
                "tasks.ideas.sources.web",
                on => sources = sources with { Web = on }));

            body.Children.Add(PageKit.Header("Connected Apps"));
            // The spinner shows only while loading with no connectors known. A cached catalog that
            // already has entries is shown during the load instead.
            if (loadingApps && available.Connectors.Count == 0)
            {
                var wait = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                wait.Children.Add(new ProgressRing { IsActive = true, Width = 14, Height = 14 });
                wait.Children.Add(PageKit.Text("Checking connected apps…", 12, false, PageKit.Secondary, true));
                body.Children.Add(wait);
            }
            else if (available.Connectors.Count == 0)
            {
                body.Children.Add(PageKit.Text(
                    "No connected apps discovered on your bots yet. New apps start off until you enable them here.",
                    12,
                    false,
                    PageKit.Secondary,
                    true));
            }
            else
            {
                foreach (var connector in available.Connectors)
                {
                    var id = connector.Id;
                    // A connector counts as on only when its id is in sources.Connectors, so
                    // connectors found later start off.
                    var on = sources.Connectors.Contains(id, StringComparer.Ordinal);
                    var botsLabel = connector.Bots.Count > 0
                        ? string.Join(", ", connector.Bots.Select(PageKit.BotName))
                        : "";
                    // Empty parts are dropped. A composio connector on bots X and Y reads
                    // "Composio · X, Y", while an MCP connector with no bots reads just "MCP".
                    var subtitle = string.Join(" · ",
                        new[] { connector.Kind == "composio" ? "Composio" : "MCP", botsLabel }
                            .Where(s => s.Length > 0));
                    body.Children.Add(SourceToggle(
                        connector.Name,
                        subtitle,
                        on,
                        "tasks.ideas.sources.connector." + connector.Id,
                        value =>
                        {
                            // ToggleConnector can change both the sources and the active bot list.
                            // Both results are taken, and the panel is rebuilt so the bot
                            // checkboxes reflect it.
                            var (next, nextBots) = TaskIdeasSummary.ToggleConnector(
                                connector.Id, value, connector, sources, activeBots);
                            sources = next;
                            activeBots = nextBots.ToList();
                            Rebuild();
                        }));
                }
            }

            if (roster.Count > 1)
            {
                body.Children.Add(PageKit.Header("Participating Bots"));
                var checks = new StackPanel { Spacing = 4 };
                foreach (var bot in roster)
                {
                    var id = bot.Name;
                    var label = bot.Item2;
                    var isOn = activeBots.Contains(id, StringComparer.Ordinal);
                    // The only checked box is disabled, so at least one bot always stays active.
                    // Unchecked boxes stay enabled.
                    var cb = new CheckBox { Content = label, IsChecked = isOn, IsEnabled = !isOn || activeBots.Count > 1 };
                    AutomationProperties.SetAutomationId(cb, $"tasks.ideas.sources.bot.{id}");
                    cb.Click += (_, _) =>
                    {
                        if (cb.IsChecked == true)
                        {
                            if (!activeBots.Contains(id, StringComparer.Ordinal))
                                activeBots.Add(id);
                        }
                        else if (activeBots.Count > 1)
                        {
                            activeBots.RemoveAll(b => string.Equals(b, id, StringComparison.Ordinal));
                        }
                        Rebuild();
                    };
                    checks.Children.Add(cb);
                }
                body.Children.Add(checks);
            }

            body.Children.Add(PageKit.Header("Focus & Skip Note"));
            // Starts at the current note length. The TextChanged handler below keeps it in step as
            // the user types.
            var counter = PageKit.Text($"{note.Length}/{NoteMaxLength}", 11.5, false, PageKit.Secondary, true);
            counter.HorizontalAlignment = HorizontalAlignment.Right;
            noteBox = new TextBox
            {
                AcceptsReturn = true,
                Text = note,
                PlaceholderText = "e.g. Focus on launch blockers and invoices. Skip newsletters.",
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 84,
                MaxLength = NoteMaxLength,
            };
            AutomationProperties.SetName(noteBox, "Focus and Skip Note");
            AutomationProperties.SetAutomationId(noteBox, "tasks.ideas.sources.note");
            noteBox.TextChanged += (_, _) =>
            {
                note = noteBox.Text;
                counter.Text = $"{note.Length}/{NoteMaxLength}";
            };
            body.Children.Add(noteBox);
            body.Children.Add(counter);
        }

        // Any failure keeps the previously known catalog. In every case, the finally block ends
        // the loading state and posts a Rebuild through the captured queue, so the panel is
        // redrawn on the UI thread.
        async Task LoadAvailableAsync()
        {
            try
            {
                available = await ideasStore!.GetAvailableSourcesAsync();
            }
            catch (Exception)
            {
                // keep last known catalog
            }
            finally
            {
                loadingApps = false;
                ui.TryEnqueue(() => Rebuild());
            }
        }

        Rebuild();
        // Not awaited, so the dialog opens at once and fills in connectors when the fetch
        // completes.
        if (ideasStore is not null)
            _ = LoadAvailableAsync();

        var dialog = new ContentDialog
        {
            Title = "Where to Look",
            Content = scroll,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Cancel and any other non-primary result return early, and all edits in the local state
        // are discarded.
        if (await PageKit.ShowAsync(root, dialog) != ContentDialogResult.Primary)
            return false;

        // Reads the final text straight from the box in case the last edit has not reached the
        // note variable.
        if (noteBox is not null) note = noteBox.Text;
        // Trims the note, then cuts it to NoteMaxLength as a second bound after the box's own
        // limit.
        var noteToSave = note.Trim();
        if (noteToSave.Length > NoteMaxLength)
            noteToSave = noteToSave[..NoteMaxLength];
        // IdeasBot takes the first active bot, else the previously saved IdeasBot, else "default".
        var next = store.Settings with
        {
            IdeasSources = sources,
            IdeasBots = activeBots.ToArray(),
            IdeasBot = activeBots.FirstOrDefault() ?? store.Settings.IdeasBot ?? "default",
            IdeasNote = noteToSave,
        };
        var saved = await store.SaveSettingsAsync(next);
        // Suggestions refresh only after a successful save, and the refresh is not awaited.
        if (saved && ideasStore is not null)
            _ = ideasStore.RefreshAsync(true);
        return saved;
    }

    /// <summary>
    /// Returns a two-column row: a star column for the title and optional subtitle, and an auto
    /// column for the switch. The automation name is the title, and onToggle receives the new state
    /// on every Toggled event.
    /// </summary>
    internal static FrameworkElement SourceToggle(
        string title,
        string subtitle,
        bool isOn,
        string automationId,
        Action<bool> onToggle)
    {
        var grid = new Grid
        {
            ColumnSpacing = 12,
            MinHeight = 36,
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var textStack = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        textStack.Children.Add(PageKit.Text(title, 14, false, null, true));
        // The subtitle line is left out when the subtitle is null or empty.
        if (!string.IsNullOrEmpty(subtitle))
            textStack.Children.Add(PageKit.Text(subtitle, 11.5, false, PageKit.Secondary, true));
        grid.Children.Add(textStack);

        // Empty OnContent and OffContent keep the switch free of On or Off text beside it.
        var toggle = new ToggleSwitch
        {
            IsOn = isOn,
            OnContent = "",
            OffContent = "",
            MinWidth = 0,
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(toggle, title);
        AutomationProperties.SetAutomationId(toggle, automationId);
        toggle.Toggled += (_, _) => onToggle(toggle.IsOn);
        Grid.SetColumn(toggle, 1);
        grid.Children.Add(toggle);

        return grid;
    }
}
