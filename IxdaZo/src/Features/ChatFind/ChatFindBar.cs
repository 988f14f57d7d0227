/*
 * Find in chat: the bar over a transcript with its field, match count, previous/next and Done,
 * and the Earlier link while older history is still unloaded. ChatFindModel in Core searches the
 * host's messages; the bar steps through the matches, scrolls each into view and paints every
 * match in the host's drawn rows, the current one in the accent colour. While it is open the
 * transcript is pushed down by the bar's height; closing restores it, clears the paint and hands
 * the keyboard to an invisible rest element that stops being a tab stop once it loses focus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Taltedex.Core.Transcripts;
using IxdaZo.Controls;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace IxdaZo.Features.ChatFind;

public sealed class ChatFindBar
{
    /// <summary>The bars alive now, for the drawn-row hook and the walks to find by view or transcript.</summary>
    static readonly List<ChatFindBar> Live = [];
    static readonly ConditionalWeakTable<Control, ChatFindBar> ByTranscript = new();

    readonly IChatFindHost _host;
    readonly ChatFindModel _model = new();
    readonly Border _bar;
    readonly TextBox _field = new() { PlaceholderText = "Find in Chat", MinWidth = ChatFindLayout.MinimumField };
    readonly TextBlock _count = new() { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, ChatFindLayout.AfterCount, 0) };
    readonly HyperlinkButton _earlier = new() { Content = "Search Earlier Messages", Visibility = Visibility.Collapsed, Padding = new Thickness(8, 2, 8, 2) };
    readonly ContentControl _rest = new() { Width = 0, Height = 0, Opacity = 0, IsTabStop = false };
    Thickness _padding;
    bool _loadingOlder;

    /// <summary>The bar over a chat page's transcript, in its overlay.</summary>
    public ChatFindBar(ChatContext ctx) : this(new ChatContextFindHost(ctx), ctx.TranscriptOverlay) { }

    /// <summary>The bar over any host's transcript, laid into <paramref name="overlay"/>.</summary>
    internal ChatFindBar(IChatFindHost host, Panel overlay)
    {
        _host = host;
        _field.Foreground = Res<Brush>("TextFillColorPrimaryBrush");
        _count.Foreground = Res<Brush>("TextFillColorSecondaryBrush");
        var previous = Arrow("\uE70E", "Previous Match", "chatfind.previous", () => Step(false));
        var next = Arrow("\uE70D", "Next Match", "chatfind.next", () => Step(true));
        var done = new Button { Content = "Done", MinHeight = 32 };
        done.Click += (_, _) => Close();
        AutomationProperties.SetAutomationId(done, "chatfind.done");
        AutomationProperties.SetAutomationId(_field, "chatfind.field");
        AutomationProperties.SetName(_field, "Find in Chat");
        AutomationProperties.SetAutomationId(_count, "chatfind.count");
        AutomationProperties.SetLiveSetting(_count, Microsoft.UI.Xaml.Automation.Peers.AutomationLiveSetting.Polite);
        AutomationProperties.SetAutomationId(_earlier, "chatfind.earlier");
        AutomationProperties.SetAutomationId(_rest, "chatfind.rest");
        AutomationProperties.SetName(_rest, "Chat");

        var content = new StackPanel { Spacing = 2 };
        content.Children.Add(new ChatFindRows(_field, _count, previous, next, done));
        content.Children.Add(_earlier);
        _bar = new Border
        {
            Child = content,
            Visibility = Visibility.Collapsed,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(16, 8, 16, 0),
            Padding = new Thickness(6, 4, 6, 4),
            MinHeight = ChatFindLayout.MinimumHeight,
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            BorderBrush = Res<Brush>("CardStrokeColorDefaultBrush"),
            Background = Res<Brush>("AcrylicInAppFillColorDefaultBrush"),
        };
        AutomationProperties.SetAutomationId(_bar, "chatfind.bar");
        AutomationProperties.SetName(_bar, "Find in Chat");
        overlay.Children.Add(_bar);
        overlay.Children.Add(_rest);

        _field.TextChanged += (_, _) => { if (IsOpen) Search(keepCurrent: false); };
        _field.KeyDown += (_, e) =>
        {
            if (e.Key != VirtualKey.Enter) return;
            e.Handled = true;
            var shift = Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift)
                .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
            Step(!shift);
        };
        _earlier.Click += async (_, _) =>
        {
            if (_loadingOlder) return;
            _loadingOlder = true;
            try { await _host.LoadOlderAsync(); }
            catch (Exception e) { AppLog.Error("chatfind", e); }
            finally { _loadingOlder = false; }
            if (IsOpen) Search(keepCurrent: true);
        };
        _bar.SizeChanged += (_, _) => { if (IsOpen) Inset(); };
        _rest.LostFocus += (_, _) => _rest.IsTabStop = false;

        void Changed() => _bar.DispatcherQueue.TryEnqueue(() => { if (IsOpen) Search(keepCurrent: true); });
        _host.Changed += Changed;
        _host.Closed += () =>
        {
            _host.Changed -= Changed;
            Live.Remove(this);
        };
        Live.Add(this);
        ByTranscript.AddOrUpdate(host.Transcript, this);
    }

    public bool IsOpen => _model.IsActive;
    public int MatchCount => _model.Matches.Count;
    public string CountText => _model.CountText;

    /// <summary>The bar whose host drew <paramref name="view"/>; null when none does.</summary>
    public static ChatFindBar? ForView(MessageView view) => Live.FirstOrDefault(b => b._host.Owns(view));

    /// <summary>The bar installed over <paramref name="transcript"/>.</summary>
    public static ChatFindBar? ForTranscript(Control transcript) => ByTranscript.TryGetValue(transcript, out var bar) ? bar : null;

    /// <summary>How many match highlights are painted under <paramref name="transcript"/>.</summary>
    public static int Highlights(DependencyObject transcript) =>
        Descendants<TextBlock>(transcript).Sum(t => t.TextHighlighters.Count)
        + Descendants<RichTextBlock>(transcript).Sum(t => t.TextHighlighters.Count);

    /// <summary>Invisible rest elements under <paramref name="root"/> that are still tab stops without the keyboard.</summary>
    public static int StrayRests(DependencyObject root) =>
        Descendants<ContentControl>(root).Count(c => AutomationProperties.GetAutomationId(c) == "chatfind.rest"
            && c.IsTabStop && c.FocusState == FocusState.Unfocused);

    public static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T match) yield return match;
            foreach (var deeper in Descendants<T>(child)) yield return deeper;
        }
    }

    public void Open()
    {
        if (!IsOpen)
        {
            _model.Open();
            _padding = _host.Transcript.Padding;
            _bar.Visibility = Visibility.Visible;
            Inset();
            if (_field.Text.Length > 0) Search(keepCurrent: false);
        }
        _field.Focus(FocusState.Keyboard);
        _field.SelectAll();
    }

    /// <summary>Opens the bar with <paramref name="query"/> typed in, as the walks do.</summary>
    public void AutomationFind(string query)
    {
        Open();
        _field.Text = query;
        _field.SelectionStart = query.Length;
    }

    public void Close()
    {
        if (!IsOpen) return;
        _model.Close();
        _bar.Visibility = Visibility.Collapsed;
        _host.Transcript.Padding = _padding;
        _field.Text = "";
        _count.Text = "";
        _earlier.Visibility = Visibility.Collapsed;
        PaintAll();
        _rest.IsTabStop = true;
        _host.KeyboardAfterClose(_rest);
    }

    /// <summary>The next or previous match, wrapping; opens the bar when it is closed.</summary>
    public void Step(bool forward)
    {
        if (!IsOpen) { Open(); return; }
        if (!_model.CanStep) return;
        _model.Step(forward);
        Show();
    }

    /// <summary>Paints the matches in one drawn row: every match, the current one in the accent colour.</summary>
    public void Paint(MessageView view)
    {
        var highlight = view.Item is { } item ? _model.Highlight(item.Id) : null;
        var occurrence = 0;
        foreach (var element in view.FindableText)
        {
            var highlighters = element switch
            {
                TextBlock t => t.TextHighlighters,
                RichTextBlock r => r.TextHighlighters,
                _ => null,
            };
            if (highlighters is null) continue;
            highlighters.Clear();
            if (highlight is null) continue;
            var text = element is TextBlock tb ? tb.Text : PlainText((RichTextBlock)element);
            var all = new TextHighlighter { Background = Res<Brush>("SystemFillColorCautionBackgroundBrush") };
            var current = new TextHighlighter { Background = Res<Brush>("AccentFillColorSecondaryBrush") };
            foreach (var range in Taltedex.Core.Transcripts.ChatFind.Ranges(highlight.Query, text))
            {
                var mark = occurrence++ == highlight.Current ? current : all;
                mark.Ranges.Add(new TextRange { StartIndex = range.Start, Length = range.Length });
            }
            if (all.Ranges.Count > 0) highlighters.Add(all);
            if (current.Ranges.Count > 0) highlighters.Add(current);
        }
    }

    void Search(bool keepCurrent)
    {
        var navigate = _model.Search(_field.Text, _host.Messages, keepCurrent, _host.HasOlder);
        _earlier.Visibility = _host.HasOlder && Taltedex.Core.Transcripts.ChatFind.Normalized(_model.Query).Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (navigate) Show(); else { _count.Text = _model.CountText; PaintAll(); }
    }

    /// <summary>Writes the count, scrolls to the current match and repaints the drawn rows.</summary>
    void Show()
    {
        _count.Text = _model.CountText;
        if (_model.CurrentMatch is { } match) _host.BringIntoView(match.MessageId);
        PaintAll();
    }

    void PaintAll()
    {
        foreach (var view in Descendants<MessageView>(_host.Transcript).Where(_host.Owns)) Paint(view);
    }

    /// <summary>Pushes the transcript's top down by the bar's drawn height while it is open.</summary>
    void Inset() => _host.Transcript.Padding = new Thickness(_padding.Left,
        ChatFindLayout.TranscriptTop(_padding.Top, true, _bar.ActualHeight), _padding.Right, _padding.Bottom);

    Button Arrow(string glyph, string name, string id, Action click)
    {
        var b = new Button { Content = new FontIcon { Glyph = glyph, FontSize = 12 }, Width = ChatFindLayout.Arrow, MinHeight = 32 };
        ToolTipService.SetToolTip(b, name);
        AutomationProperties.SetName(b, name);
        AutomationProperties.SetAutomationId(b, id);
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>A rich block's text as its highlighter ranges count it: the runs of each paragraph in order.</summary>
    static string PlainText(RichTextBlock block) => string.Concat(block.Blocks.OfType<Paragraph>()
        .Select(p => string.Concat(p.Inlines.OfType<Run>().Select(r => r.Text))));

    static T Res<T>(string key) => ThemeBrushes.Res<T>(key);
}
