/*
 * Builds a WinUI control that shows one chat session's pull request status: a fixed header row
 * sits above a scrolling body that is cleared and rebuilt on every Render. Render asks
 * PullRequestCardModel.Build for a view model from the session, the current status, the focus,
 * per-file draft comment counts and the last refresh time. It then draws one of three views: a
 * single file's interactive diff, the list of check runs, or the main summary. Button handlers,
 * UpdateStatus and the refresh task change the card's mutable fields and then call Render. Actions
 * and review messages are not carried out here; they are handed to the onAction callback as
 * PullRequestActionItem values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Taltedex.Core.Coding;
using Taltedex.Core.Sessions;
using IxdaZo.Features.Kanban;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using Windows.UI;
using static IxdaZo.Features.Kanban.PageKit;

namespace IxdaZo.Features.Coding;

/// <summary>In-chat PR card.</summary>
public sealed class PullRequestCardView : UserControl
{
    /// <summary>
    /// Profile and Id together form the "Profile:Id" key used for every status and refresh-time
    /// lookup in the store.
    /// </summary>
    private readonly SessionSummary _session;
    /// <summary>
    /// Replaced by UpdateStatus, or after a refresh when the store returns a non-null status for
    /// this session's key.
    /// </summary>
    private SessionPRStatus _status;
    private readonly CodingStore _store;
    /// <summary>
    /// Draft inline comments: their per-file counts feed the model, OpenCount controls the Send
    /// Review card, and the Changed event triggers a re-render.
    /// </summary>
    private readonly DiffCommentStore _comments;
    /// <summary>
    /// Receives every action button press and every review send; the card itself only builds the
    /// PullRequestActionItem.
    /// </summary>
    private readonly Action<PullRequestActionItem> _onAction;
    private readonly Action? _onClose;
    /// <summary>
    /// Subpage selector for the check runs list; it only takes effect when the model still has a
    /// Checks row and no diff is open.
    /// </summary>
    private bool _showingChecks;
    /// <summary>
    /// When set, Render shows only this file's diff and ignores _showingChecks.
    /// </summary>
    private PullRequestFileRow? _openDiffFile;
    private readonly Button _backButton;
    /// <summary>
    /// Tells the model which pull request in the chat to centre on; it starts as Lead unless a
    /// focus is passed in, and tapping a sibling row switches it to Item(index).
    /// </summary>
    private PullRequestCardFocus _focus;
    private readonly string? _botName;
    private readonly bool _running;
    private readonly Action? _onOpenRepository;
    /// <summary>
    /// Holds all rendered content; Render clears its children before rebuilding, so no element
    /// survives between renders.
    /// </summary>
    private readonly StackPanel _body = new()
    { Spacing = 10, Padding = new Thickness(16, 8, 16, 20) };
    /// <summary>
    /// Its text changes with the view: the file name, "Checks", "PR #n" or "Pull Request".
    /// </summary>
    private readonly TextBlock _headerTitle = Text("Pull Request", 14, true, null, false);

    public PullRequestCardView(
        SessionSummary session,
        SessionPRStatus status,
        CodingStore store,
        DiffCommentStore comments,
        Action<PullRequestActionItem> onAction,
        Action? onClose = null,
        PullRequestCardFocus? initialFocus = null,
        string? botName = null,
        bool running = false,
        Action? onOpenRepository = null,
        Action? onOpenSession = null)
    {
        // Without an initial focus, the card starts on the Lead pull request.
        _focus = initialFocus ?? new PullRequestCardFocus.Lead();
        _botName = botName;
        _running = running;
        _onOpenRepository = onOpenRepository;
        _session = session;
        _status = status;
        _store = store;
        _comments = comments;
        _onAction = onAction;
        _onClose = onClose;
        AutomationProperties.SetAutomationId(this, "coding.pr-card");

        _backButton = new Button
        {
            Content = new FontIcon { Glyph = "\uE72B", FontSize = 13 },
            Style = PageKit.Style("QuietButtonStyle"),
            Visibility = Visibility.Collapsed,
        };
        AutomationProperties.SetName(_backButton, "Back to Pull Request");
        // Clearing both flags returns to the summary from either subpage.
        _backButton.Click += (_, _) => { _showingChecks = false; _openDiffFile = null; Render(); };

        var refresh = new Button
        {
            Content = new FontIcon { Glyph = "\uE72C", FontSize = 13 },
            Style = PageKit.Style("QuietButtonStyle"),
        };
        AutomationProperties.SetName(refresh, "Refresh Pull Request");
        // The returned task is discarded so the click handler returns at once; the card re-renders
        // when the refresh finishes.
        refresh.Click += (_, _) => _ = RefreshStatusAsync();

        // Three columns: the back button on the left, the title filling the middle, and the button
        // row on the right.
        var header = new Grid
        {
            Padding = new Thickness(10, 8, 10, 6),
            ColumnSpacing = 8,
        };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(_backButton);
        _headerTitle.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(_headerTitle, 1);
        header.Children.Add(_headerTitle);
        var rowsButtons = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 4,
        };
        rowsButtons.Children.Add(refresh);
        // The chat button exists only when an onOpenSession callback is supplied.
        if (onOpenSession != null)
        {
            var chat = new Button
            {
                Content = new FontIcon { Glyph = "\uE8BD", FontSize = 13 },
                Style = PageKit.Style("QuietButtonStyle"),
            };
            AutomationProperties.SetName(chat, "Open Chat");
            chat.Click += (_, _) => onOpenSession();
            rowsButtons.Children.Add(chat);
        }
        // Likewise, the close button exists only when onClose is supplied.
        if (_onClose != null)
        {
            var close = new Button
            {
                Content = new FontIcon { Glyph = "\uE711", FontSize = 13 },
                Style = PageKit.Style("QuietButtonStyle"),
            };
            AutomationProperties.SetName(close, "Close Pull Request Card");
            close.Click += (_, _) => _onClose();
            rowsButtons.Children.Add(close);
        }
        Grid.SetColumn(rowsButtons, 2);
        header.Children.Add(rowsButtons);

        // The header row takes its natural height and the scrolling body takes the remaining
        // space.
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(header);
        // Horizontal scrolling is disabled, so the body is held to the card's width and the
        // wrapping text blocks wrap rather than overflow.
        var scroll = new ScrollViewer
        {
            Content = _body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Disabled,
        };
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);
        Content = root;

        // Subscribes at construction time so that comment changes re-render the card even before
        // Loaded fires.
        _comments.Changed += OnCommentsChanged;
        // The handler is detached on Unloaded and attached again on Loaded, and the card re-renders
        // then to pick up any changes made while it was unloaded.
        Unloaded += (_, _) => _comments.Changed -= OnCommentsChanged;
        Loaded += (_, _) =>
        {
            // Removing the handler before adding it keeps exactly one subscription, including on
            // the first Loaded, which comes after the constructor has already subscribed.
            _comments.Changed -= OnCommentsChanged;
            _comments.Changed += OnCommentsChanged;
            Render();
        };
        // Builds the content once right away, so the control has a body before it is ever loaded.
        Render();
    }

    private void OnCommentsChanged() => Render();

    /// <summary>
    /// Refreshes only this session, passing the two flags through unchanged, then reads the result
    /// back from the store. ConfigureAwait(true) resumes on the captured context, which Render
    /// needs because it touches UI elements.
    /// </summary>
    private async Task RefreshStatusAsync()
    {
        await _store.RefreshPRStatusAsync(
            new[] { (_session.Profile, _session.Id) }, true, true).ConfigureAwait(true);
        var refreshed = _store.StatusFor($"{_session.Profile}:{_session.Id}");
        // A null lookup keeps the previous status, but Render still runs so the refreshed-time
        // text can update.
        if (refreshed != null) _status = refreshed;
        Render();
    }

    /// <summary>
    /// Lets the owner push a new status from outside; the current focus and any open subpage are
    /// kept.
    /// </summary>
    public void UpdateStatus(SessionPRStatus status)
    {
        _status = status;
        Render();
    }

    /// <summary>
    /// Rebuilds the whole body from a fresh model. An open diff wins over the checks subpage. If a
    /// refresh removes the Checks row while _showingChecks is still true, the summary is drawn and
    /// the header's back button is hidden.
    /// </summary>
    public void Render()
    {
        _body.Children.Clear();
        // The file counts and refresh time come from the stores at the moment of each render, so a
        // re-render picks up changed drafts.
        var model = PullRequestCardModel.Build(_session, _status, _focus,
            _comments.CountsByFile(true), _store.RefreshedAt($"{_session.Profile}:{_session.Id}"));

        if (_openDiffFile != null)
        {
            _backButton.Visibility = Visibility.Visible;
            _headerTitle.Text = _openDiffFile.FileName;
            // Turns the stored file row back into a SessionPRFile for the diff view. The view's
            // review callback is wrapped in an AskBotToFixReview action labelled "Send Review".
            var diffView = new InteractiveDiffView(
                new SessionPRFile(
                    _openDiffFile.Path,
                    _openDiffFile.Additions,
                    _openDiffFile.Deletions,
                    _openDiffFile.Binary,
                    _openDiffFile.Patch,
                    _openDiffFile.PatchCut),
                _comments,
                model.BadgeLabel,
                reviewMessage => _onAction(new PullRequestActionItem(
                    PullRequestQuickAction.AskBotToFixReview,
                    "Send Review",
                    false,
                    false,
                    null,
                    null,
                    reviewMessage)));
            _body.Children.Add(diffView);
            // Returning here skips the summary sections entirely.
            return;
        }

        if (_showingChecks && model.Checks != null)
        {
            _backButton.Visibility = Visibility.Visible;
            _headerTitle.Text = "Checks";
            RenderChecksSubpage(model.Checks);
            return;
        }

        _backButton.Visibility = Visibility.Collapsed;
        // For example, a Number of 42 gives "PR #42"; without a number the header reads "Pull
        // Request".
        _headerTitle.Text = model.Number is int num ? $"PR #{num}" : "Pull Request";

        // Title block
        var titleBlock = new StackPanel { Spacing = 6 };
        var pillRow = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 8,
        };
        // The state badge always appears; the verdict and review pills are added only when
        // present.
        pillRow.Children.Add(CodingPipelinePage.BadgePill(model.BadgeLabel, StateColor(model.State)));
        if (model.Verdict != null)
            pillRow.Children.Add(CodingPipelinePage.VerdictPill(model.Verdict));
        if (model.ReviewVerdict != PRReviewVerdict.None)
        {
            pillRow.Children.Add(CodingPipelinePage.BadgePill(
                model.ReviewVerdict.LabelWord(), ReviewColor(model.ReviewVerdict)));
        }
        titleBlock.Children.Add(pillRow);
        titleBlock.Children.Add(Text(model.Title, 17, true, null, true));

        // Blank parts are skipped and the rest are joined with " · ", for example "app · 3 PR
        // comments · 2 inline draft comments". The whole line is omitted when nothing applies.
        var meta = new List<string>();
        if (!string.IsNullOrWhiteSpace(model.Repo)) meta.Add(model.Repo);
        if (!string.IsNullOrWhiteSpace(model.BranchRoute)) meta.Add(model.BranchRoute);
        if (model.CommentsCount > 0) meta.Add($"{model.CommentsCount} PR comments");
        if (_comments.OpenCount > 0) meta.Add($"{_comments.OpenCount} inline draft comments");
        if (meta.Count > 0)
            titleBlock.Children.Add(Text(string.Join(" · ", meta), 12, false, PageKit.Secondary, true));
        if (model.RefreshedText is { } refreshedText)
            titleBlock.Children.Add(Text(refreshedText, 11, false, PageKit.Tertiary, true));
        // While the chat's bot is mid-turn, the card says so: a fix asked for now waits its turn.
        if (_running)
            titleBlock.Children.Add(Text((_botName ?? "The bot") + " is working in this chat.", 12, false, PageKit.Accent, true));

        _body.Children.Add(titleBlock);

        // Unknown
        if (model.UnknownExplanation is { } unknownText)
        {
            var unknownBox = new StackPanel { Spacing = 6 };
            unknownBox.Children.Add(Text(unknownText, 13, false, PageKit.Secondary, true));
            // Retry runs the same refresh as the header button.
            unknownBox.Children.Add(PageKit.Push("Retry Check", () => _ = RefreshStatusAsync(), false));
            // A branch no repository claims is fixed by linking the project's repository.
            if (model.UnknownReason == SessionPRUnknownReason.Unmatched && _onOpenRepository != null)
                unknownBox.Children.Add(PageKit.Push("Link Repository…", _onOpenRepository, false));
            _body.Children.Add(Card(unknownBox, 10));
        }

        // Primary + secondary actions
        if (model.Actions.Count > 0)
        {
            _body.Children.Add(Header("Actions"));
            var actionsBox = new StackPanel { Spacing = 6 };
            var primaryRow = new StackPanel
            {
                Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
                Spacing = 8,
            };
            var secondaryRow = new StackPanel
            {
                Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
                Spacing = 6,
            };
            foreach (var actionItem in model.Actions)
            {
                // Gives each button's closure its own action item.
                var a = actionItem;
                var button = PageKit.Push(a.Label, () => _onAction(a), a.Primary);
                // Only non-primary destructive actions get the critical colour, so a primary
                // destructive button keeps the accent style.
                if (a.Destructive && !a.Primary)
                    button.Foreground = PageKit.Critical;
                // Merge and the review fix always go in the top row, but they take the accent style
                // only when Primary is set.
                bool isPrimary = a.Primary
                    || a.Kind == PullRequestQuickAction.Merge
                    || a.Kind == PullRequestQuickAction.AskBotToFixReview;
                if (isPrimary) primaryRow.Children.Add(button);
                else secondaryRow.Children.Add(button);
            }
            if (primaryRow.Children.Count > 0) actionsBox.Children.Add(primaryRow);
            // The secondary row sits in a horizontal scroll viewer with a hidden scrollbar, so a
            // long row of buttons scrolls instead of widening the card.
            if (secondaryRow.Children.Count > 0)
            {
                actionsBox.Children.Add(new ScrollViewer
                {
                    Content = secondaryRow,
                    HorizontalScrollMode = ScrollMode.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                    VerticalScrollMode = ScrollMode.Disabled,
                });
            }
            _body.Children.Add(actionsBox);
        }

        // Checks
        if (model.Checks is { } checksRow)
        {
            _body.Children.Add(Header("Checks"));
            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(Dot(CheckColor(checksRow.State), 10));
            var sumText = Text(checksRow.Summary, 13, true, null, true);
            Grid.SetColumn(sumText, 1);
            row.Children.Add(sumText);
            // The drill-in button appears only when the model allows it; with four runs it reads
            // "Details (4) ›".
            if (checksRow.CanDrillIn)
            {
                var drill = PageKit.Quiet($"Details ({checksRow.Runs.Count}) ›", () =>
                {
                    _showingChecks = true;
                    Render();
                });
                Grid.SetColumn(drill, 2);
                row.Children.Add(drill);
            }
            _body.Children.Add(Card(row, 10));
        }

        // Changes
        if (model.Files.Count > 0 || model.ChangesLabel != null)
        {
            // With a changes label the header reads "Changes · " followed by that label. The
            // section also shows when the label is set but the file list is empty.
            _body.Children.Add(Header(
                model.ChangesLabel != null ? "Changes · " + model.ChangesLabel : "Changes"));
            var filesBox = new StackPanel { Spacing = 4 };
            foreach (var f in model.Files)
                filesBox.Children.Add(FileRowControl(f));
            // Shows the model's text for files that are not listed.
            if (model.MoreFilesWords != null)
                filesBox.Children.Add(Text(model.MoreFilesWords, 12, false, PageKit.Secondary, true));
            _body.Children.Add(filesBox);
        }

        // Send Review
        if (_comments.OpenCount > 0)
        {
            var reviewRow = new Grid { ColumnSpacing = 8 };
            reviewRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            reviewRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // One draft gives "1 inline review comment ready"; three give "3 inline review
            // comments ready".
            reviewRow.Children.Add(Text(
                $"{_comments.OpenCount} inline review {(_comments.OpenCount == 1 ? "comment" : "comments")} ready",
                13, true, null, true));
            var sendReview = PageKit.Push("Send Review to Bot", () =>
            {
                // The message is formatted at click time, so it includes the drafts open at that
                // moment, along with the badge label from this render's model.
                var reviewMessage = _comments.FormatReviewMessage(model.BadgeLabel, null);
                _onAction(new PullRequestActionItem(
                    PullRequestQuickAction.AskBotToFixReview,
                    "Send Review to Bot",
                    false,
                    false,
                    null,
                    null,
                    reviewMessage));
            }, true);
            Grid.SetColumn(sendReview, 1);
            reviewRow.Children.Add(sendReview);
            _body.Children.Add(Card(reviewRow, 10));
        }

        // Also in This Chat (siblings)
        if (model.Others.Count > 0)
        {
            _body.Children.Add(Header("Also in This Chat"));
            foreach (var s in model.Others)
            {
                // The index is copied into a local so each tap handler focuses its own sibling.
                var idx = s.Index;
                var row = new Grid { ColumnSpacing = 8 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // Falls back to the badge label when the sibling has no title.
                row.Children.Add(Text(s.Title ?? s.Label, 13, false, null, false));
                var pill = CodingPipelinePage.BadgePill(s.Label, StateColor(s.State));
                Grid.SetColumn(pill, 1);
                row.Children.Add(pill);
                var card = Card(row, 8);
                card.Tapped += (_, _) =>
                {
                    _focus = new PullRequestCardFocus.Item(idx);
                    Render();
                };
                _body.Children.Add(card);
            }
        }
    }

    /// <summary>
    /// Builds a card for one changed file. The Diff button and the card tap both open the diff, and
    /// both are wired only when CanOpenDiff is true. A PatchCut body that cannot be opened shows
    /// "Too large" instead; any other case shows just the stats.
    /// </summary>
    private FrameworkElement FileRowControl(PullRequestFileRow file)
    {
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var info = new StackPanel { Spacing = 1 };
        var nameRow = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 6,
        };
        nameRow.Children.Add(Text(file.FileName, 13, true, null, false));
        // The notes badge appears only when the file has draft comments, for example "2 notes".
        if (file.CommentCount > 0)
        {
            nameRow.Children.Add(CodingPipelinePage.BadgePill(
                $"{file.CommentCount} notes", PageKit.Blue));
        }
        info.Children.Add(nameRow);
        // The directory line is omitted when the file sits at the root, or whenever Directory is
        // empty.
        if (!string.IsNullOrEmpty(file.Directory))
            info.Children.Add(Text(file.Directory, 11, false, PageKit.Secondary, false));
        grid.Children.Add(info);

        var right = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        right.Children.Add(Text(file.StatsLabel, 12, false, PageKit.Secondary, false));
        if (file.CanOpenDiff)
        {
            var diffBtn = PageKit.Quiet("Diff ›", () =>
            {
                _openDiffFile = file;
                Render();
            });
            right.Children.Add(diffBtn);
        }
        else if (file.BodyKind == PullRequestFileBodyKind.PatchCut)
            right.Children.Add(Text("Too large", 11, false, PageKit.Tertiary, false));
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);

        var card = Card(grid, 8);
        if (file.CanOpenDiff)
        {
            card.Tapped += (_, _) =>
            {
                _openDiffFile = file;
                Render();
            };
        }
        return card;
    }

    /// <summary>
    /// Draws one card per check run under the checks summary. An Open button is added only when the
    /// run's URL is non-empty and parses as an absolute URI; the launcher call's result is not
    /// awaited.
    /// </summary>
    private void RenderChecksSubpage(PullRequestChecksRow checks)
    {
        _body.Children.Add(Text(checks.Summary, 15, true, null, true));
        foreach (var run in checks.Runs)
        {
            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(Dot(CheckColor(run.State), 8));
            var info = new StackPanel { Spacing = 2 };
            info.Children.Add(Text(run.Name, 13, true, null, true));
            if (!string.IsNullOrWhiteSpace(run.Summary))
                info.Children.Add(Text(run.Summary, 12, false, PageKit.Secondary, true));
            Grid.SetColumn(info, 1);
            row.Children.Add(info);
            if (run.Url is { Length: > 0 } urlStr && Uri.TryCreate(urlStr, UriKind.Absolute, out var uri))
            {
                var open = PageKit.Quiet("Open", () => Launcher.LaunchUriAsync(uri));
                Grid.SetColumn(open, 2);
                row.Children.Add(open);
            }
            _body.Children.Add(Card(row, 8));
        }
    }

    /// <summary>
    /// Any state not listed here falls through to orange.
    /// </summary>
    private static Color StateColor(SessionPRState state) => state switch
    {
        SessionPRState.Open => PageKit.Green,
        SessionPRState.Merged => PageKit.Rgb(175, 82, 222),
        SessionPRState.Closed => PageKit.Red,
        SessionPRState.Unknown => PageKit.Rgb(142, 142, 147),
        _ => PageKit.Orange,
    };

    /// <summary>
    /// Every check state other than Passed or Failed is drawn blue.
    /// </summary>
    private static Color CheckColor(SessionPRCheckState state) => state switch
    {
        SessionPRCheckState.Passed => PageKit.Green,
        SessionPRCheckState.Failed => PageKit.Red,
        _ => PageKit.Blue,
    };

    /// <summary>
    /// None, and any other verdict, use the same Rgb value that StateColor uses for Unknown.
    /// </summary>
    private static Color ReviewColor(PRReviewVerdict verdict) => verdict switch
    {
        PRReviewVerdict.Approved => PageKit.Green,
        PRReviewVerdict.ChangesRequested => PageKit.Red,
        PRReviewVerdict.Commented => PageKit.Orange,
        _ => PageKit.Rgb(142, 142, 147),
    };
}
