/*
 * Builds and drives a paged card that shows one clarifying question at a time and keeps each
 * page's staged answer in an immutable draft record, reporting changes through callbacks the host
 * assigns. The constructor builds a header (progress segments, step text, minimise and skip), a
 * capped scroll area holding the current page, and a foot row with Back, Explain first and the
 * primary button, then renders the draft's page. User actions go through SetStage or Go, which
 * replace Draft with a copied record, redraw the page or only the foot, and raise OnDraftChanged.
 * A single pick on a non-final single-select page starts a short timer that calls Go(1) only if
 * page, minimised flag and sending state are unchanged when it fires. The host reads Answers to
 * send and sets Sending to lock every control while a send runs.
 */
using Taltedex.Core.Chat;
using Taltedex.Core.Questions;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;

namespace IxdaZo.Features.Questions;

/// <summary>Inline question dock — one question per page, paged. Stages choice and
/// typed answers, advances automatically after a single pick on an upper page, and hands
/// back an ordered answer list. The last page's primary button sends; earlier pages show
/// Next. Back restores that page's staged answers.</summary>
internal sealed class QuestionDock
{
    /// <summary>Shared method-selection answer.</summary>
    public const string ExplainFirstAnswer =
        "Please explain the context and options in chat first before asking me to choose.";

    /// <summary>Largest scroll share of the viewport for very long question text.</summary>
    public const double MaxViewportFraction = 0.62;

    /// <summary>
    /// Scroll cap used whenever no usable viewport height is known, including before
    /// SetViewportHeight is first called.
    /// </summary>
    private const double FallbackMaxScrollHeight = 420d;
    /// <summary>
    /// Floor for the scroll cap, so a short window still leaves this much room for the question.
    /// </summary>
    private const double MinScrollHeight = 120d;

    /// <summary>Caller-owned dispatcher queue.</summary>
    private readonly DispatcherQueue _ui;

    private readonly ScrollViewer _scroll;
    private readonly Button _skip;
    private readonly Button _minimize;
    private readonly Button _back;
    private readonly Button _explain;
    private readonly Button _primary;
    private readonly Grid _foot;
    /// <summary>
    /// Holds the current page's StackPanel; RenderPage swaps its Content rather than rebuilding the
    /// header or foot.
    /// </summary>
    private readonly ContentControl _page = new()
    { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private readonly TextBlock _step = new()
    {
        FontSize = 12.5,
        FontWeight = FontWeights.SemiBold,
        VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly StackPanel _bars = new()
    { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Pending auto-advance timer, null when none is scheduled; cleared by CancelAdvance and by its
    /// own tick.
    /// </summary>
    private DispatcherQueueTimer? _advance;

    /// <summary>
    /// Answer box of the page last rendered, or null when that page shows choices without the
    /// free-text field open. IsTyping, TakeKeys and Go read it.
    /// </summary>
    private TextBox? _field;
    /// <summary>
    /// Backing field for Sending; the setter re-renders so every control picks up the lock.
    /// </summary>
    private DockSending _sending;
    /// <summary>
    /// Zero means unknown, which makes UpdateScrollCap fall back to the fixed cap.
    /// </summary>
    private double _viewportHeight;

    /// <summary>Called on Send.</summary>
    public Action<QuestionDock>? OnSend;
    /// <summary>Reject the whole prompt: blank answers, tell Taltedex to skip.</summary>
    public Action<QuestionDock>? OnSkip;
    /// <summary>Keep the answers: minimise to "Questions waiting" instead of dismissing.</summary>
    public Action<QuestionDock>? OnMinimize;
    /// <summary>Answer with posted marker text.</summary>
    public Action<QuestionDock>? OnExplain;
    /// <summary>Draft survival: any change (page, typing, pick, minimise) is reported here.</summary>
    public Action<QuestionDock>? OnDraftChanged;

    public ClarifyPrompt Prompt { get; }
    public ClarifyDraft Draft { get; private set; }
    public Border View { get; }
    public bool Later { get; }
    /// <summary>
    /// Clamps the stored page into range, so a draft whose page is past the end shows the last
    /// question; for example Page 5 with three questions shows index 2.
    /// </summary>
    private ClarifyQuestion Current => Prompt.Questions[Math.Clamp(Draft.Page, 0, Prompt.Questions.Count - 1)];
    /// <summary>
    /// Uses &gt;=, so a page index past the end also counts as last and shows Send.
    /// </summary>
    private bool IsLastPage => Draft.Page >= Prompt.Questions.Count - 1;

    public QuestionDock(ClarifyPrompt prompt, ClarifyDraft draft, DispatcherQueue ui, bool later = false)
    {
        Prompt = prompt;
        Draft = draft;
        _ui = ui;
        Later = later;
        var count = prompt.Questions.Count;

        // Cancel when later is set; otherwise Skip All for several questions and Skip for one.
        _skip = new Button
        {
            Content = later ? "Cancel" : count > 1 ? "Skip All" : "Skip",
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Foreground = QuestionUi.Brush("AccentTextFillColorPrimaryBrush"),
            Padding = new Thickness(12, 6, 4, 6),
        };
        // The spoken name spells out skipping all only for multi-question, non-later cards; other
        // cases are read from the button text.
        if (count > 1 && !later)
        {
            AutomationProperties.SetName(_skip, "Skip All Questions");
        }
        _skip.Click += (_, _) => OnSkip?.Invoke(this);

        _minimize = new Button
        {
            Content = new FontIcon { Glyph = "\uE70D", FontSize = 13 },
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Foreground = QuestionUi.Brush("AccentTextFillColorPrimaryBrush"),
            Padding = new Thickness(10, 8, 10, 8),
        };
        AutomationProperties.SetName(_minimize, "Minimize question");
        AutomationProperties.SetHelpText(_minimize, "Keeps your answers so you can read the conversation.");
        ToolTipService.SetToolTip(_minimize, "Minimize question");
        // Stops a pending auto-advance first, so the card does not page forward while minimised.
        _minimize.Click += (_, _) =>
        {
            CancelAdvance();
            OnMinimize?.Invoke(this);
        };

        // Star column for the progress segments and step text; the auto column keeps minimise and
        // skip at the right edge.
        var head = new Grid { MinHeight = 36 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var progress = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        progress.Children.Add(_bars);
        progress.Children.Add(_step);
        head.Children.Add(progress);
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        actions.Children.Add(_minimize);
        actions.Children.Add(_skip);
        Grid.SetColumn(actions, 1);
        head.Children.Add(actions);

        _back = new Button
        {
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Foreground = QuestionUi.Brush("AccentTextFillColorPrimaryBrush"),
            Padding = new Thickness(0, 6, 12, 6),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var backContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        backContent.Children.Add(new FontIcon { Glyph = "\uE76B", FontSize = 12 });
        backContent.Children.Add(new TextBlock { Text = "Back" });
        _back.Content = backContent;
        // Go clamps at the first page, so Back there does nothing; UpdateFoot also hides it on
        // page 0.
        _back.Click += (_, _) => Go(-1);

        _explain = new Button
        {
            Content = "Explain first",
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Foreground = QuestionUi.Brush("AccentTextFillColorPrimaryBrush"),
            Padding = new Thickness(0, 6, 12, 6),
            FontSize = 14,
            FontWeight = FontWeights.Medium,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetAutomationId(_explain, "question.explain");
        AutomationProperties.SetName(_explain, "Explain first");
        AutomationProperties.SetHelpText(_explain, "Asks for the context in chat before choosing.");
        _explain.Click += (_, _) => OnExplain?.Invoke(this);

        _primary = new Button
        {
            Style = QuestionUi.Res<Style>("AccentButtonStyle"),
            CornerRadius = new CornerRadius(18),
            MinWidth = 96,
            MinHeight = 36,
            Padding = new Thickness(22, 6, 22, 6),
            FontWeight = FontWeights.SemiBold,
        };
        // PrimaryTapped decides between Next and Send from the current page.
        _primary.Click += (_, _) => PrimaryTapped();

        // Back and Explain first share the left column; Back shows only after page 0 and Explain
        // first only on page 0, so they never both show.
        _foot = new Grid { Margin = new Thickness(0, 14, 0, 0) };
        _foot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _foot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _foot.Children.Add(_back);
        _foot.Children.Add(_explain);
        Grid.SetColumn(_primary, 1);
        _foot.Children.Add(_primary);

        // Starts at the fallback cap; UpdateScrollCap replaces it once a viewport height is known.
        _scroll = new ScrollViewer
        {
            Content = _page,
            MaxHeight = FallbackMaxScrollHeight,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };

        var body = new StackPanel();
        body.Children.Add(head);
        body.Children.Add(_scroll);
        body.Children.Add(_foot);
        View = new Border
        {
            Child = body,
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(16, 6, 16, 12),
            Background = QuestionUi.Brush("SolidBackgroundFillColorTertiaryBrush"),
            BorderBrush = QuestionUi.Brush("CardStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(1),
        };
        // Set once from the starting page; later page changes update only the step text's
        // accessible name.
        AutomationProperties.SetName(View, count > 1 ? $"Questions, {draft.Page + 1} of {count}" : "Question");
        // PreviewKeyDown on the outer border sees Escape before inner controls handle it, so OnKey
        // catches it from any child.
        View.PreviewKeyDown += OnKey;
        // Runs last because RenderPage and UpdateFoot touch every control assigned above.
        RenderPage();
    }

    /// <summary>Re-cap the question scroll from the host viewport height.</summary>
    public void SetViewportHeight(double viewportHeight)
    {
        // Non-finite, zero or negative heights are stored as 0; for example NaN gives 0 and the
        // cap falls back to 420.
        _viewportHeight = double.IsFinite(viewportHeight) && viewportHeight > 0
            ? viewportHeight
            : 0;
        UpdateScrollCap();
    }

    /// <summary>Stage <see cref="ExplainFirstAnswer"/> and return to the first page.</summary>
    public void StageExplainFirst()
    {
        // With no questions there is no first page to stage into, so nothing changes.
        if (Prompt.Questions.Count == 0)
        {
            return;
        }

        CancelAdvance();
        var first = Prompt.Questions[0];
        // The stage carries no picked choices and the marker text as its typed draft.
        var staged = new ClarifyStage([], ExplainFirstAnswer, true);
        // Replaces the whole stage map with only the first question's stage, dropping answers
        // staged on other pages. Unlike SetStage, this does not raise OnDraftChanged.
        Draft = Draft with
        {
            Page = 0,
            Stages = new Dictionary<string, ClarifyStage> { [first.Qid] = staged },
        };
        RenderPage();
    }

    public DockSending Sending
    {
        get => _sending;
        // Every change re-renders so choice rows, fields and buttons pick up the enabled state.
        set { _sending = value; RenderPage(); }
    }

    /// <summary>Whether focus is in this dock's answer field.</summary>
    public bool IsTyping => _field is { FocusState: not FocusState.Unfocused };

    /// <summary>
    /// Missing stages read as ClarifyStage.Empty, so callers never handle null.
    /// </summary>
    private ClarifyStage Stage(string qid) =>
        Draft.Stages.GetValueOrDefault(qid) ?? ClarifyStage.Empty;

    /// <summary>Ordered (qid, answer) list, question order, null where unanswered.</summary>
    public IReadOnlyList<(string Qid, string? Answer)> Answers =>
        Prompt.Questions.Select(q => (q.Qid, ClarifyStaging.StagedAnswer(q, Stage(q.Qid)))).ToList();

    /// <summary>
    /// Rebuilds Answers on every read; UpdateFoot, PrimaryTapped, ReturnPressed and ShowsExplain
    /// all depend on this count.
    /// </summary>
    public int AnsweredCount => Answers.Count(a => a.Answer != null);

    /// <summary>
    /// True only for a non-final, single-select page with choices; with three questions, indexes 0
    /// and 1 can qualify and index 2 never does.
    /// </summary>
    private bool AdvancesOnPick(int index) =>
        index >= 0 && index < Prompt.Questions.Count - 1
        && Prompt.Questions[index] is { MultiSelect: false, Choices.Count: > 0 };

    /// <summary>Full-auto upper page: nothing to type or confirm — hide the foot row.</summary>
    public bool FootHidden
    {
        get
        {
            // Only the first page can hide the foot, and only when it advances on a pick.
            if (Draft.Page != 0 || !AdvancesOnPick(0))
            {
                return false;
            }
            var q = Prompt.Questions[0];
            var stage = Stage(q.Qid);
            // Hidden while nothing is staged and the free-text field is closed; once a pick or
            // text exists the foot returns, so Next and Explain first become reachable.
            return !stage.Other && ClarifyStaging.StagedAnswer(q, stage) == null;
        }
    }

    /// <summary>Keep-answers minimise toggle (mini-card toolbar) — host persists drafts.</summary>
    public void SetMinimized(bool minimized)
    {
        // Records the flag without re-rendering; the host persists it through OnDraftChanged, and
        // the advance tick refuses to page while it is set.
        Draft = Draft with { Minimized = minimized };
        OnDraftChanged?.Invoke(this);
    }

    /// <summary>Fold answers replayed from chat transcript history into questions not yet
    /// staged, asking <see cref="ClarifyStaging.Replay"/> for each. Returns whether
    /// anything folded in.</summary>
    public bool MergeReplayed(IReadOnlyDictionary<string, string> locked)
    {
        // Works on a copy, so Draft is replaced only when something folds in.
        var stages = Draft.Stages.ToDictionary(kv => kv.Key, kv => kv.Value);
        var changed = false;
        foreach (var q in Prompt.Questions)
        {
            // Questions that already have a local stage keep it; replay never overwrites them.
            if (stages.ContainsKey(q.Qid))
            {
                continue;
            }
            // When the transcript has no entry for this question, replayed is false and text is
            // null; Replay decides from both whether a stage results.
            var replayed = locked.TryGetValue(q.Qid, out var text);
            var restaged = ClarifyStaging.Replay(q, replayed, text);
            if (restaged != null)
            {
                stages[q.Qid] = restaged;
                changed = true;
            }
        }
        // Nothing folded: draft and view stay untouched. Neither path raises OnDraftChanged.
        if (!changed)
        {
            return false;
        }
        Draft = Draft with { Stages = stages };
        RenderPage();
        return true;
    }

    /// <summary>Hand keyboard focus to the answer field; without one, to the primary
    /// button when it is usable, else to Skip.</summary>
    public void TakeKeys() => _ui.TryEnqueue(DispatcherQueuePriority.Low, () =>
    {
        // Queued at low priority so it runs after the current UI-thread work, such as a RenderPage
        // that replaces _field.
        if (_field != null)
        {
            _field.Focus(FocusState.Programmatic);
        }
        else
        {
            (_foot.Visibility is Visibility.Visible && _primary.Visibility is Visibility.Visible && _primary.IsEnabled ? _primary : _skip)
                .Focus(FocusState.Programmatic);
        }
    });

    /// <summary>Draw the current page (question, per-type answer area) and refresh the
    /// chrome. The staging survives Back/Next — switching pages only re-renders.</summary>
    private void RenderPage()
    {
        var q = Current;
        var n = Prompt.Questions.Count;
        var stage = Stage(q.Qid);
        // Any Sending value other than Idle disables every input on the page.
        var locked = Sending != DockSending.Idle;
        // Read before _field is replaced, so the new box can take focus back at the end.
        var typing = IsTyping;

        var stack = new StackPanel();
        var prompt = new TextBlock
        {
            Text = q.Question,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
        };
        stack.Children.Add(prompt);
        if (q.MultiSelect)
        {
            var hint = QuestionUi.Text("Choose any that apply.", 12, "TextFillColorSecondaryBrush");
            hint.Margin = new Thickness(0, 4, 0, 0);
            stack.Children.Add(hint);
        }
        // Cleared first; only the branches that build a text box set it again.
        _field = null;
        // A verification-code prompt gets a one-time-code text box.
        var vision = VerificationCodePrompt.AsksForCode(q.Question);
        // Choice pages list rows split by hairlines, then either the open free-text field or a
        // Something else button that opens it.
        if (q.Choices is { Count: > 0 } choices)
        {
            var list = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            foreach (var c in choices)
            {
                list.Children.Add(Hairline());
                list.Children.Add(ChoiceRow(q, c, stage.Choices.Contains(c), locked));
            }
            list.Children.Add(Hairline());
            if (stage.Other)
            {
                var field = Field(vision ? "Verification code" : "Type an answer or ask a question…", stage.Draft, locked, oneTimeCode: vision);
                field.Margin = new Thickness(0, 8, 0, 0);
                // Typing updates only the stage's text and refreshes the foot without
                // re-rendering, so the box keeps its caret while Send may become enabled.
                field.TextChanged += (_, _) =>
                    SetStage(q.Qid, Stage(q.Qid) with { Draft = field.Text }, rerender: false);
                list.Children.Add(field);
                _field = field;
            }
            else
            {
                var other = new Button
                {
                    Content = QuestionUi.Text("Something else…", 14, "TextFillColorSecondaryBrush"),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Background = new SolidColorBrush(Colors.Transparent),
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(34, 12, 0, 12),
                    IsEnabled = !locked,
                };
                other.Click += (_, _) =>
                {
                    // Stops a pending auto-advance so the page stays put while the user starts
                    // typing.
                    CancelAdvance();
                    // Re-renders with the other field open, which sets _field to the new box
                    // before the focus call below.
                    SetStage(q.Qid, ClarifyStaging.OpenOther(q, Stage(q.Qid)), rerender: true);
                    _field?.Focus(FocusState.Programmatic);
                };
                list.Children.Add(other);
            }
            stack.Children.Add(list);
        }
        else
        {
            // Pages without choices always show a text box, growing from one line to a few before
            // scrolling.
            var field = Field(vision ? "Verification code" : "Type your answer…", stage.Draft, locked, oneTimeCode: vision);
            field.Margin = new Thickness(0, 14, 0, 0);
            field.MinHeight = 44;
            field.MaxHeight = 132;
            field.TextChanged += (_, _) =>
                SetStage(q.Qid, Stage(q.Qid) with { Draft = field.Text }, rerender: false);
            stack.Children.Add(field);
            _field = field;
        }
        _page.Content = stack;

        // Segments are rebuilt on every render so the accented one follows the page.
        _bars.Children.Clear();
        // Step segments only for the middle band; step text covers 7+ questions.
        var step = n >= 2 && n <= 6;
        // Four questions on page 2 show four segments with the second accented and "2 of 4"; eight
        // questions show no segments and "Question 2 of 8"; one question shows "Question".
        if (step)
        {
            for (var i = 0; i < n; i++)
            {
                _bars.Children.Add(new Border
                {
                    Width = 16,
                    Height = 4,
                    CornerRadius = new CornerRadius(2),
                    Background = QuestionUi.Brush(
                        i == Draft.Page ? "AccentFillColorDefaultBrush" : "ControlStrongFillColorDisabledBrush"),
                });
            }
        }
        _bars.Visibility = step ? Visibility.Visible : Visibility.Collapsed;
        _step.Text = n <= 1
            ? "Question"
            : step ? $"{Draft.Page + 1} of {n}" : $"Question {Draft.Page + 1} of {n}";
        _step.Foreground = QuestionUi.Brush("TextFillColorSecondaryBrush");
        // Screen readers always get the full "Question x of n" form even when the visible text is
        // shorter.
        AutomationProperties.SetName(_step, n <= 1 ? "Question" : $"Question {Draft.Page + 1} of {n}");
        _skip.IsEnabled = !locked;
        _minimize.IsEnabled = !locked;
        // UpdateFoot also reruns the scroll cap, since foot visibility may have changed.
        UpdateFoot();

        // Keep typing alive across in-dock re-renders.
        if (typing && _field != null)
        {
            // The old box was discarded above, so without this a re-render during typing would
            // drop keyboard focus.
            _field.Focus(FocusState.Programmatic);
        }
    }

    private void UpdateFoot()
    {
        var locked = Sending != DockSending.Idle;
        _back.Visibility = Draft.Page > 0 ? Visibility.Visible : Visibility.Collapsed;
        _back.IsEnabled = !locked;
        // Last page: Send needs at least one answer and reads Sending while Sending is Send.
        // Earlier pages: Next stays enabled unless locked, so unanswered pages can be passed.
        if (IsLastPage)
        {
            _primary.Content = Sending == DockSending.Send ? "Sending…" : "Send";
            _primary.IsEnabled = !locked && AnsweredCount > 0;
        }
        else
        {
            _primary.Content = "Next";
            _primary.IsEnabled = !locked;
        }
        // Foot visibility is set before UpdateScrollCap reads it.
        _foot.Visibility = FootHidden ? Visibility.Collapsed : Visibility.Visible;
        _explain.Visibility = ShowsExplain ? Visibility.Visible : Visibility.Collapsed;
        _explain.IsEnabled = !locked;
        UpdateScrollCap();
    }

    /// <summary>Explain first only where a method pick exists; never on an auto-advance page.</summary>
    public bool ShowsExplain =>
        !Later && Draft.Page == 0 && !FootHidden
        && Prompt.Questions.Count > 0 && Prompt.Questions[0] is { Choices.Count: > 0 } first
        && !VerificationCodePrompt.AsksForCode(first.Question)
        && (Prompt.Questions.Count == 1 || AnsweredCount == 0);

    /// <summary>Cap the question scroll without starving footer or answer area; re-run on
    /// window resize and footer visibility change.</summary>
    private void UpdateScrollCap()
    {
        if (_viewportHeight <= 0)
        {
            _scroll.MaxHeight = FallbackMaxScrollHeight;
            return;
        }

        // A visible foot reserves 112 from the cap, a hidden one 60. Viewport 800 gives round(496)
        // minus 112, so 384; viewport 200 gives 124 minus 112, raised to the 120 floor.
        var footRow = _foot.Visibility == Visibility.Visible ? 112d : 60d;
        var viewportCap = Math.Round(_viewportHeight * MaxViewportFraction);
        _scroll.MaxHeight = Math.Max(MinScrollHeight, viewportCap - footRow);
    }

    /// <summary>Shared radio/checkbox row. A picked row shows a check mark; a tap toggles
    /// the pick, and a single pick on an upper page schedules the advance.</summary>
    private FrameworkElement ChoiceRow(ClarifyQuestion q, string choice, bool picked, bool locked)
    {
        // Three columns: the mark, the label, and an optional Recommended badge.
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var mark = new Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(q.MultiSelect ? 6 : 11),
            VerticalAlignment = VerticalAlignment.Top,
            BorderThickness = new Thickness(picked ? 0 : 1.5),
            BorderBrush = QuestionUi.Brush("ControlStrongStrokeColorDefaultBrush"),
            Background = picked
                ? QuestionUi.Brush("AccentFillColorDefaultBrush")
                : new SolidColorBrush(Colors.Transparent),
            Margin = new Thickness(0, 1, 0, 0),
        };
        if (picked)
        {
            mark.Child = new FontIcon
            {
                Glyph = "\uE73E",
                FontSize = 12,
                Foreground = QuestionUi.Brush("TextOnAccentFillColorPrimaryBrush"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
        }
        row.Children.Add(mark);
        // The label shows the bare choice text, while the badge test reads the raw choice.
        var label = QuestionUi.Text(ClarifyText.BareChoice(choice), 14, "TextFillColorPrimaryBrush");
        Grid.SetColumn(label, 1);
        row.Children.Add(label);
        if (ClarifyText.IsRecommended(choice))
        {
            var badge = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(6, 1, 6, 2),
                VerticalAlignment = VerticalAlignment.Top,
                Background = QuestionUi.Brush("SubtleFillColorSecondaryBrush"),
                Child = QuestionUi.Text("Recommended", 11, "AccentTextFillColorPrimaryBrush", semibold: true),
            };
            Grid.SetColumn(badge, 2);
            row.Children.Add(badge);
        }
        var button = new Button
        {
            Content = row,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0, 11, 0, 11),
            IsEnabled = !locked,
            MinHeight = 44,
        };
        // Picked rows add ", selected" to the spoken name, since the check mark is only visual.
        AutomationProperties.SetName(
            button, ClarifyText.BareChoice(choice) + (picked ? ", selected" : ""));
        if (q.MultiSelect)
        {
            AutomationProperties.SetHelpText(button, "Choose any that apply.");
        }
        button.Click += (_, _) =>
        {
            // Toggle works from the latest staged value rather than the picked flag captured at
            // render time.
            SetStage(q.Qid, ClarifyStaging.Toggle(q, Stage(q.Qid), choice), rerender: true);
            // Passes the current page so the tick can tell whether the user moved on before it
            // fired.
            if (!q.MultiSelect && !IsLastPage)
            {
                ScheduleAdvance(Draft.Page);
            }
        };
        return button;
    }

    private static Border Hairline() => new()
    { Height = 1, Background = QuestionUi.Brush("DividerStrokeColorDefaultBrush") };

    /// <summary>Free-text answer box; Enter goes to the next page or sends. A
    /// verification-code variant is single-line and takes a numeric input scope.</summary>
    private TextBox Field(string placeholder, string text, bool locked, bool oneTimeCode)
    {
        // AcceptsReturn is off so Enter never inserts a newline; the KeyDown handler turns it into
        // Next or Send.
        var field = new TextBox
        {
            PlaceholderText = placeholder,
            Text = text,
            TextWrapping = oneTimeCode ? TextWrapping.NoWrap : TextWrapping.Wrap,
            AcceptsReturn = false,
            IsEnabled = !locked,
            IsSpellCheckEnabled = !oneTimeCode,
            IsTextPredictionEnabled = !oneTimeCode,
        };
        if (oneTimeCode)
        {
            // NumericPin asks touch keyboards for a digit pad.
            var scope = new InputScope();
            scope.Names.Add(new InputScopeName(InputScopeNameValue.NumericPin));
            field.InputScope = scope;
        }
        field.KeyDown += (_, e) =>
        {
            if (e.Key != VirtualKey.Enter)
            {
                return;
            }
            // Marked handled so Enter does not reach other handlers.
            e.Handled = true;
            ReturnPressed();
        };
        return field;
    }

    /// <summary>Esc = Skip all — question cards only, never normal typing/chat.</summary>
    private void OnKey(object sender, KeyRoutedEventArgs e)
    {
        // Ignored while sending, so Escape cannot skip mid-send.
        if (e.Key != VirtualKey.Escape || Sending != DockSending.Idle)
        {
            return;
        }
        e.Handled = true;
        // The first Escape in a field only moves focus to Skip; a second Escape then skips,
        // because IsTyping is false by then.
        if (IsTyping)
        {
            _skip.Focus(FocusState.Programmatic);
            return;
        }
        OnSkip?.Invoke(this);
    }

    /// <summary>Stage an answer and report the draft upward (draft survival); a re-render
    /// redraws choice state, otherwise only the foot refreshes.</summary>
    private void SetStage(string qid, ClarifyStage stage, bool rerender)
    {
        // Copies then replaces; Draft's stage map is never changed in place.
        var stages = Draft.Stages.ToDictionary(kv => kv.Key, kv => kv.Value);
        stages[qid] = stage;
        Draft = Draft with { Stages = stages };
        // Choice changes redraw the page; typing takes the foot-only path so the text box
        // survives.
        if (rerender)
        {
            RenderPage();
        }
        else
        {
            UpdateFoot();
        }
        // Raised after the view is updated, so the host sees a draft matching the screen.
        OnDraftChanged?.Invoke(this);
    }

    private void Go(int by)
    {
        CancelAdvance();
        // Go(1) on the last page or Go(-1) on the first clamps to the same page and returns
        // without rendering or raising OnDraftChanged.
        var page = Math.Clamp(Draft.Page + by, 0, Prompt.Questions.Count - 1);
        if (page == Draft.Page)
        {
            return;
        }
        // Read before RenderPage discards the old field.
        var typing = IsTyping;
        Draft = Draft with { Page = page };
        RenderPage();
        OnDraftChanged?.Invoke(this);
        // Someone typing lands straight in the new page's field; otherwise TakeKeys picks a focus
        // target after the render.
        if (typing && _field != null)
        {
            _field.Focus(FocusState.Programmatic);
        }
        else
        {
            TakeKeys();
        }
    }

    /// <summary>Next, or Send on the review page.</summary>
    private void PrimaryTapped()
    {
        // Taps are ignored while a send is in progress.
        if (Sending != DockSending.Idle)
        {
            return;
        }
        if (!IsLastPage)
        {
            Go(1);
            return;
        }
        // Send needs at least one answer, matching the Send button's enabled rule.
        if (AnsweredCount > 0)
        {
            OnSend?.Invoke(this);
        }
    }

    /// <summary>Enter in a field: Next, or Send on the last page.</summary>
    private void ReturnPressed()
    {
        // Enter on an earlier page moves forward.
        if (!IsLastPage)
        {
            Go(1);
            return;
        }
        if (Sending == DockSending.Idle && AnsweredCount > 0)
        {
            OnSend?.Invoke(this);
        }
    }

    private void ScheduleAdvance(int fromPage)
    {
        CancelAdvance();
        // Created from the host's dispatcher queue, so Tick runs on the UI thread.
        _advance = _ui.CreateTimer();
        // One-shot 220 ms delay; the re-rendered pick stays on screen that long before the page
        // turns.
        _advance.Interval = TimeSpan.FromMilliseconds(220);
        _advance.IsRepeating = false;
        _advance.Tick += (_, _) =>
        {
            // Cleared first, so the CancelAdvance inside Go finds nothing to stop.
            _advance = null;
            // If the user pressed Back at 100 ms, the page no longer matches fromPage and the tick
            // does nothing; minimising or sending blocks it too.
            if (Draft.Page == fromPage && !Draft.Minimized && Sending == DockSending.Idle)
            {
                Go(1);
            }
        };
        _advance.Start();
    }

    /// <summary>Cancel the pending advance (host dismissal) without tearing down the view.</summary>
    public void Stop() => CancelAdvance();

    private void CancelAdvance()
    {
        // Does nothing when no timer is pending.
        _advance?.Stop();
        _advance = null;
    }
}
