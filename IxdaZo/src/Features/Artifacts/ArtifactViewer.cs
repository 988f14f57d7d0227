using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using IxdaZo.Controls;

namespace IxdaZo.Features.Artifacts;

/// <summary>The content under the preview toolbar. A viewer is the only thing the host needs to
/// know: it loads, it knows its own modes, and it says when those change.</summary>
abstract class ArtifactViewer : Grid
{
    public required string Title { get; init; }
    public Taltedex.Core.Artifacts.ArtifactRecord Record { get; init; }

    /// <summary>
    /// Raised after a load succeeds or fails, so the host can read IsReady, HasModes and Mode
    /// again.
    /// </summary>
    public event Action? Changed;
    protected void Notify() => Changed?.Invoke();

    /// <summary>Switch between the two renderings of a text artifact. A viewer with no second form
    /// ignores it.</summary>
    public virtual void SetMode(int mode) { }
    public virtual bool HasModes => false;
    public int Mode { get; protected set; }

    public Func<Task<string>>? ShareFile { get; set; }
    public Action? OpenInWindow { get; set; }
    public bool IsReady { get; protected set; }
}

/// <summary>Text artifacts, shown as source or, for Markdown, rendered with its front matter as a
/// table above the body.</summary>
sealed class ArtifactTextView : ArtifactViewer
{
    readonly bool _markdown;
    readonly Func<CancellationToken, Task<string>> _load;
    CancellationTokenSource? _life;

    readonly ScrollViewer _scroller = new() { HorizontalScrollMode = ScrollMode.Disabled, Padding = new Thickness(24, 16, 24, 24) };
    readonly StackPanel _content = new() { Spacing = 6, MaxWidth = 860, HorizontalAlignment = HorizontalAlignment.Left };
    readonly ProgressRing _spinner = new() { IsActive = true, Width = 28, Height = 28 };
    readonly TextBlock _loadingLabel = Look.Text("", 13, "TextFillColorSecondaryBrush");
    readonly StackPanel _loading = new() { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

    string _text = "";

    public ArtifactTextView(bool markdown, Func<CancellationToken, Task<string>> load)
    {
        _markdown = markdown;
        _load = load;
        _scroller.Content = _content;
        Children.Add(_scroller);

        _loading.Children.Add(_spinner);
        _loading.Children.Add(_loadingLabel);
        Children.Add(_loading);

        AutomationProperties.SetAutomationId(this, "artifact.text");

        // A viewer that comes back on screen finishes its load instead of sitting blank; one that
        // goes away before its text arrives cancels the read.
        Loaded += (_, _) => { if (!IsReady && _life is null) Reload(); };
        Unloaded += (_, _) => { if (!IsReady) { _life?.Cancel(); _life = null; } };
    }

    public void Reload()
    {
        // A superseded read is cancelled, and its late result is ignored by the check after the
        // await.
        _life?.Cancel();
        _life = new CancellationTokenSource();
        var token = _life.Token;
        // With no LoadingText the label collapses and only the spinner shows.
        _loadingLabel.Text = LoadingText ?? "";
        _loadingLabel.Visibility = LoadingText is null ? Visibility.Collapsed : Visibility.Visible;
        _loading.Visibility = Visibility.Visible;
        _spinner.IsActive = true;
        _content.Children.Clear();
        // Failure pages are found by their "failure" tag, so a retry never stacks a second one.
        // ToList is needed because the loop removes from Children.
        foreach (var panel in Children.OfType<StackPanel>().Where(p => p.Tag as string == "failure").ToList()) Children.Remove(panel);
        _ = LoadAsync(token);
    }

    public string LoadingText { get; init; }
    public string FailureTitle { get; init; }

    /// <summary>A fragment the caller navigated here for (<c>path.md#section</c>). It is applied when
    /// the text arrives, because the text is not here when the preview is made.</summary>
    public string PendingFragment { get; set; }

    /// <summary>What to do with a Markdown link to another artifact, given its target and fragment.
    /// Without it the link does nothing rather than fails.</summary>
    public Action<string, string>? LinkOpener { get; set; }

    /// <summary>Offered on a failed read, unless the file is missing.</summary>
    public Func<Task>? OpenElsewhere { get; set; }

    async Task LoadAsync(CancellationToken token)
    {
        try
        {
            var text = await _load(token);
            if (token.IsCancellationRequested) return;
            _text = text;
            // IsReady is set before Notify, so a host reacting to Changed already sees HasModes
            // true.
            IsReady = true;
            _loading.Visibility = Visibility.Collapsed;
            Render();
            Notify();
            if (PendingFragment is { } fragment)
            {
                PendingFragment = null;
                // At low priority this runs after work already queued, giving the new blocks a
                // chance to be laid out before ScrollTo reads their positions.
                DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () => ScrollTo(fragment));
            }
        }
        catch (Exception error) when (!token.IsCancellationRequested)
        {
            _loading.Visibility = Visibility.Collapsed;
            ShowFailure(error);
            Notify();
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>A failed read is a state page with a way to try again.</summary>
    void ShowFailure(Exception error)
    {
        (string, Action)? offer = OpenElsewhere is null || Taltedex.Core.Artifacts.ArtifactFiles.IsMissing(error)
            ? null
            : ("Open in Default App", () => OpenElsewhere());
        var state = Look.State("\uE9CE", FailureTitle ?? "Couldn’t Open This File",
            Taltedex.Core.Artifacts.ArtifactFiles.FailureText(error, false), ("Try Again", Reload), offer);
        state.Tag = "failure";
        Children.Add(state);
    }

    public override void SetMode(int mode)
    {
        // Choosing the current mode does not re-render.
        if (mode == Mode) return;
        Mode = mode;
        Render();
    }

    void Render()
    {
        _content.Children.Clear();
        // Mode 1 is Source. Non-Markdown text always shows as source, whatever Mode holds.
        if (!_markdown || Mode == 1)
        {
            var source = new TextBlock { Text = _text, FontFamily = Look.Mono, FontSize = 13, TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true, Foreground = Look.Brush("TextFillColorPrimaryBrush") };
            AutomationProperties.SetAutomationId(source, "artifact.text.source");
            _content.Children.Add(source);
            return;
        }

        var (properties, body) = Taltedex.Core.Artifacts.ArtifactLinks.FrontMatter(_text);
        // The table appears only when front matter has entries. Keys size to their widest, values
        // take the rest and wrap.
        if (properties.Count > 0)
        {
            var panel = new Grid { ColumnSpacing = 12, RowSpacing = 4, Padding = new Thickness(12, 10, 12, 10),
                CornerRadius = new CornerRadius(8), Background = Look.Brush("CardBackgroundFillColorSecondaryBrush"), Margin = new Thickness(0, 0, 0, 8) };
            panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (var i = 0; i < properties.Count; i++)
            {
                panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var key = Look.Text(properties[i].Item1, 13, "TextFillColorSecondaryBrush");
                var value = Look.Text(properties[i].Item2, 13);
                Grid.SetRow(key, i);
                Grid.SetRow(value, i);
                Grid.SetColumn(value, 1);
                panel.Children.Add(key);
                panel.Children.Add(value);
            }
            _content.Children.Add(panel);
        }
        // Only the body is rendered; the front matter shows just in the table above.
        MarkdownRenderer.Render(body, _content, null, null, Follow, null);
    }

    /// <summary>A link inside the document goes where its shape says it goes.</summary>
    void Follow(string destination)
    {
        var link = Taltedex.Core.Artifacts.ArtifactLinks.Classify(destination);
        switch (link.Kind)
        {
            case Taltedex.Core.Artifacts.ArtifactLinkKind.Hash:
                ScrollTo(link.Fragment);
                break;
            case Taltedex.Core.Artifacts.ArtifactLinkKind.File:
                // With no LinkOpener set, an artifact link does nothing.
                LinkOpener?.Invoke(link.Target, link.Fragment);
                break;
            case Taltedex.Core.Artifacts.ArtifactLinkKind.External:
                ArtifactActions.OpenOutside(link.Url.AbsoluteUri);
                break;
        }
    }

    /// <summary>Scrolls a heading into view. Returns false when the document has no such heading,
    /// so the caller can say so rather than leaving the reader where they were.</summary>
    public bool ScrollTo(string fragment)
    {
        // Source view has no rendered headings, so there is nothing to scroll to.
        if (!_markdown || Mode == 1) return false;

        // A heading's id is derived, not stored, so both spellings of the same slug have to reach
        // the match — and the same pass that finds the heading must count it, or two "Config"
        // headings would scroll to the first.
        var wanted = Taltedex.Core.Artifacts.ArtifactLinks.HeadingSlug(fragment);
        // Headings come from the body without front matter, the same text Render draws, so their
        // order matches the rendered blocks.
        var headings = Taltedex.Core.Artifacts.ArtifactLinks.Headings(Taltedex.Core.Artifacts.ArtifactLinks.FrontMatter(_text).Item2);
        var target = headings.FindIndex(h => h.Item1 == fragment || h.Item1 == wanted);
        if (target < 0) return false;

        var heading = headings[target].Item2;
        // This counts earlier headings with the same text. If the target is the third "Config"
        // heading, occurrence is 2 and the loop skips the first two matches.
        var occurrence = headings.Take(target).Count(h => h.Item2 == heading);

        var seen = 0;
        foreach (var block in _content.Children.OfType<RichTextBlock>())
            foreach (var paragraph in block.Blocks.OfType<Microsoft.UI.Xaml.Documents.Paragraph>())
            {
                if (Plain(paragraph.Inlines).Trim() != heading) continue;
                if (seen++ != occurrence) continue;
                var rect = paragraph.ContentStart.GetCharacterRect(Microsoft.UI.Xaml.Documents.LogicalDirection.Forward);
                var point = block.TransformToVisual(_content).TransformPoint(new Windows.Foundation.Point(0, rect.Y));
                // Leaves 12 px above the heading, clamped at 0 near the top.
                _scroller.ChangeView(null, Math.Max(0, point.Y - 12), null);
                // LastFragment and the item status change only when a heading was actually
                // reached.
                LastFragment = fragment;
                AutomationProperties.SetItemStatus(this, "#" + fragment);
                return true;
            }
        return false;
    }

    /// <summary>The fragment most recently honoured.</summary>
    public string? LastFragment { get; private set; }

    /// <summary>
    /// Flattens Runs and nested Spans. Other inlines add nothing, so the result can be compared
    /// with the heading text.
    /// </summary>
    static string Plain(Microsoft.UI.Xaml.Documents.InlineCollection inlines)
        => string.Concat(inlines.Select(i => i switch
        {
            Microsoft.UI.Xaml.Documents.Run run => run.Text,
            Microsoft.UI.Xaml.Documents.Span span => Plain(span.Inlines),
            _ => "",
        }));

    /// <summary>
    /// False until the text loads, so no Preview/Source switch appears while loading or after a
    /// failure.
    /// </summary>
    public override bool HasModes => _markdown && IsReady;
}
