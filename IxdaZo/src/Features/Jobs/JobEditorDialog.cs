/*
 * Draws the job create/edit sheet as a ContentDialog whose content switches between the form body
 * and two search pages, one for blueprints and one for models. Each model Changed event is queued
 * onto the UI thread into Refresh. Refresh compares a shape string with the one the widgets were
 * built for, then either rebuilds the whole form through Render or refills in-place holders
 * (schedule card and footer, delivery, slot footers). Render nulls those holders first, so a fill
 * method finding its holder null knows that section is absent. While _picker or _models is set,
 * Save is refused and closing goes back to the form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Taltedex.Core.Jobs;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;

namespace IxdaZo.Features.Jobs;

/// <summary>The create/edit sheet over JobEditorModel. The model owns every
/// rule; this is only a renderer: it rebuilds the form's sections when the
/// model says the form shape changed (blueprints arrived, a blueprint was
/// chosen, a save failed), and otherwise refreshes the moving parts (name
/// placeholder, schedule card and footer, delivery rows, slot footers) in
/// place, so as-you-type suggestions never rebuild the text box under the
/// user's hand.</summary>
internal sealed class JobEditorDialog
{
    /// <summary>
    /// True when the current culture's short time pattern uses the 24-hour specifier 'H': "HH:mm"
    /// gives true, "h:mm tt" gives false. The ordinal check is case-sensitive, so 'h' never
    /// matches. It is read on every use, so it follows the culture at build time.
    /// </summary>
    private static bool Uses24Hour =>
        CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Contains('H', StringComparison.Ordinal);

    private readonly JobEditorModel _model;
    private readonly ContentDialog _dialog;
    /// <summary>
    /// Taken from the constructing thread, so the dialog has to be built on the UI thread for the
    /// Changed hand-off and the focus hand-offs to be queued there.
    /// </summary>
    private readonly DispatcherQueue _ui = DispatcherQueue.GetForCurrentThread();
    private readonly StackPanel _form = new()
    {
        Spacing = 2,
        // Room at the right for the scroll viewer's vertical scrollbar, so it
        // never lays over the toggle that sits on the card's right edge.
        Padding = new Thickness(0, 0, 12, 0),
    };
    // The in-place "Discard Changes?" bar over the top of the sheet, instead
    // of a blocking second dialog pushed onto the stack.
    private readonly StackPanel _discard = new() { Spacing = 8, Visibility = Visibility.Collapsed };
    /// <summary>
    /// Holders for the parts Refresh refills in place. Render sets them back to null, and only the
    /// sections it builds fill them again, so a fill method that finds its holder null returns.
    /// </summary>
    private StackPanel? _scheduleFooter;
    private StackPanel? _scheduleCard;
    private StackPanel? _delivery;
    private StackPanel? _slotFooters;
    /// <summary>
    /// Kept so Refresh can swap the placeholder to the latest suggested name without touching the
    /// text or caret of a box the user is typing in.
    /// </summary>
    private TextBox? _name;
    /// <summary>
    /// Target for focus on return from the model page; null when the model row isn't part of the
    /// current form.
    /// </summary>
    private Button? _modelButton;
    private TextBlock? _modelWords;
    /// <summary>
    /// Set by Discard Changes just before it hides the dialog, so OnClosing lets that close through
    /// despite unsaved edits; nothing clears it again.
    /// </summary>
    private bool _discardConfirmed;
    /// <summary>
    /// Non-null while the blueprint page replaces the form; as long as it is set, Save is refused
    /// and any close means Back.
    /// </summary>
    private JobBlueprintPickerSession? _picker;
    private StackPanel? _pickerRows;
    /// <summary>
    /// The model page's session, set by OpenModels and cleared by CloseModels in the same way as
    /// _picker.
    /// </summary>
    private JobModelPickerSession? _models;
    private StackPanel? _modelRows;
    /// <summary>
    /// The Shape() string the current widgets were built for; Refresh compares against it to choose
    /// a full Render over an in-place refill.
    /// </summary>
    private string _shape = "";
    /// <summary>
    /// Starts as Failed, so a sheet dismissed without a successful save reports nothing written;
    /// only OnSave replaces it.
    /// </summary>
    private EditorOutcome _outcome = new(EditorOutcomeKind.Failed);
    /// <summary>
    /// The picker pages swap this body out as the dialog's content and their close methods put the
    /// same instance back, so the form's widgets survive a visit to a page.
    /// </summary>
    private readonly StackPanel _body = new() { Width = 560, Spacing = 8 };
    /// <summary>
    /// The key FillScheduleCard last built the card for; an empty key makes the next call rebuild.
    /// </summary>
    private string _cardFor = "";

    // The body holds the discard bar and the scrolling form before the
    // dialog takes it; both fill afterwards, through BuildDiscardBar and
    // Render.
    private JobEditorDialog(JobEditorModel model)
    {
        _model = model;
        var scroll = new ScrollViewer
        {
            Content = _form,
            MaxHeight = 620,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        _body.Children.Add(_discard);
        _body.Children.Add(scroll);

        _dialog = new ContentDialog
        {
            Title = model.Title,
            Content = _body,
            PrimaryButtonText = model.ActionTitle,
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Raises the dialog's maximum-width resource so the 560-wide body is not squeezed by the
        // default cap.
        _dialog.Resources["ContentDialogMaxWidth"] = 640.0;
        // Save goes through OnSave, and every close (Cancel, Escape, Hide, or Primary after OnSave
        // allows it) goes through OnClosing, where the pages and the discard bar intercept it.
        _dialog.PrimaryButtonClick += OnSave;
        _dialog.Closing += OnClosing;
        AutomationProperties.SetAutomationId(_dialog, "job.editor");

        // Queuing rather than calling keeps Refresh on the UI thread whatever thread raises
        // Changed, and lets the handler that caused the change finish before widgets are touched.
        model.Changed += () => _ui.TryEnqueue(Refresh);
        // The bar is built once. Render then draws the form from the model's state as it is before
        // any load finishes.
        BuildDiscardBar();
        Render();
    }

    public static async Task<EditorOutcome> ShowAsync(JobEditorModel model, XamlRoot root)
    {
        var editor = new JobEditorDialog(model);
        // Not awaited: the dialog opens straight away, and any change the load makes is picked up
        // through the Changed subscription made in the constructor.
        model.LoadAsync();
        // _outcome is read only after the dialog has closed, so it holds whatever OnSave last set,
        // or the initial Failed.
        await JobActions.ShowAsync(editor._dialog, root);
        return editor._outcome;
    }

    /// <summary>
    /// async void because it is an event handler. The deferral taken below keeps the dialog
    /// waiting, so args.Cancel can still be set after the save is awaited.
    /// </summary>
    private async void OnSave(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // Enter while a picker's search box has focus hits the default button;
        // the keyboard said "choose", not "save the job".
        if (_picker != null || _models != null)
        {
            args.Cancel = true;
            return;
        }
        // Without the deferral, the dialog would act on args.Cancel as soon as the first await
        // yields, before the save result is known. The finally completes it on every path,
        // including a save that throws.
        var deferral = args.GetDeferral();
        try
        {
            // Saving an unchanged edit just closes the sheet.
            if (_model.IsEdit && _model.IsComplete && _model.Updates() == null)
            {
                // Cancel false lets the sheet close. The Failed outcome tells the caller
                // nothing was written.
                args.Cancel = false;
                _outcome = new EditorOutcome(EditorOutcomeKind.Failed);
                return;
            }
            var outcome = await _model.SaveAsync();
            _outcome = outcome;
            // A Failed outcome from SaveAsync keeps the sheet open. Render runs at once so the
            // failure card and the failed field's footer appear straight away.
            args.Cancel = outcome.Kind == EditorOutcomeKind.Failed;
            if (args.Cancel) Render();
        }
        finally { deferral.Complete(); }
    }

    /// <summary>
    /// Order matters. The page checks come first, so Escape or Back on a page never reaches the
    /// dirty check. A Primary result passes before the Saving guard, since OnSave has already
    /// decided that close.
    /// </summary>
    private void OnClosing(ContentDialog sender, ContentDialogClosingEventArgs args)
    {
        // With a blueprint or model page open, closing means going back to
        // the form.
        if (_picker != null)
        {
            args.Cancel = true;
            BackFromPicker();
            return;
        }
        if (_models != null)
        {
            args.Cancel = true;
            BackFromModels();
            return;
        }
        // A Primary close only arrives when OnSave left Cancel false, so that decision stands here
        // untouched.
        if (args.Result == ContentDialogResult.Primary) return;
        // Mid-save every dismissal is a no-op; Escape must not be the thing
        // that races a save.
        if (_model.Saving) { args.Cancel = true; return; }
        // Unsaved edits turn Cancel or Escape into showing the bar. Only Discard Changes, through
        // _discardConfirmed and Hide, gets past this check.
        if (_model.IsDirty && !_discardConfirmed)
        {
            args.Cancel = true;
            _discard.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Built once into _discard, which stays collapsed until OnClosing shows it; Keep Editing only
    /// collapses it again and leaves the form as it was.
    /// </summary>
    private void BuildDiscardBar()
    {
        var inner = new StackPanel { Spacing = 8 };
        inner.Children.Add(JobsUi.Text("Discard Changes?", 14, null, bold: true));
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var discard = new Button { Content = "Discard Changes", Foreground = JobsUi.Red };
        // The flag is set before Hide so that the Closing raised by Hide skips the dirty check.
        discard.Click += (_, _) => { _discardConfirmed = true; _dialog.Hide(); };
        var keep = new Button { Content = "Keep Editing" };
        keep.Click += (_, _) => _discard.Visibility = Visibility.Collapsed;
        buttons.Children.Add(discard);
        buttons.Children.Add(keep);
        inner.Children.Add(buttons);
        _discard.Children.Add(JobsUi.Card(inner));
    }

    /// <summary>Everything that selects which widgets exist. A bump in here is
    /// the cue to rebuild; anything not in here the field's own editing is
    /// allowed to see, as it types.</summary>
    private string Shape() => string.Join("|",
        _model.Form.Profile, _model.Form.BlueprintKey, _model.Form.Frequency,
        _model.Failure, _model.FailedField, _model.Saving,
        _model.Blueprints.Count, _model.ScheduleRejected, _model.ScriptOnly,
        _model.Job?.Key);

    // Every model change comes through here; an open blueprint or model page
    // refills its list too.
    private void Refresh()
    {
        // The pages are refilled first, since they are on screen while the form is hidden. The
        // form still gets its shape check, so it is current when a page closes.
        if (_picker != null) FillPicker();
        if (_models != null) FillModels();
        // string.Join writes null parts as empty, so a form with no Job still gives a stable
        // string. Any differing part rebuilds everything, such as a new frequency or one more
        // blueprint. The fills below are then skipped because Render built those parts fresh.
        if (Shape() != _shape) { Render(); return; }
        // Otherwise only the in-place parts refresh. Each one returns early if Render didn't build
        // its holder, and FillScheduleCard also skips when its key is unchanged.
        FillScheduleCard();
        FillScheduleFooter();
        FillDelivery();
        FillSlotFooters();
        // Only the placeholder changes, so suggestions can follow the prompt while the Text and
        // caret stay as the user left them.
        if (_name != null) _name.PlaceholderText = _model.SuggestedName ?? "Optional";
        if (_modelWords != null) _modelWords.Text = _model.ModelWords;
        // Save is enabled exactly when the model can save.
        _dialog.IsPrimaryButtonEnabled = _model.CanSave;
    }

    private void Render()
    {
        // Recording the shape first means the Refresh queued by the change that led here finds the
        // shape unchanged and only refills.
        _shape = Shape();
        // Dropping every holder and widget reference makes the fill methods and queued focus calls
        // skip parts of the old tree that are no longer shown.
        _form.Children.Clear();
        _scheduleFooter = _scheduleCard = _delivery = _slotFooters = null;
        _name = null;
        _seeAll = null;
        _modelButton = null;
        _modelWords = null;
        // Kept in step with CanSave on every rebuild, as Refresh and both close methods also do.
        _dialog.IsPrimaryButtonEnabled = _model.CanSave;

        // Sections go top to bottom in this order. A chosen blueprint replaces prompt, schedule,
        // delivery and model with its own slot sections.
        if (_model.Failure is { } failure)
            _form.Children.Add(FailureCard(failure));
        if (_model.ShowsBotRow) BotSection();
        if (JobBlueprintPicker.Offered(_model)) TemplateSection();

        var blueprint = _model.Blueprint;
        if (blueprint != null)
        {
            // Only a blueprint form has slot footers to register. Without one, _slotFooters stays
            // null and FillSlotFooters returns at once.
            _slotFooters = new StackPanel();
            foreach (var field in blueprint.Fields) SlotSection(field);
        }
        else
        {
            PromptSection();
            ScheduleSection();
            DeliverySections();
            if (_model.ShowsModelRow) ModelSection();
        }
        // A saved job keeps what it did: Run Once Now is for trying something
        // out, not for re-saving an edit into a second run.
        if (!_model.IsEdit) RunNowSection();
    }

    /// <summary>
    /// Static because it reads only the message; each Render makes a fresh card for the current
    /// Failure.
    /// </summary>
    private static UIElement FailureCard(string failure)
    {
        var stack = new StackPanel { Spacing = 4 };
        var title = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        title.Children.Add(JobsUi.Glyph("\uE7BA", 14, JobsUi.Red));
        title.Children.Add(JobsUi.Text("Couldn’t save the job", 14, JobsUi.Red, bold: true));
        stack.Children.Add(title);
        stack.Children.Add(JobsUi.Text(failure, 14, JobsUi.Red, wrap: true));
        AutomationProperties.SetAutomationId(stack, "job.editor.failure");
        var card = JobsUi.Card(stack);
        card.Background = JobsUi.Brush("SystemFillColorCriticalBackgroundBrush");
        return card;
    }

    /// <summary>
    /// Side margins of 16 inset the note from the card edges. Callers pass red for errors;
    /// otherwise the secondary color applies.
    /// </summary>
    private static TextBlock Footer(string text, Brush? color = null)
    {
        var footer = JobsUi.Text(text, 12, color ?? JobsUi.Secondary, wrap: true);
        footer.Margin = new Thickness(16, 4, 16, 0);
        return footer;
    }

    /// <summary>
    /// Falls back to "the bot" when the profile has no BotNames entry or its entry is empty; used
    /// inside the prompt's placeholder sentence.
    /// </summary>
    private string BotName =>
        _model.BotNames.GetValueOrDefault(_model.Form.Profile) is { Length: > 0 } name ? name : "the bot";

    /// <summary>
    /// Each tuple's name is compared with Form.Profile to mark the selected tile, and its profile
    /// text is the label and accessible name.
    /// </summary>
    private void BotSection()
    {
        _form.Children.Add(JobsUi.Header("Bot"));
        var grid = new VariableSizedWrapGrid
        {
            Orientation = Orientation.Horizontal,
            ItemWidth = 96,
            ItemHeight = 76,
        };
        foreach (var (name, profile) in _model.Bots)
        {
            var selected = name == _model.Form.Profile;
            var stack = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center };
            var face = JobsUi.Face(name, 32);
            face.HorizontalAlignment = HorizontalAlignment.Center;
            stack.Children.Add(face);
            stack.Children.Add(JobsUi.Text(profile, 12, selected ? JobsUi.Accent : null, bold: selected, wrap: false));
            var tile = new ToggleButton
            {
                Content = stack,
                IsChecked = selected,
                Width = 90, Height = 72,
                Padding = new Thickness(4),
                Background = new SolidColorBrush(Colors.Transparent),
            };
            AutomationProperties.SetName(tile, profile);
            var pick = name;
            // Render right after ChooseProfile redraws every tile from the model, which also
            // overrides the ToggleButton flipping its own IsChecked on click.
            tile.Click += (_, _) => { _model.ChooseProfile(pick); Render(); };
            grid.Children.Add(tile);
        }
        _form.Children.Add(grid);
    }

    // The sheet's "Start From" control: the blueprint tiles under a header
    // row whose See All link opens the searchable blueprint page.
    private HyperlinkButton? _seeAll;
    private void TemplateSection()
    {
        var head = new Grid { ColumnSpacing = 8 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(JobsUi.Header("Start From"));
        // Disabled while saving when the header is built; OpenPicker checks Saving again for
        // clicks that arrive after the state changes.
        var seeAll = new HyperlinkButton
        {
            Content = "See All",
            FontSize = 13,
            IsEnabled = !_model.Saving,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0),
        };
        // Kept so ClosePicker can return focus to it. Render clears it, and the queued focus reads
        // the field only when it runs.
        _seeAll = seeAll;
        AutomationProperties.SetAutomationId(_seeAll, "job.editor.start.all");
        AutomationProperties.SetHelpText(_seeAll, "Search every blueprint");
        _seeAll.Click += (_, _) => OpenPicker();
        Grid.SetColumn(_seeAll, 1);
        head.Children.Add(_seeAll);
        _form.Children.Add(head);

        // Tile adds to this grid through _wrap, so it must be assigned before the first Tile call.
        _wrap = new VariableSizedWrapGrid
        {
            Orientation = Orientation.Horizontal,
            ItemWidth = 140, ItemHeight = 64,
        };
        // The first tile carries a null key, meaning no blueprint, so it is checked while
        // Form.BlueprintKey is null; its empty tip skips the tooltip.
        Tile("Write Your Own", null, "");
        foreach (var blueprint in _model.Blueprints) Tile(blueprint.Title, blueprint.Key, blueprint.Description);
        _form.Children.Add(_wrap);
    }

    private VariableSizedWrapGrid? _wrap;
    private void Tile(string title, string? key, string tip)
    {
        var selected = _model.Form.BlueprintKey == key;
        var tile = new ToggleButton
        {
            Content = JobsUi.Text(title, 13, null, selected, maxLines: 2),
            IsChecked = selected,
            // Fixed like the rest of the row, so the longer and the shorter
            // names line up instead of ragging at the right.
            Width = 134, Height = 58,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(10, 6, 10, 6),
        };
        if (tip.Length > 0) ToolTipService.SetToolTip(tile, tip);
        AutomationProperties.SetName(tile, title);
        // ChooseBlueprint changes the form's shape. Render redraws the sections and the tiles'
        // checked states at once, instead of waiting for the queued Refresh.
        tile.Click += (_, _) =>
        {
            _model.ChooseBlueprint(key);
            Render();
        };
        _wrap!.Children.Add(tile);
    }

    /// <summary>
    /// Does nothing while saving or with the page already open, and stays on the form when
    /// JobBlueprintPicker.Open returns no session.
    /// </summary>
    private void OpenPicker()
    {
        if (_model.Saving || _picker != null) return;
        var session = JobBlueprintPicker.Open(_model);
        if (session == null) return;
        _picker = session;
        _dialog.Title = "Blueprints";
        // An empty primary text hides the Save button while the page is up, and the close button
        // becomes Back.
        _dialog.PrimaryButtonText = "";
        _dialog.CloseButtonText = "Back";
        // Swapping Content detaches _body without clearing it; ClosePicker puts the same body
        // back.
        _dialog.Content = PickerPage(session);
    }

    // Built once per session; later refills only replace the rows.
    private UIElement PickerPage(JobBlueprintPickerSession session)
    {
        var page = new StackPanel { Width = 560, Spacing = 8 };
        AutomationProperties.SetAutomationId(page, "job.editor.blueprints");
        // IsSpellCheckEnabled = false: a blueprint search is never prose.
        var search = new TextBox { PlaceholderText = "Search Blueprints", IsSpellCheckEnabled = false };
        AutomationProperties.SetName(search, "Search Blueprints");
        AutomationProperties.SetAutomationId(search, "job.editor.blueprints.search");
        // The session check stops a page left over from an earlier session from writing its text
        // into whatever session is current.
        search.TextChanged += (_, _) =>
        {
            if (_picker != session) return;
            session.Query = search.Text;
            FillPicker();
        };
        page.Children.Add(search);

        _pickerRows = new StackPanel { Spacing = 12 };
        page.Children.Add(new ScrollViewer { Content = _pickerRows, MaxHeight = 560, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // Escape on the page goes back to the form.
        page.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != VirtualKey.Escape || _picker != session) return;
            // Marked handled so the key goes no further after the page has gone back to the form.
            e.Handled = true;
            BackFromPicker();
        };
        // Focus waits for Loaded because the page isn't in the visual tree when it is built.
        page.Loaded += (_, _) => search.Focus(FocusState.Programmatic);
        FillPicker();
        return page;
    }

    // With no matches, a centered notice stands in for the list.
    private void FillPicker()
    {
        // Returns unless both a session and its row panel exist, so a Refresh after ClosePicker
        // does nothing here.
        if (_picker is not { } session || _pickerRows is not { } rows) return;
        rows.Children.Clear();
        // Rows are rebuilt from session.List on every call, whether it follows a search keystroke
        // or a model change.
        var list = session.List;
        if (list.NoResultsTitle is { } title)
        {
            var empty = new StackPanel
            {
                Spacing = 6,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 40, 0, 40),
            };
            var glyph = JobsUi.Glyph("\uE721", 32, JobsUi.Secondary);
            glyph.HorizontalAlignment = HorizontalAlignment.Center;
            empty.Children.Add(glyph);
            var headline = JobsUi.Text(title, 17, null, true);
            headline.HorizontalAlignment = HorizontalAlignment.Center;
            headline.TextAlignment = TextAlignment.Center;
            empty.Children.Add(headline);
            var explain = JobsUi.Text("Check the spelling or try a new search.", 13, JobsUi.Secondary);
            explain.HorizontalAlignment = HorizontalAlignment.Center;
            empty.Children.Add(explain);
            AutomationProperties.SetAutomationId(empty, "job.editor.blueprints.none");
            AutomationProperties.SetLiveSetting(empty, Microsoft.UI.Xaml.Automation.Peers.AutomationLiveSetting.Polite);
            rows.Children.Add(empty);
            return;
        }
        // Write Your Own sits alone in its own card; the blueprints follow
        // in a second card.
        IEnumerable<JobBlueprintPickerRow>[] groups = list.ShowsWriteYourOwn
            ? [list.Rows.Take(1), list.Rows.Skip(1)]
            : [list.Rows.AsEnumerable()];
        // With five rows and Write Your Own shown, this gives a card of one and a card of four. A
        // group left empty, like the second when only Write Your Own matches, adds no card.
        foreach (var rowsInGroup in groups)
        {
            var group = new StackPanel();
            foreach (var row in rowsInGroup)
            {
                var key = row.Key;
                group.Children.Add(PickerRow(row, () =>
                {
                    // A false Choose keeps the page open. A true one closes it and renders,
                    // because the chosen blueprint changes the form's shape.
                    if (!session.Choose(key)) return;
                    ClosePicker();
                    Render();
                }));
            }
            if (group.Children.Count > 0) rows.Children.Add(JobsUi.Card(group, padding: new Thickness(8, 2, 8, 2)));
        }
    }

    /// <summary>
    /// A null key marks the Write Your Own row, which gets its own glyph; every blueprint row
    /// shares the other one.
    /// </summary>
    private static Button PickerRow(JobBlueprintPickerRow row, Action click) =>
        CheckRow(row.Title, row.Note, row.Checked, row.AutomationId, click,
                 row.Key == null ? "\uE70F" : "\uE8A5");

    /// <summary>The shared radio-row the picker and model pages are built
    /// from; glyph is null for models, which have no kind to show.</summary>
    private static Button CheckRow(string title, string? note, bool isChecked, string automationId,
        Action click, string? glyph = null)
    {
        var hasNote = !string.IsNullOrEmpty(note);
        var grid = new Grid { ColumnSpacing = 12 };
        // A null glyph gives the first column zero width, so the texts start at the left edge
        // while the three-column layout stays the same.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = glyph == null ? new GridLength(0) : new GridLength(28) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (glyph != null)
        {
            var icon = JobsUi.Glyph(glyph, 18, JobsUi.Accent);
            icon.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(icon);
        }
        var texts = new StackPanel { Spacing = 2 };
        texts.Children.Add(JobsUi.Text(title, 14, null, wrap: true));
        if (hasNote) texts.Children.Add(JobsUi.Text(note!, 12, JobsUi.Secondary, wrap: true));
        Grid.SetColumn(texts, 1);
        grid.Children.Add(texts);
        if (isChecked)
        {
            var mark = JobsUi.Glyph("\uE73E", 14, JobsUi.Accent);
            mark.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(mark, 2);
            grid.Children.Add(mark);
        }
        // Transparent and borderless so the row reads as a list entry; the vertical padding grows
        // from 6 to 8 when a note adds a second line.
        var button = new Button
        {
            Content = grid,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4, hasNote ? 8 : 6, 4, hasNote ? 8 : 6),
        };
        // The check and its note ARE the selected status: the title alone
        // never says whether this is the one currently in the form.
        AutomationProperties.SetName(button, title);
        // A checked row reports "selected", an unchecked one reports its note, and a row with
        // neither reports an empty status.
        AutomationProperties.SetItemStatus(button, isChecked ? "selected" : note ?? "");
        AutomationProperties.SetAutomationId(button, automationId);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// Calls the session's Back before the page is dropped. When _picker is already null, only the
    /// close steps run.
    /// </summary>
    private void BackFromPicker()
    {
        _picker?.Back();
        ClosePicker();
    }

    private void ClosePicker()
    {
        // Clearing both fields first makes later Refresh calls and stray keystrokes stop at the
        // guards in FillPicker and the search handler.
        _picker = null;
        _pickerRows = null;
        _dialog.Title = _model.Title;
        _dialog.PrimaryButtonText = _model.ActionTitle;
        _dialog.CloseButtonText = "Cancel";
        // CanSave may have changed while the page was up, so the restored Save button is enabled
        // from its current value.
        _dialog.IsPrimaryButtonEnabled = _model.CanSave;
        _dialog.Content = _body;
        // Give focus back to See All, so Tab continues from where the user
        // was instead of falling to whatever follows the dialog.
        _ui.TryEnqueue(() => _seeAll?.Focus(FocusState.Programmatic));
    }

    private void PromptSection()
    {
        // ScriptOnly swaps the prompt box for a fixed note; the Name row is shown either way.
        _form.Children.Add(JobsUi.Header(_model.ScriptOnly ? "Script" : "Prompt"));
        var card = new StackPanel { Spacing = 8 };
        if (_model.ScriptOnly)
        {
            card.Children.Add(JobsUi.Text(
                "This job runs a script on the computer running Taltedex. It has no AI prompt.",
                14, JobsUi.Secondary, wrap: true));
        }
        else
        {
            var prompt = new TextBox
            {
                AcceptsReturn = true,
                Text = _model.Form.Prompt,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 88,
                MaxHeight = 200,
                PlaceholderText = "What should " + BotName + " do? For example: summarize my unread Slack threads and email me the top 5.",
            };
            AutomationProperties.SetName(prompt, "Prompt");
            // Each keystroke goes to the model. The resulting Refresh updates placeholders and
            // footers, and it rebuilds this box only if the shape changes.
            prompt.TextChanged += (_, _) => _model.SetPrompt(prompt.Text);
            card.Children.Add(prompt);
        }

        var nameRow = new Grid { ColumnSpacing = 12 };
        nameRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        nameRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var label = JobsUi.Text("Name", 14);
        label.VerticalAlignment = VerticalAlignment.Center;
        nameRow.Children.Add(label);
        // The placeholder starts as SuggestedName, or "Optional" when there is none, and Refresh
        // keeps it current afterwards.
        _name = new TextBox
        {
            Text = _model.Form.Name,
            PlaceholderText = _model.SuggestedName ?? "Optional",
            TextAlignment = TextAlignment.Right,
        };
        AutomationProperties.SetName(_name, "Name");
        var name = _name;
        name.TextChanged += (_, _) => _model.SetName(name.Text);
        Grid.SetColumn(name, 1);
        nameRow.Children.Add(name);
        card.Children.Add(nameRow);

        _form.Children.Add(JobsUi.Card(card));
    }

    private void ScheduleSection()
    {
        _form.Children.Add(JobsUi.Header("Schedule"));
        var chips = new StackPanel { Spacing = 6, Margin = new Thickness(0, 0, 0, 8) };
        // Frequencies wrap by position in JobFrequencies.All: the first five chips on one line,
        // the rest on a second.
        foreach (var row in new[]
        {
            JobFrequencies.All.Take(5),
            JobFrequencies.All.Skip(5),
        })
        {
            var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            foreach (var frequency in row)
            {
                var chip = new ToggleButton
                {
                    Content = JobFrequencies.ChipTitle(frequency),
                    IsChecked = frequency == _model.Form.Frequency,
                };
                AutomationProperties.SetAutomationId(chip, "job.editor.frequency." + frequency);
                var pick = frequency;
                // Render right after SetFrequency redraws the chips from the model, which undoes
                // the ToggleButton unchecking itself when the checked chip is clicked again.
                chip.Click += (_, _) => { _model.SetFrequency(pick); Render(); };
                line.Children.Add(chip);
            }
            chips.Children.Add(line);
        }
        _form.Children.Add(chips);

        // The card's contents are built by FillScheduleCard so typing and
        // clock ticks can refresh them WITHOUT rebuilding the widgets the
        // user is at - a rebuild kills the TimePicker flyout mid-tick.
        _scheduleCard = new StackPanel { Spacing = 8 };
        var card = JobsUi.Card(_scheduleCard);
        _form.Children.Add(card);
        _scheduleFooter = new StackPanel { Spacing = 2 };
        _form.Children.Add(_scheduleFooter);
        // Forced because _cardFor can still hold the key from the previous tree, which would
        // otherwise leave this new card empty.
        FillScheduleCard(force: true);
        FillScheduleFooter();
        // Collapses the card's border when the frequency needs no controls at all.
        card.Visibility = _scheduleCard.Children.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    // The key holds the inputs the per-frequency builder reads, so a refresh
    // that changes none of them leaves the card's widgets - and any flyout
    // one of them owns - in place.
    private void FillScheduleCard(bool force = false)
    {
        if (_scheduleCard == null) return;
        var frequency = _model.Form.Frequency;
        var fields = _model.Fields;
        // Example keys: Hourly at minute 15 gives "Hourly|15"; Weekly on days 1 and 3 with Day 1
        // gives "Weekly|1,3|1"; every Custom state gives "custom". Hour is always left out, and
        // minute is left out except for Hourly, so the TimePicker's own changes and custom typing
        // never rebuild the card.
        var key = frequency switch
        {
            JobFrequency.Hourly => frequency + "|" + fields.Minute,
            JobFrequency.Custom => "custom",
            _ => frequency + "|" + string.Join(",", fields.Weekdays) + "|" + fields.Day,
        };
        if (!force && key == _cardFor) return;
        _cardFor = key;
        _scheduleCard.Children.Clear();
        switch (frequency)
        {
            case JobFrequency.Weekly:
                _scheduleCard.Children.Add(WeekdayPicker(fields.Weekdays));
                break;
            case JobFrequency.Monthly:
                // Days 1 to 31 sit at indexes 0 to 30, so Day 15 selects index 14, and picking
                // index 14 writes Day 15 back.
                var box = new ComboBox { Header = "Day of the Month", MinWidth = 120 };
                for (var day = 1; day <= 31; day++) box.Items.Add(day.ToString(CultureInfo.InvariantCulture));
                box.SelectedIndex = fields.Day - 1;
                box.SelectionChanged += (_, _) =>
                {
                    // A negative index means no selection and writes nothing.
                    if (box.SelectedIndex >= 0)
                        _model.SetFields(_model.Fields with { Day = box.SelectedIndex + 1 });
                };
                _scheduleCard.Children.Add(box);
                break;
            case JobFrequency.Hourly:
                // The list comes from MinuteChoices given the current minute. If that minute isn't
                // among the choices, IndexOf gives -1 and nothing is selected; the handler ignores
                // -1.
                var choices = JobSchedule.MinuteChoices(fields.Minute);
                var minutes = new ComboBox { Header = "Minutes Past the Hour", MinWidth = 120 };
                // Labels are two-digit, so 5 shows as ":05"; the handler maps the index back
                // through the same choices list.
                foreach (var choice in choices) minutes.Items.Add($":{choice:00}");
                minutes.SelectedIndex = choices.IndexOf(fields.Minute);
                minutes.SelectionChanged += (_, _) =>
                {
                    if (minutes.SelectedIndex >= 0)
                        _model.SetFields(_model.Fields with { Minute = choices[minutes.SelectedIndex] });
                };
                _scheduleCard.Children.Add(minutes);
                break;
        }
        // Hourly counts as timed but picks only minutes above, so it gets no TimePicker.
        if (JobFrequencies.IsTimed(frequency) && frequency != JobFrequency.Hourly)
        {
            var time = new TimePicker
            {
                Header = "Time",
                Time = new TimeSpan(fields.Hour, fields.Minute, 0),
                MinuteIncrement = 1,
                // 12-hour users need the flyout's AM/PM column.
                ClockIdentifier = Uses24Hour ? "24HourClock" : "12HourClock",
            };
            AutomationProperties.SetAutomationId(time, "job.editor.time");
            // The picker's own new time goes straight into the model's fields.
            time.TimeChanged += (_, e) => _model.SetFields(
                _model.Fields with { Hour = e.NewTime.Hours, Minute = e.NewTime.Minutes });
            _scheduleCard.Children.Add(time);
        }
        if (frequency == JobFrequency.Custom)
        {
            // Bound to Form.Schedule. Because the Custom key never changes, this box survives
            // every refresh while the footer shows the preview or the refusal.
            var custom = new TextBox
            {
                Header = "Custom Schedule",
                Text = _model.Form.Schedule,
                PlaceholderText = "0 9 * * * or weekdays at 9am",
                FontFamily = JobsUi.Res<FontFamily>("CodeFont"),
                IsSpellCheckEnabled = false,
            };
            AutomationProperties.SetAutomationId(custom, "job.editor.custom");
            custom.TextChanged += (_, _) => _model.SetCustomSchedule(custom.Text);
            _scheduleCard.Children.Add(custom);
        }
        // Hides the card's host when the chosen frequency adds no controls, so no empty box is
        // left behind.
        if (_scheduleCard.Parent is Border hostCard)
            hostCard.Visibility = _scheduleCard.Children.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Day numbers follow DayOfWeek, with Sunday as 0. With Monday first (1), the chips run 1, 2,
    /// 3, 4, 5, 6, 0. Each label is the first character of the shortest day name, or "?" when that
    /// name is empty.
    /// </summary>
    private UIElement WeekdayPicker(int[] days)
    {
        // Seven one-letter round chips, starting at the locale's first day
        // of the week.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var first = (int)CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
        var names = CultureInfo.CurrentCulture.DateTimeFormat.ShortestDayNames;
        for (var offset = 0; offset < 7; offset++)
        {
            var day = (first + offset) % 7;
            var chip = new ToggleButton
            {
                Content = names[day].Length > 0 ? names[day][..1] : "?",
                IsChecked = days.Contains(day),
                Width = 40, Height = 40,
                CornerRadius = new CornerRadius(20),
                Padding = new Thickness(0),
            };
            AutomationProperties.SetName(chip, JobWords.Days[day]);
            chip.Click += (_, _) =>
            {
                // After the toggle, the key is cleared and the card rebuilt at once, so every
                // chip's checked state comes back from the model even when the toggle left
                // Weekdays unchanged.
                _model.ToggleWeekday(day);
                _cardFor = "";
                FillScheduleCard();
            };
            row.Children.Add(chip);
        }
        return row;
    }

    // Called on edits, clock ticks, and shape changes.
    private void FillScheduleFooter()
    {
        // Cleared and rebuilt whole on every call; it holds only a few lines of text, so no widget
        // state is lost.
        if (_scheduleFooter == null) return;
        _scheduleFooter.Children.Clear();
        var frequency = _model.Form.Frequency;
        // The reason a custom schedule was refused comes first, in place of
        // the preview.
        if (frequency == JobFrequency.Custom)
        {
            if (_model.ScheduleRejected && _model.Failure is { } reason)
                _scheduleFooter.Children.Add(Footer(reason, JobsUi.Red));
            else if (JobSchedule.CustomPreview(_model.Form.Schedule) is { Length: > 0 } preview)
                _scheduleFooter.Children.Add(Footer(preview));
            if (_model.NextRunWords() is { } nextCustom)
                _scheduleFooter.Children.Add(Footer(nextCustom));
            _scheduleFooter.Children.Add(Footer(
                "Cron expression, or phrases like \"every hour\" or \"weekdays at 9am\"."));
            return;
        }
        // Other frequencies show, in order: the summary, the next run, any skipped-day note and
        // the host clock note.
        var summary = Footer(JobSchedule.Summary(frequency, _model.Form.Schedule, Uses24Hour));
        // The schedule line is a value, not a caution: it takes the default
        // text color.
        summary.ClearValue(TextBlock.ForegroundProperty);
        _scheduleFooter.Children.Add(summary);
        // Rebuilt on every refresh, so the next-run line follows the clock.
        if (_model.NextRunWords() is { } next)
            _scheduleFooter.Children.Add(Footer(next));
        // Weekly and monthly silently skip a day that doesn't exist, so the
        // schedule says so instead of implying every month has a 31st.
        if (JobSchedule.SkipNote(frequency, _model.Fields) is { } skip)
            _scheduleFooter.Children.Add(Footer(skip));
        // A note when the host's clock runs at an offset from this one.
        if (JobFrequencies.IsTimed(frequency)
            && _model.HostClockFor() is HostClock.Offset)
            _scheduleFooter.Children.Add(Footer(JobSchedule.ClockNote));
    }

    /// <summary>
    /// Ids take four forms: "local"; "bot-chat:" followed by a bot name, so "bot-chat:x" draws the
    /// face for "x"; "origin"; and anything else, which shares one fallback glyph.
    /// </summary>
    private FrameworkElement DeliveryIcon(string id)
    {
        if (id == "local") return JobsUi.Glyph("\uE81C", 18);
        if (id.StartsWith("bot-chat:"))
            return JobsUi.Face(id["bot-chat:".Length..], 24);
        if (id == "origin") return JobsUi.Glyph("\uE7A7", 18);
        return JobsUi.Glyph("\uE8BD", 18);
    }

    /// <summary>
    /// For a bot chat id, the bot's name from BotNames replaces the row title; a missing or empty
    /// name keeps row.Title.
    /// </summary>
    private string DeliveryTitle(DeliveryRow row) =>
        row.Id.StartsWith("bot-chat:")
        && _model.BotNames.GetValueOrDefault(row.Id["bot-chat:".Length..]) is { Length: > 0 } name
            ? name : row.Title;

    /// <summary>
    /// Unlike CheckRow, the icon column is always 28 wide and the row is disabled when not
    /// Selectable. The check comes only from row.Checked, so it changes only when the row is
    /// rebuilt.
    /// </summary>
    private Button DeliveryRowButton(DeliveryRow row, Action click)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var icon = DeliveryIcon(row.Id);
        icon.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(icon);
        var texts = new StackPanel();
        texts.Children.Add(JobsUi.Text(DeliveryTitle(row), 14, null, wrap: true));
        if (row.Note != null) texts.Children.Add(JobsUi.Text(row.Note, 12, JobsUi.Secondary, wrap: true));
        Grid.SetColumn(texts, 1);
        grid.Children.Add(texts);
        if (row.Checked)
        {
            var mark = JobsUi.Glyph("\uE73E", 14, JobsUi.Accent);
            Grid.SetColumn(mark, 2);
            grid.Children.Add(mark);
        }
        var button = new Button
        {
            Content = grid,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4, 8, 4, 8),
            IsEnabled = row.Selectable,
        };
        AutomationProperties.SetName(button, DeliveryTitle(row));
        AutomationProperties.SetAutomationId(button, "job.editor.deliver." + row.Id);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// The retry's task is discarded; the note goes away only when its section is next redrawn.
    /// </summary>
    private UIElement PlacesFailed(Func<Task> retry)
    {
        // The failure note carries its own Try Again link.
        var failed = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(16, 4, 16, 0),
            Children = { JobsUi.Text("Couldn’t load the other places.", 12, JobsUi.Secondary) },
        };
        var button = new HyperlinkButton { Content = "Try Again", Padding = new Thickness(0), FontSize = 12 };
        button.Click += (_, _) => retry();
        failed.Children.Add(button);
        return failed;
    }

    /// <summary>
    /// Shown while TargetsState is Loading, below the rows already known.
    /// </summary>
    private static UIElement LoadingRow() => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 10,
        Padding = new Thickness(4, 8, 4, 8),
        Children =
        {
            new ProgressRing { IsActive = true, Width = 16, Height = 16 },
            JobsUi.Text("Loading other places…", 14, JobsUi.Secondary),
        },
    };

    private void DeliverySections()
    {
        // A holder rather than content: FillDelivery clears and redraws it, so the section can
        // follow the target load without a full Render.
        _delivery = new StackPanel();
        _form.Children.Add(_delivery);
        FillDelivery();
    }

    private void FillDelivery()
    {
        if (_delivery == null) return;
        _delivery.Children.Clear();
        // DeliveryGroups splits the rows into local places, bot chats and the selected set; the
        // selected set only feeds the home note.
        var (local, chats, selected) = _model.DeliveryGroups;
        _delivery.Children.Add(JobsUi.Header("Send Results To"));
        var card = new StackPanel();
        foreach (var row in local)
        {
            var id = row.Id;
            // Rows are plain buttons with no check state of their own; FillDelivery redraws them
            // on the Refresh that follows the model's change.
            card.Children.Add(DeliveryRowButton(row, () => _model.ToggleDelivery(id)));
        }
        if (_model.TargetsState == EditorLoad.Loading) card.Children.Add(LoadingRow());
        _delivery.Children.Add(JobsUi.Card(card, padding: new Thickness(8, 2, 8, 2)));
        // The retry link sits under the card rather than inside it.
        if (_model.TargetsState == EditorLoad.Failed) _delivery.Children.Add(PlacesFailed(_model.ReloadTargetsAsync));
        if (JobDelivery.NeedsHomeNote(selected) is { } homeNote)
            _delivery.Children.Add(Footer(homeNote));
        _delivery.Children.Add(Footer("Every result is also kept in the job’s Run History."));
        // The Bot Chats header, card and note appear only when there is at least one chat row.
        if (chats.Count > 0)
        {
            _delivery.Children.Add(JobsUi.Header("Bot Chats"));
            var botCard = new StackPanel();
            foreach (var row in chats)
            {
                var id = row.Id;
                botCard.Children.Add(DeliveryRowButton(row, () => _model.ToggleDelivery(id)));
            }
            _delivery.Children.Add(JobsUi.Card(botCard, padding: new Thickness(8, 2, 8, 2)));
            _delivery.Children.Add(Footer("The bot gets each result in its chat and can act on it."));
        }
    }

    // --- The job's model ------------------------------------------------

    private void ModelSection()
    {
        // The row is a card chip: a blank header above it, the word Model on
        // the left, the current choice on the right.
        var content = new Grid { ColumnSpacing = 12 };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var title = JobsUi.Text("Model", 14);
        title.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(title);
        // Kept so Refresh can rewrite the words in place, for example after a pick on the model
        // page.
        _modelWords = JobsUi.Text(_model.ModelWords, 14, JobsUi.Secondary, wrap: false);
        _modelWords.HorizontalAlignment = HorizontalAlignment.Right;
        _modelWords.VerticalAlignment = VerticalAlignment.Center;
        _modelWords.TextTrimming = TextTrimming.CharacterEllipsis;
        Grid.SetColumn(_modelWords, 1);
        content.Children.Add(_modelWords);
        var chevron = JobsUi.Glyph("\uE76C", 12, JobsUi.Secondary);
        chevron.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(chevron, 2);
        content.Children.Add(chevron);
        _modelButton = new Button
        {
            Content = content,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4, 6, 4, 6),
            IsEnabled = !_model.Saving,
        };
        AutomationProperties.SetName(_modelButton, "Model");
        AutomationProperties.SetAutomationId(_modelButton, "job.editor.model");
        _modelButton.Click += (_, _) => OpenModels();
        // An empty header keeps the same gap above the card that the titled sections get.
        _form.Children.Add(JobsUi.Header(""));
        _form.Children.Add(JobsUi.Card(_modelButton, padding: new Thickness(8, 2, 8, 2)));
        // The bot's name passed here may be null when BotNames has no entry for the profile.
        _form.Children.Add(Footer(JobWords.ModelScope(_model.BotNames.GetValueOrDefault(_model.Form.Profile))));
    }

    private void OpenModels()
    {
        // Refuses while saving or while either page is up, so only one page replaces the form at a
        // time.
        if (_model.Saving || _picker != null || _models != null) return;
        var session = JobModelPicker.Open(_model);
        if (session == null) return;
        _models = session;
        _dialog.Title = "Model";
        _dialog.PrimaryButtonText = "";
        _dialog.CloseButtonText = "Back";
        _dialog.Content = ModelsPage(session);
    }

    private TextBox? _modelSearch;

    private UIElement ModelsPage(JobModelPickerSession session)
    {
        var page = new StackPanel { Width = 560, Spacing = 8 };
        AutomationProperties.SetAutomationId(page, "job.editor.models");
        // As on Blueprints: a model search is never prose.
        var search = new TextBox { PlaceholderText = "Search Models", IsSpellCheckEnabled = false };
        AutomationProperties.SetName(search, "Search Models");
        AutomationProperties.SetAutomationId(search, "job.editor.models.search");
        search.TextChanged += (_, _) =>
        {
            if (_models != session) return;
            session.Query = search.Text;
            FillModels();
        };
        // Stored so FillModels can hide the box and clear its text.
        _modelSearch = search;
        page.Children.Add(search);
        _modelRows = new StackPanel { Spacing = 4 };
        page.Children.Add(new ScrollViewer { Content = _modelRows, MaxHeight = 560, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // Escape goes back here exactly as on Blueprints.
        page.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != VirtualKey.Escape || _models != session) return;
            e.Handled = true;
            BackFromModels();
        };
        page.Loaded += (_, _) =>
        {
            // FillModels runs before Loaded and may already have hidden the box, so focus goes to
            // it only when it is visible.
            if (search.Visibility == Visibility.Visible) search.Focus(FocusState.Programmatic);
        };
        FillModels();
        return page;
    }

    private void FillModels()
    {
        // Same guard as FillPicker: nothing happens once CloseModels has cleared the fields.
        if (_models is not { } session || _modelRows is not { } rows) return;
        // The search box shows only while the session offers search; hiding
        // it clears the term it held.
        if (_modelSearch is { } box)
        {
            var live = session.ShowsSearch;
            box.Visibility = live ? Visibility.Visible : Visibility.Collapsed;
            if (!live && session.Query.Length > 0)
            {
                // Query is cleared before the box text, so if the box raises TextChanged, it
                // writes the same empty term back.
                session.Query = "";
                box.Text = "";
            }
        }
        rows.Children.Clear();
        var list = session.List;
        // Default shows first, whatever the search beneath it holds.
        if (list.ShowsDefault)
        {
            var defaultGroup = new StackPanel();
            defaultGroup.Children.Add(CheckRow("Default (global model)", null, list.DefaultChecked,
                "job.editor.model.default", () => Select(null), null));
            rows.Children.Add(JobsUi.Card(defaultGroup, padding: new Thickness(8, 2, 8, 2)));
            rows.Children.Add(Footer("Uses whatever model this bot is set to."));
        }
        // A pinned current choice gets its own section, placed above any loading, failure or list
        // content.
        if (list.Current is { } current)
        {
            rows.Children.Add(JobsUi.Header("Current"));
            var group = new StackPanel();
            var pinned = current.Choice;
            group.Children.Add(CheckRow(current.Title, current.Note, current.Checked,
                "job.editor.model.current", () => Select(pinned), null));
            rows.Children.Add(JobsUi.Card(group, padding: new Thickness(8, 2, 8, 2)));
        }
        // Loading and Failed stop here, so the sections appear only once the list is ready;
        // Default and Current stay visible during both.
        switch (list.State)
        {
            case EditorLoad.Loading:
                var ring = new ProgressRing
                {
                    IsActive = true, Width = 20, Height = 20,
                    Margin = new Thickness(0, 12, 0, 12),
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
                AutomationProperties.SetName(ring, "Loading models");
                rows.Children.Add(ring);
                return;
            case EditorLoad.Failed:
                var failed = new StackPanel { Spacing = 6, Children = { JobsUi.Text("Couldn’t load the models.", 14, JobsUi.Secondary) } };
                var retry = new HyperlinkButton { Content = "Try Again", Padding = new Thickness(0) };
                AutomationProperties.SetAutomationId(retry, "job.editor.models.retry");
                // The retry task isn't awaited; the session's new state appears on the next
                // FillModels.
                retry.Click += (_, _) => session.RetryAsync();
                failed.Children.Add(retry);
                // Announced politely, where the failure is discovered.
                var warning = JobsUi.Card(failed);
                AutomationProperties.SetLiveSetting(warning, Microsoft.UI.Xaml.Automation.Peers.AutomationLiveSetting.Polite);
                rows.Children.Add(warning);
                return;
        }
        foreach (var section in list.Sections)
        {
            rows.Children.Add(JobsUi.Header(section.Header));
            var group = new StackPanel();
            foreach (var row in section.Rows)
            {
                var choice = row.Choice;
                group.Children.Add(CheckRow(row.Title, row.Note, row.Checked, row.AutomationId, () => Select(choice)));
            }
            rows.Children.Add(JobsUi.Card(group, padding: new Thickness(8, 2, 8, 2)));
        }

        // Shared by every row. A false Choose keeps the page open; a true one closes it without a
        // Render, and the form's model words catch up through Refresh.
        void Select(JobModelChoice? choice)
        {
            if (!session.Choose(choice)) return;
            CloseModels();
        }
    }

    private void BackFromModels()
    {
        // Same order as BackFromPicker: the session's Back runs before the page is dropped.
        _models?.Back();
        CloseModels();
    }

    private void CloseModels()
    {
        _models = null;
        _modelRows = null;
        _modelSearch = null;
        _dialog.Title = _model.Title;
        _dialog.PrimaryButtonText = _model.ActionTitle;
        _dialog.CloseButtonText = "Cancel";
        _dialog.IsPrimaryButtonEnabled = _model.CanSave;
        _dialog.Content = _body;
        // Queued until the content swap settles. The field is read when the call runs, so a row
        // rebuilt by Render in the meantime gets the focus.
        _ui.TryEnqueue(() => _modelButton?.Focus(FocusState.Programmatic));
    }

    // --- Run once now ---------------------------------------------------

    // A job waits for its next scheduled run unless the user asks to run it
    // right away. Saying so out loud keeps the choice from being a surprise.
    private void RunNowSection()
    {
        // Empty On and Off content plus zero MinWidth shrink the switch to its track, so it fits
        // the right column beside the title.
        var toggle = new ToggleSwitch
        {
            Header = null, IsOn = _model.Form.RunNow,
            OnContent = "", OffContent = "",
            MinWidth = 0,
        };
        AutomationProperties.SetName(toggle, "Run Once Now");
        AutomationProperties.SetAutomationId(toggle, "job.editor.run-now");
        // Only the model's RunNow changes. Shape doesn't include it, so toggling never rebuilds
        // the form.
        toggle.Toggled += (_, _) => _model.SetRunNow(toggle.IsOn);
        var content = new Grid();
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var title = JobsUi.Text("Run Once Now", 14);
        title.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(title);
        Grid.SetColumn(toggle, 1);
        content.Children.Add(toggle);
        _form.Children.Add(JobsUi.Header(""));
        _form.Children.Add(JobsUi.Card(content));
        _form.Children.Add(Footer("Runs it as soon as it’s created, so you can check the result."));
    }

    // --- Blueprint slots ------------------------------------------------

    // Text and delivery slots get a bold title on the left with the optional
    // flag on the right; the time picker and the combo box carry the title
    // as their own Header.
    private UIElement SlotHeader(BlueprintField field, BlueprintControl control)
    {
        // For Time and Choice the grid stays empty and is kept for its margins, so every slot
        // starts with the same spacing.
        var header = new Grid { Margin = new Thickness(16, 16, 16, 6) };
        if (control is BlueprintControl.Text or BlueprintControl.Deliver)
        {
            header.Children.Add(JobsUi.Text(field.Title, 13, bold: true));
            if (field.Optional)
            {
                var tag = JobsUi.Text("Optional", 13, JobsUi.Tertiary);
                tag.HorizontalAlignment = HorizontalAlignment.Right;
                header.Children.Add(tag);
            }
        }
        return header;
    }

    private void SlotSection(BlueprintField field)
    {
        // JobBlueprints.Control picks the widget; a slot missing from Form.Slots reads as the
        // empty string.
        var control = JobBlueprints.Control(field);
        var value = _model.Form.Slots.GetValueOrDefault(field.Name, "");
        _form.Children.Add(SlotHeader(field, control));
        UIElement card;
        switch (control)
        {
            case BlueprintControl.Time:
                // A value JobBlueprints.Time can't read starts the picker at 9:00, and nothing is
                // written back until the user changes the time.
                var (h, m) = JobBlueprints.Time(value) ?? (9, 0);
                var picker = new TimePicker { Header = field.Title, Time = new TimeSpan(h, m, 0), MinuteIncrement = 1 };
                // Same as the schedule's TimePicker: the AM/PM column only for
                // 12-hour locales.
                picker.ClockIdentifier = Uses24Hour ? "24HourClock" : "12HourClock";
                AutomationProperties.SetAutomationId(picker, "job.editor.slot." + field.Name);
                // Each change is stored in the slot in the form JobBlueprints.TimeValue gives it.
                picker.TimeChanged += (_, e) => _model.SetSlot(field.Name, JobBlueprints.TimeValue(e.NewTime.Hours, e.NewTime.Minutes));
                card = picker;
                break;
            case BlueprintControl.Choice:
                // value is the saved placeholder when it matches no option;
                // it leads the list until a real one is picked. A slot that
                // may be left empty leads with None instead.
                var box = new ComboBox { Header = field.Title, MinWidth = 200 };
                // values runs parallel to box.Items, so an index maps to a stored value. With
                // choices a and b on an optional slot, value "" gives ["", a, b] showing None at
                // index 0, and value b gives the same list at index 2. A required slot with value
                // b gives [a, b] at index 1.
                var values = new List<string>();
                if (!field.Choices.Contains(value))
                {
                    values.Add(value);
                    box.Items.Add(value.Length == 0 ? (field.Optional ? "None" : "Choose")
                        : JobBlueprints.OptionLabel(field, value));
                }
                else if (field.Optional)
                {
                    values.Add("");
                    box.Items.Add("None");
                }
                foreach (var choice in field.Choices)
                {
                    values.Add(choice);
                    box.Items.Add(JobBlueprints.OptionLabel(field, choice));
                }
                box.SelectedIndex = values.IndexOf(value);
                box.SelectionChanged += (_, _) =>
                {
                    if (box.SelectedIndex >= 0) _model.SetSlot(field.Name, values[box.SelectedIndex]);
                };
                AutomationProperties.SetAutomationId(box, "job.editor.slot." + field.Name);
                card = box;
                break;
            case BlueprintControl.Deliver:
                // Same rows the schedule's Send Results To uses, but exactly one
                // can be on - a slot is one value.
                var deliveryBox = new StackPanel();
                // Unselectable rows drop out unless they are the chosen one, so a saved target
                // still shows.
                foreach (var row in _model.SlotDeliveryRows(value).Where(r => r.Selectable || r.Checked))
                {
                    var id = row.Id;
                    deliveryBox.Children.Add(DeliveryRowButton(row, () =>
                    {
                        // Tapping the row already chosen does nothing.
                        if (row.Checked) return;
                        _model.SetSlot(field.Name, id);
                        // Render redraws every row, so the single check moves to the newly chosen
                        // one.
                        Render();
                    }));
                }
                if (_model.TargetsState == EditorLoad.Loading) deliveryBox.Children.Add(LoadingRow());
                card = deliveryBox;
                break;
            default:
                // Any other control is a multi-line box that writes each keystroke to the slot;
                // its footer refreshes in place through FillSlotFooters.
                var text = new TextBox
                {
                    AcceptsReturn = true, Text = value,
                    PlaceholderText = JobBlueprints.Placeholder(field),
                    TextWrapping = TextWrapping.Wrap, MaxHeight = 140,
                };
                AutomationProperties.SetName(text, field.Title);
                AutomationProperties.SetAutomationId(text, "job.editor.slot." + field.Name);
                text.TextChanged += (_, _) => _model.SetSlot(field.Name, text.Text);
                card = text;
                break;
        }
        _form.Children.Add(JobsUi.Card(card));
        // The footer panel carries the field name in Tag, so FillSlotFooters can look the field up
        // again.
        var footer = new StackPanel { Tag = field.Name };
        // The footer's only parent is _form. The registry below reaches it only through a Border's
        // Tag, and _slotFooters is never added to the tree; it serves just as a list.
        _form.Children.Add(footer);
        // Registered so FillSlotFooters can refresh the footer in place.
        _slotFooters?.Children.Add(new Border { Tag = footer });
        FillSlotFooter(field, footer);
    }

    private void FillSlotFooters()
    {
        // Skips when the form has no blueprint. A footer whose name matches no current field is
        // left as it is.
        if (_slotFooters == null || _model.Blueprint is not { } blueprint) return;
        foreach (var border in _slotFooters.Children.OfType<Border>())
        {
            if (border.Tag is not StackPanel footer) continue;
            if (blueprint.Fields.FirstOrDefault(f => f.Name == (string)footer.Tag!) is { } field)
                FillSlotFooter(field, footer);
        }
    }

    private void FillSlotFooter(BlueprintField field, StackPanel footer)
    {
        footer.Children.Clear();
        var control = JobBlueprints.Control(field);
        // A save failure tied to this field replaces its usual notes.
        if (_model.FailedField == field.Name && _model.Failure is { } failure)
        {
            footer.Children.Add(Footer(failure, JobsUi.Red));
            return;
        }
        // Delivery slots get either the load-failure link or the home and history notes; other
        // controls show FieldHelp only when it gives text.
        if (control == BlueprintControl.Deliver)
        {
            // When targets failed to load, the retry link stands in for the notes.
            if (_model.TargetsState == EditorLoad.Failed)
            {
                footer.Children.Add(PlacesFailed(_model.ReloadTargetsAsync));
                return;
            }
            var value = _model.Form.Slots.GetValueOrDefault(field.Name, "");
            // The home note is checked against the selected group of this slot's own rows, so it
            // matches the one target the slot sends to.
            if (JobDelivery.NeedsHomeNote(JobDelivery.Groups(_model.SlotDeliveryRows(value)).Item3) is { } note)
                footer.Children.Add(Footer(note));
            footer.Children.Add(Footer("Every result is also kept in the job’s Run History."));
        }
        else if (JobBlueprints.FieldHelp(field) is { } help) footer.Children.Add(Footer(help));
    }
}
