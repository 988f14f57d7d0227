/*
 * Builds the right-hand inspector for one chat session: a tab bar on top and a page below, both
 * rebuilt from scratch on every Refresh. Two fields drive what Refresh draws. _tab picks the page,
 * and _step, when it can be resolved against the session's messages, swaps the Steps list for a
 * single step's sheet. The chosen tab is read from shared file preferences in the constructor and
 * written back only by Show. Each page builder returns a new element tree, usually inside a
 * ScrollViewer, or a centered Note when there is nothing to show. Step rows and the sheet's Back
 * link change _step and call Refresh again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Taltedex.Core;
using Taltedex.Core.Activity;
using Taltedex.Core.Bots;
using Taltedex.Core.Chat;
using Taltedex.Core.Model;
using Taltedex.Core.Rpc;
using Taltedex.Core.Sessions;
using Taltedex.Core.Transcripts;
using IxdaZo.Controls;
using IxdaZo.Features.Bots;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.Transcript;

/// <summary>The pane to the right of a chat — its info, its steps, its files and the helpers running behind it. One at a
/// time: a switcher up top picks it, and the choice survives a restart.</summary>
public sealed class ChatInspector
{
    /// <summary>
    /// Refresh indexes Titles by each member's integer value, so Titles must keep the same order.
    /// The saved preference is the member name, so renaming a member makes an old saved value fail
    /// to parse, and the inspector falls back to Info.
    /// </summary>
    public enum Tab
    {
        Info,
        Steps,
        Files,
        Helpers
    }

    private static readonly string[] Titles = { "Info", "Steps", "Files", "Helpers" };
    /// <summary>
    /// Get in the constructor and Set in Show must use this same key, or the saved tab is never
    /// read back.
    /// </summary>
    private const string TabKey = "HQMacInspectorTab";
    private readonly ChatSession _session;
    /// <summary>
    /// Held as a delegate and called each time Helpers builds, so the helper list reflects the
    /// activity at refresh time rather than at construction.
    /// </summary>
    private readonly Func<ChatActivity> _activity;
    private readonly Grid _root = new();
    private readonly StackPanel _tabs = new() { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 2, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly ContentControl _page = new() { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
    private Tab _tab;
    /// <summary>
    /// Holds the message id and tool id of the open step sheet, and null means the step list. Only
    /// ids are kept, so Find looks the call up again on every Refresh.
    /// </summary>
    private (string message, string tool)? _step;

    public ChatInspector(ChatSession session, Func<ChatActivity> activity)
    {
        _session = session;
        _activity = activity;
        // A missing or unparsable saved value opens on Info.
        _tab = Enum.TryParse(FilePreferences.Shared.Get(TabKey), out Tab saved) ? saved : Tab.Info;
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Row 0 sizes to the tab bar; row 1 takes the remaining height for the page.
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var bar = new Border { Child = _tabs, Padding = new Thickness(10, 8, 10, 8),
                               BorderBrush = Res<Brush>("CardStrokeColorDefaultBrush"), BorderThickness = new Thickness(0, 0, 0, 1) };
        _root.Children.Add(bar);
        Grid.SetRow(_page, 1);
        _root.Children.Add(_page);
        // Fills the bar and page before View is handed to a caller.
        Refresh();
    }

    /// <summary>Show one of the four without leaving the chat.</summary>
    public void Show(Tab tab)
    {
        _tab = tab;
        // Clearing the step means choosing Steps from the switcher always lands on the list, never
        // on a sheet left open earlier.
        _step = null;
        // Only Show persists the tab; ShowStep switches to Steps without saving it.
        FilePreferences.Shared.Set(TabKey, tab.ToString());
        Refresh();
    }

    /// <summary>Opens the inspector straight on one step.</summary>
    public void ShowStep(ChatMessage message, ToolCall call)
    {
        _tab = Tab.Steps;
        // A null call opens the plain step list. When a call is given, message is dereferenced for
        // its Id.
        _step = call is null ? null : (message.Id, call.Id);
        Refresh();
    }

    public FrameworkElement View => _root;

    /// <summary>
    /// Static, so one Files builder is shared by every inspector. While it is unset, the Files tab
    /// shows the "No Folder" note.
    /// </summary>
    public static Func<ChatSession, FrameworkElement>? FilesView { get; set; }

    public void Refresh()
    {
        // The buttons are recreated on every refresh, so each IsChecked follows _tab. Clicking the
        // already-selected button re-runs Show, and the rebuilt button comes back checked instead
        // of toggled off.
        _tabs.Children.Clear();
        foreach (Tab tab in Enum.GetValues(typeof(Tab)))
        {
            var button = new ToggleButton
            {
                Content = Titles[(int)tab], IsChecked = tab == _tab,
                Padding = new Thickness(12, 4, 12, 4), FontSize = 12, CornerRadius = new CornerRadius(6), MinWidth = 64
            };
            var captured = tab;
            button.Click += (_, _) => Show(captured); _tabs.Children.Add(button);
        }

        _page.Content = _tab switch
        {
            Tab.Info => Info(),
            Tab.Steps => _step is { } step && Find(step) is { } call ? StepSheet(call) : Steps(),
            Tab.Files => FilesView is { } files ? files(_session) : Note("\uE8B7", "No Folder", "This chat isn’t working in a folder, so there are no files to show."),
            _ => Helpers()
        };
    }

    /// <summary>
    /// First looks for the tool id inside the last message with the stored message id. If no
    /// message has that id, or that message lacks the tool, it takes the last tool with the tool id
    /// from all messages in order. It returns null only when no message holds that tool id.
    /// </summary>
    private ToolCall? Find((string message, string tool) s) =>
        _session.Messages.LastOrDefault(m => m.Id == s.message)?.Tools.FirstOrDefault(t => t.Id == s.tool)
        ?? _session.Messages.SelectMany(m => m.Tools).LastOrDefault(t => t.Id == s.tool);

    // ----- Info -----

    /// <summary>This chat's details — its title, its bot and one row per fact — each row copyable, with a button to
    /// copy them all.</summary>
    private FrameworkElement Info()
    {
        ListsHub? hub = ListsHub.Current;
        BotRow? profile = hub?.Bots.Bot(_session.Profile);
        // With no current hub, the owner name comes from an empty name map, the host is passed as
        // "", and the gateway note is built as if the connection were Open.
        string owner = SessionRules.OwnerName(_session.Profile, hub?.Sessions.BotNames ?? new Dictionary<string, string>());
        // The panel's content comes from Core.
        ChatInfoPanelContent? content = ChatInfoPanel.Content(_session.Title, _session.Profile, hub?.Sessions.Row(_session.Profile, _session.StoredId),
            _session.StoredId, profile?.Profile.Model, owner, hub?.Client.Session.Address.Base.Host ?? "",
            ChatInfoPanel.GatewayNote(hub?.Client.Rpc.State ?? ConnectionState.Open));
        // A null result from Core means nothing to list, so the empty note replaces the whole
        // page.
        if (content is null) return Note("\uE946", "No Info", "This chat has nothing to show yet.");

        Brush gray = Res<Brush>("TextFillColorSecondaryBrush");
        var page = new StackPanel { Padding = new Thickness(0, 0, 0, 16) };
        AutomationProperties.SetAutomationId(page, "info.list");

        // One band: the bot's head, and the chat's full title beside it.
        var band = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 12,
            MinHeight = 60, Padding = new Thickness(16, 0, 20, 0)
        };
        var head = new BotHead { Width = 36, Height = 36, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        // Uses the bot's model for the head when the profile resolves; otherwise the head shows
        // the owner name.
        if (profile?.Model is { } model) head.Bot = model; else head.DisplayName = owner;
        band.Children.Add(head);
        var titleBlock = new TextBlock
        {
            Text = content.Name, FontWeight = FontWeights.SemiBold,
            MaxLines = 2, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetAutomationId(titleBlock, "info.title");
        band.Children.Add(titleBlock);
        page.Children.Add(band);

        var grid = new Grid { ColumnSpacing = 12, Padding = new Thickness(16, 0, 16, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 64 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Brush divider = Res<Brush>("CardStrokeColorDefaultBrush");
        foreach (ChatInfoRow row in content.Rows)
        {
            // Each fact takes two grid rows: r for its label and value, and r + 1 for the divider.
            // The third fact, for example, gets r = 4 with its rule in row 5.
            int r = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = new TextBlock
            {
                Text = row.Label, FontSize = 13, Foreground = gray, Margin = new Thickness(0, 9, 0, 9)
            };
                Grid.SetRow(label, r); grid.Children.Add(label);
                var valueBlock = new StackPanel { Margin = new Thickness(0, 9, 0, 9) };
                // A value with no whitespace or '/' cannot break cleanly, so it stays on one
                // trimmed line. A mono value that can break gets 2 lines, and any other value gets
                // MaxLines 0, which means no limit.
                bool tight = !row.Value.Any(c => char.IsWhiteSpace(c) || c == '/');
                var primary = new TextBlock
                {
                    Text = row.Value, FontSize = row.Mono ? 12 : 13,
                    IsTextSelectionEnabled = true,
                    TextWrapping = tight ? TextWrapping.NoWrap : TextWrapping.Wrap,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxLines = tight ? 1 : row.Mono ? 2 : 0
                };
                if (row.Mono) primary.FontFamily = Res<FontFamily>("CodeFont");
                valueBlock.Children.Add(primary);
                if (row.Note is not null)
                    valueBlock.Children.Add(new TextBlock { Text = row.Note, FontSize = 12, Foreground = gray, TextWrapping = TextWrapping.Wrap });
                // Builds the id from the label in lower case with spaces turned to hyphens, so
                // "Bot Name" becomes "info.row.bot-name". Other characters pass through unchanged.
                AutomationProperties.SetAutomationId(valueBlock, "info.row." + row.Label.ToLowerInvariant().Replace(' ', '-'));
                // The line's copy text is built once, when the page is built, and stays fixed
                // until the next Refresh.
                string line = ChatInfoRows.CopyText(new[] { row }, content.Profile);
                var copyLine = new MenuFlyout();
                var copyLineItem = new MenuFlyoutItem { Text = "Copy", Icon = new FontIcon { Glyph = "\uE8C8" } };
                copyLineItem.Click += (_, _) => MessageView.CopyText(line);
                copyLine.Items.Add(copyLineItem); valueBlock.ContextFlyout = copyLine;
                Grid.SetRow(valueBlock, r); Grid.SetColumn(valueBlock, 1); grid.Children.Add(valueBlock);
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var rule = new Border { Height = 1, Background = divider };
                Grid.SetRow(rule, r + 1); Grid.SetColumnSpan(rule, 2); grid.Children.Add(rule);
            }
        page.Children.Add(grid);
        var copyAll = new Button { Content = "Copy Chat Info", Margin = new Thickness(16, 14, 0, 0) };
        AutomationProperties.SetAutomationId(copyAll, "info.copy-all");
        // Copies the text Core produced for this build of the page, not a fresh read of the
        // session.
        copyAll.Click += (_, _) => MessageView.CopyText(content.CopyText);
        page.Children.Add(copyAll);
        return new ScrollViewer { Content = page };
    }

    // ----- Steps -----

    /// <summary>Every tool step behind the latest reply, one per row — each opens its own sheet.</summary>
    private FrameworkElement Steps()
    {
        var steps = LatestSteps.Of(_session.Messages);
        // The empty glyph still adds a FontIcon to the note; only an empty title is skipped by
        // Note.
        if (steps.Count == 0) return Note("", "No Steps in the Latest Reply", "The tools a bot runs for its latest reply are listed here as it works. An earlier reply’s steps stay with that reply in the chat.");
        var stack = new StackPanel { Spacing = 0, Padding = new Thickness(10, 10, 10, 10) };
        stack.Children.Add(new TextBlock
        {
            Text = steps.Count == 1 ? "1 step" : $"{steps.Count} steps", FontSize = 12,
            Margin = new Thickness(6, 0, 0, 6),
            Foreground = Res<Brush>("TextFillColorSecondaryBrush")
        });
        foreach (var (message, call) in steps)
        {
            var captured = message;
            // Opening a row stores both ids and refreshes into the sheet. _tab is already Steps
            // here, so nothing is persisted.
            var row = MessageView.StepRow(null, call, () => { _step = (captured.Id, call.Id); Refresh(); });
            stack.Children.Add(row);
            var rule = new Border { Height = 1, Margin = new Thickness(6, 0, 0, 0), Background = Res<Brush>("CardStrokeColorDefaultBrush") };
            stack.Children.Add(rule);
        }

        return new ScrollViewer { Content = stack };
    }

    // ----- Steps → Step (the one step's full picture, scrolled) -----

    /// <summary>One step's whole picture — what it did, its outcome, and every section Core's <see cref="StepWords"/> gives for it: each on its
    /// own line, code set in the code face — scrolling, with Back up top.</summary>
    private FrameworkElement StepSheet(ToolCall call)
    {
        var stack = new StackPanel { Spacing = 6, Padding = new Thickness(14, 10, 14, 16) };
        var header = new Grid();
        var back = new HyperlinkButton { Content = "‹ Back", Padding = new Thickness(0) };
        // Clearing _step and refreshing returns to the step list on the same tab.
        back.Click += (_, _) => { _step = null; Refresh(); };
        header.Children.Add(back);
        // The 60-unit side margins keep the centered title clear of the Back link on the left.
        header.Children.Add(new TextBlock
        {
            Text = StepWords.SheetTitle(call), FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(60, 0, 60, 0)
        });
        stack.Children.Add(header);
        // A terminal step leads with its outcome headline.
        if (StepWords.IsTerminal(call))
            stack.Children.Add(new TextBlock
            {
                Text = RunSummary.Summarize(new[] { call }, call.State == ToolState.Running), FontSize = 15,
                FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0)
            });
        // A failed step's subtitle uses the critical brush; every other state uses the secondary
        // text brush.
        if (StepWords.Subtitle(call) is { } sub)
            stack.Children.Add(new TextBlock
            {
                Text = sub, FontSize = 12, TextWrapping = TextWrapping.Wrap,
                Foreground = Res<Brush>(call.State == ToolState.Failed ? "SystemFillColorCriticalBrush" : "TextFillColorSecondaryBrush")
            });
        // Every section Core gives for this step, each under its label; code in the code face.
        foreach (var (label, text, code) in StepWords.Sections(call))
        {
            stack.Children.Add(new TextBlock { Text = label, FontSize = 12, Margin = new Thickness(0, 8, 0, 0),
                Foreground = Res<Brush>("TextFillColorSecondaryBrush") });
            // Only the first 20,000 characters of a section are shown, so a 25,000-character
            // output displays 20,000 of them. The Copy button takes its text from
            // StepWords.CopyText, not from these truncated blocks.
            var inner = new TextBlock { Text = text.Length > 20_000 ? text[..20_000] : text,
                TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true, FontSize = code ? 12.5 : 14 };
            if (code) inner.FontFamily = Res<FontFamily>("CodeFont");
            stack.Children.Add(new Border { Child = inner, Padding = new Thickness(10, 8, 10, 8),
                CornerRadius = new CornerRadius(6), Background = Res<Brush>("SubtleFillColorSecondaryBrush") });
        }
        var copy = new Button { Content = "Copy", Margin = new Thickness(0, 10, 0, 0) };
        // The copy text is computed at click time from the call held by this sheet.
        copy.Click += (_, _) => MessageView.CopyText(StepWords.CopyText(call));
        stack.Children.Add(copy);
        return new ScrollViewer { Content = stack };
    }

    private FrameworkElement Helpers()
    {
        // The delegate is called each time this page is built, so an earlier snapshot is never
        // reused.
        ValueList<SubagentProgress> helpers = _activity().Subagents;
        // An empty list shows the note instead of a zero count line.
        if (helpers.Count == 0) return Note("\uE716", "No Helpers", "Helpers the bot starts for this chat show here.");
        var stack = new StackPanel { Spacing = 8, Padding = new Thickness(14, 12, 14, 12) };
        stack.Children.Add(new TextBlock
        {
            Text = SubagentWords.CountLine(helpers), FontSize = 12,
            Foreground = Res<Brush>("TextFillColorSecondaryBrush")
        });
        foreach (SubagentProgress helper in helpers)
            stack.Children.Add(ActivityShelf.HelperRow(_session, helper, false, null));
        return new ScrollViewer { Content = stack };
    }

    // ----- pieces -----

    private static FrameworkElement Note(string glyph, string title, string hint)
    {
        var stack = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Padding = new Thickness(24) };
        stack.Children.Add(new FontIcon { Glyph = glyph, FontSize = 28, Foreground = Res<Brush>("TextFillColorTertiaryBrush") });
        // An empty title is left out, leaving only the icon and the hint.
        if (title.Length > 0)
            stack.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center });
        stack.Children.Add(new TextBlock
        {
            Text = hint, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            FontSize = 12, Foreground = Res<Brush>("TextFillColorSecondaryBrush")
        });
        return stack;
    }

    /// <summary>
    /// Every theme lookup in this class goes through ThemeBrushes, by resource key.
    /// </summary>
    private static T Res<T>(string key) where T : class => ThemeBrushes.Res<T>(key);
}
