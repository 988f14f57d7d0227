/*
 * The watch window's content: draws the viewer state Taltedex.Core computes (strip of pages,
 * address line, tools bar, stage, notices, the empty and setup screens) and hands every press back
 * to the BrowserViewerController. The stage and the keyboard field are their own views; this page
 * places them and answers the host calls the controller makes (frames, keyboard, page dialogs,
 * clipboard, announcements).
 */
using System;
using System.Threading.Tasks;
using Taltedex.Core.Browser;
using IxdaZo.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;

namespace IxdaZo.Features.Browser;

/// <summary>A bot's browser, watched and taken over: the <see cref="IBrowserViewerHost"/> of one
/// viewer, shown in a <see cref="BrowserWindow"/>.</summary>
public sealed class BrowserViewerPage : UserControl, IBrowserViewerHost, IDisposable
{
    /// <summary>
    /// Four rows, top to bottom: the tab strip, the address row, the stage area and the bottom bar,
    /// which the constructor adds in that order.
    /// </summary>
    private readonly Grid _root = new();
    /// <summary>
    /// Emptied and refilled with one toggle button per tab on every Render.
    /// </summary>
    private readonly StackPanel _tabs = new() { Orientation = Orientation.Horizontal, Spacing = 4 };
    private readonly Button _back = IconButton("\uE72B", "Back");
    private readonly Button _forward = IconButton("\uE72A", "Forward");
    private readonly Button _reload = IconButton("\uE72C", "Reload");
    private readonly TextBox _address = new() { MinWidth = 200 };
    private readonly FontIcon _lock = new() { Glyph = "\uE72E", FontSize = 12 };
    private readonly Button _follow = new() { Content = "Follow Bot" };
    /// <summary>
    /// Written through Show, so it collapses whenever its text is empty.
    /// </summary>
    private readonly TextBlock _notice = Line(13);
    private readonly TextBlock _hint = Line(12, secondary: true);
    /// <summary>
    /// Starts collapsed; Render sets its visibility from AskVisible on each pass.
    /// </summary>
    private readonly StackPanel _ask = new() { Spacing = 2, Visibility = Visibility.Collapsed };
    private readonly TextBlock _askTitle = Line(14, bold: true);
    private readonly TextBlock _askBody = Line(13, secondary: true);
    private readonly TextBlock _blankNote = Line(13, secondary: true);
    /// <summary>
    /// Empty until Attach adds the BrowserStageView to it.
    /// </summary>
    private readonly Grid _stageHost = new();
    /// <summary>
    /// Refilled by RenderEmpty; collapsed when the state has no empty screen.
    /// </summary>
    private readonly StackPanel _empty = new() { Spacing = 10, MaxWidth = 440, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _caption = Line(13, secondary: true);
    private readonly StackPanel _barButtons = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
    /// <summary>
    /// Sits last in the middle grid, so it is layered above the stage, the empty screen and the
    /// notes.
    /// </summary>
    private readonly BrowserKeyField _keys = new();
    private BrowserStageView? _stage;
    private BrowserViewerController? _viewer;
    /// <summary>
    /// The page dialog now on screen. AnswerAsync compares its own box against this field to learn
    /// whether the dialog was dismissed rather than answered.
    /// </summary>
    private ContentDialog? _dialog;
    /// <summary>
    /// Id of the page dialog now shown; ShowPageDialog ignores a second request carrying the same
    /// id, so repeated renders of one dialog don't stack boxes.
    /// </summary>
    private int? _dialogId;
    /// <summary>
    /// Set once by Dispose; Render and TakeKeys check it and do nothing afterwards.
    /// </summary>
    private bool _disposed;

    /// <summary>Runs when the controller takes the browser off the window.</summary>
    public Action? OnDismiss { get; set; }

    /// <summary>Opens the bot's browser settings (the choice dialog).</summary>
    public Action? OnOpenSettings { get; set; }

    /// <summary>
    /// Builds the layout only; no control reports to a controller until Attach wires them.
    /// </summary>
    public BrowserViewerPage()
    {
        AutomationProperties.SetAutomationId(this, "browser.viewer");
        // Lets the page itself hold focus, which TakeKeys relies on so the window's shortcuts
        // receive keys.
        IsTabStop = true;
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The stage row takes all the height left over once the auto rows around it have sized to
        // their content.
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Horizontal scrolling only, so many tabs stay on one line instead of wrapping.
        var strip = new ScrollViewer
        {
            Content = _tabs, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Padding = new Thickness(8, 6, 8, 0),
        };
        _root.Children.Add(strip);

        var addressRow = new Grid { Padding = new Thickness(8, 6, 8, 6), ColumnSpacing = 6 };
        // Six columns, one per cell placed below; only the fifth, the address box, stretches to
        // take the remaining width.
        foreach (var width in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
            addressRow.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        _lock.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(_address, "browser.address");
        AutomationProperties.SetName(_address, "Address");
        UIElement[] cells = [_back, _forward, _reload, _lock, _address, _follow];
        // Cell i goes into column i, so the order back, forward, reload, lock, address, follow
        // must match the widths above.
        for (int i = 0; i < cells.Length; i++) { Grid.SetColumn((FrameworkElement)cells[i], i); addressRow.Children.Add(cells[i]); }
        Grid.SetRow(addressRow, 1);
        _root.Children.Add(addressRow);

        _ask.Children.Add(_askTitle);
        _ask.Children.Add(_askBody);
        // Every child shares one cell; later children are drawn on top of earlier ones.
        var middle = new Grid();
        middle.Children.Add(_stageHost);
        middle.Children.Add(_empty);
        // Not hit-testable, so presses on the notes fall through to the stage beneath them.
        var notes = new StackPanel { Spacing = 4, Margin = new Thickness(12), VerticalAlignment = VerticalAlignment.Bottom, IsHitTestVisible = false };
        notes.Children.Add(_blankNote);
        notes.Children.Add(_ask);
        middle.Children.Add(notes);
        middle.Children.Add(_keys);
        Grid.SetRow(middle, 2);
        _root.Children.Add(middle);

        // Notice, hint, and then a row with the caption on the left and the mode's buttons on the
        // right.
        var bar = new StackPanel { Spacing = 4, Padding = new Thickness(12, 8, 12, 10) };
        bar.Children.Add(_notice);
        bar.Children.Add(_hint);
        var barRow = new Grid { ColumnSpacing = 8 };
        barRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        barRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _caption.VerticalAlignment = VerticalAlignment.Center;
        barRow.Children.Add(_caption);
        Grid.SetColumn(_barButtons, 1);
        barRow.Children.Add(_barButtons);
        bar.Children.Add(barRow);
        Grid.SetRow(bar, 3);
        _root.Children.Add(bar);

        Content = _root;
    }

    /// <summary>Joins the page to its viewer: the stage, the buttons and the keyboard field all
    /// report to it, and the viewer works out its setup.</summary>
    public void Attach(BrowserViewerController viewer)
    {
        // Every handler below captures this viewer directly rather than reading the _viewer field.
        _viewer = viewer;
        // Layout changes of the stage go straight to the controller; StageMetrics reads the
        // resulting sizes back.
        _stage = new BrowserStageView(viewer.Stage, viewer.Name) { OnLayoutChanged = viewer.LayoutChanged };
        _stageHost.Children.Add(_stage);
        _back.Click += (_, _) => viewer.NavigateBack();
        _forward.Click += (_, _) => viewer.NavigateForward();
        _reload.Click += (_, _) => viewer.Reload();
        _follow.Click += (_, _) => viewer.FollowBot();
        // The controller decides whether editing may start. When it does, the full URL replaces
        // the shown text and is selected, so typing overwrites it. When it refuses, the box is
        // left unchanged.
        _address.GotFocus += (_, _) => { if (viewer.TryBeginAddressEdit(out var url)) { _address.Text = url; _address.SelectAll(); } };
        // The EditingAddress check skips ending an edit that Enter or Escape has already closed.
        _address.LostFocus += (_, _) => { if (viewer.EditingAddress) viewer.EndAddressEdit(); };
        _address.KeyDown += (_, e) =>
        {
            // Enter commits the typed text and Escape abandons it. Both hand focus back to the
            // page so window shortcuts work again, and both mark the key handled so it goes no
            // further.
            if (e.Key == VirtualKey.Enter) { viewer.CommitAddress(_address.Text); TakeKeys(); e.Handled = true; }
            else if (e.Key == VirtualKey.Escape) { viewer.EndAddressEdit(); TakeKeys(); e.Handled = true; }
        };
        _keys.OnText = viewer.KeyText;
        _keys.OnKey = viewer.KeyPress;
        _keys.OnCopyShortcut = viewer.CopySelection;
        // The paste task is started and discarded, because the field's callback is synchronous.
        _keys.OnPasteShortcut = () => _ = viewer.PasteAsync();
        _keys.OnSelectAllShortcut = viewer.SelectAll;
        _keys.OnFocusChanged = viewer.KeyboardFocusChanged;
        // When the key field gives up focus, the page takes it.
        _keys.OnRequestFocusClear = TakeKeys;
        // Called only after the stage and every handler are in place.
        viewer.Load();
    }

    /// <summary>The window's own keys: Escape steps back, Ctrl+L edits the address, Ctrl+R or F5
    /// reloads, Alt+arrows go back and forward. True when the key was used.</summary>
    public bool HandleWindowKey(VirtualKey key, bool ctrl, bool alt)
    {
        // Returns false before Attach, after Dispose, and whenever the address box holds focus in
        // any focus state. Escape or Ctrl+R typed into the address therefore stay with the box.
        if (_viewer is not { } viewer || _address.FocusState != FocusState.Unfocused) return false;
        switch (key)
        {
            case VirtualKey.Escape: viewer.Escape(); return true;
            // Requires Ctrl without Alt, so Ctrl+Alt+L returns false.
            case VirtualKey.L when ctrl && !alt: _address.Focus(FocusState.Keyboard); return true;
            // Falls through to F5: Ctrl+R and F5 both reload, and F5 reloads whatever modifiers
            // are held.
            case VirtualKey.R when ctrl && !alt:
            case VirtualKey.F5: viewer.Reload(); return true;
            // Alt without Ctrl; Ctrl+Alt+Left is not used.
            case VirtualKey.Left when alt && !ctrl: viewer.NavigateBack(); return true;
            case VirtualKey.Right when alt && !ctrl: viewer.NavigateForward(); return true;
            default: return false;
        }
    }

    // ------------------------------------------------------------ IBrowserViewerHost

    public void Render(BrowserViewerState state)
    {
        // Ignored before Attach and after Dispose.
        if (_disposed || _viewer is not { } viewer) return;
        _tabs.Children.Clear();
        foreach (var tab in state.Tabs)
        {
            // Each click handler keeps its own tab's id. The label falls back to the URL when the
            // title is empty, and the tooltip always shows the URL.
            var id = tab.Id;
            var button = new ToggleButton
            {
                Content = new TextBlock { Text = tab.Title.Length > 0 ? tab.Title : tab.Url, MaxWidth = 200, TextTrimming = TextTrimming.CharacterEllipsis },
                IsChecked = id == state.CurrentTabId,
            };
            ToolTipService.SetToolTip(button, tab.Url);
            button.Click += (_, _) => viewer.ShowTab(id);
            _tabs.Children.Add(button);
        }
        // Visible only with a page open and following off. For example, HasPage true and Follow
        // false shows the button; Follow true hides it.
        _follow.Visibility = state.HasPage && !state.Follow ? Visibility.Visible : Visibility.Collapsed;
        // Navigation needs a page, a live one rather than the last page shown, and control. While
        // only watching, with Mine false, all three buttons are disabled.
        var nav = state.HasPage && !state.ShowingLastPage && state.Mine;
        _back.IsEnabled = _forward.IsEnabled = _reload.IsEnabled = nav;
        _address.Visibility = state.AddressVisible ? Visibility.Visible : Visibility.Collapsed;
        _lock.Visibility = state.AddressVisible && state.AddressSecure ? Visibility.Visible : Visibility.Collapsed;
        // The address can be read but not typed into unless the user holds control.
        _address.IsReadOnly = !state.Mine;
        // While the address is being typed, the typed text stays.
        if (!state.EditingAddress) _address.Text = state.AddressText;

        // Hiding the stage host leaves the empty screen and the notes in the middle area.
        _stageHost.Visibility = state.StageHidden ? Visibility.Collapsed : Visibility.Visible;
        RenderEmpty(state.Empty, viewer);
        _blankNote.Text = state.BlankNoteBody;
        _blankNote.Visibility = state.BlankNoteVisible ? Visibility.Visible : Visibility.Collapsed;
        _askTitle.Text = state.AskTitle;
        _askBody.Text = state.AskBody;
        _ask.Visibility = state.AskVisible ? Visibility.Visible : Visibility.Collapsed;
        Show(_notice, state.NoticeText);
        // The pacing summary fills in when there is no hint; when both are empty, the line
        // collapses.
        Show(_hint, state.HintText.Length > 0 ? state.HintText : state.PacingSummary);
        RenderBar(state.Bar, viewer);
    }

    /// <summary>
    /// Does nothing before Attach, because _stage is still null.
    /// </summary>
    public void ShowFrame(BrowserDecodedImage image, BrowserSize pageSize) => _stage?.Show(image, pageSize);

    public void ClearStage() => _stage?.Clear();

    public void Announce(string text)
    {
        // Reuses the page's automation peer or creates one. MostRecent lets a newer announcement
        // replace pending ones instead of queuing behind them.
        var peer = FrameworkElementAutomationPeer.FromElement(this) ?? FrameworkElementAutomationPeer.CreatePeerForElement(this);
        peer?.RaiseNotificationEvent(AutomationNotificationKind.Other, AutomationNotificationProcessing.MostRecent, text, "browser");
    }

    public void CopyText(string text) => SafeClipboard.TrySetText(text);

    /// <summary>
    /// Null when the clipboard cannot be read or holds no text.
    /// </summary>
    public async Task<string?> ReadClipboardAsync() =>
        SafeClipboard.TryGetContent() is { } content && content.Contains(StandardDataFormats.Text) ? await content.GetTextAsync() : null;

    public bool KeyboardFocused => _keys.IsFocused;

    public BrowserKeyboardSlot? FocusedSlot => _keys.FocusedSlot;

    public void RaiseKeyboard(BrowserKeyboardSlot slot, BrowserKeyboardKind kind) => _keys.Raise(slot, kind);

    public void UpdateKeyboard(BrowserKeyboardKind kind) => _keys.UpdateKind(kind);

    public void LowerKeyboard() => _keys.Lower();

    /// <summary>The page itself takes focus, so keys reach the window's shortcuts.</summary>
    public void TakeKeys()
    {
        // Programmatic focus on the page, so the key field and the address box lose it.
        if (!_disposed) Focus(FocusState.Programmatic);
    }

    public void ShowPageDialog(BrowserPageDialog dialog)
    {
        // Shows nothing when the page is not in a visual tree, has no viewer, or already shows
        // this dialog's id.
        if (XamlRoot is null || _viewer is not { } viewer || _dialogId == dialog.Id) return;
        // Only one ContentDialog can be open at a time, so any earlier box is hidden first; its
        // pending answer is then dropped.
        DismissPageDialog();
        var body = new StackPanel { Spacing = 8 };
        if (dialog.Message.Length > 0) body.Children.Add(Line(14, text: dialog.Message));
        TextBox? field = null;
        ListView? accounts = null;
        if (dialog.Kind == BrowserPageDialogKind.Prompt)
            body.Children.Add(field = new TextBox { Text = dialog.DefaultText });
        if (dialog.Kind == BrowserPageDialogKind.Accounts && dialog.Accounts.Count > 0)
        {
            accounts = new ListView { SelectionMode = ListViewSelectionMode.Single };
            // Each row is the name followed by the email in parentheses, or the name alone when
            // the email is empty. The first account is preselected.
            foreach (var a in dialog.Accounts) accounts.Items.Add(a.Email.Length > 0 ? $"{a.Name} ({a.Email})" : a.Name);
            accounts.SelectedIndex = 0;
            body.Children.Add(accounts);
        }
        var box = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = dialog.Title.Length > 0 ? dialog.Title : dialog.Site,
            Content = body,
            PrimaryButtonText = dialog.Kind == BrowserPageDialogKind.Leave ? "Leave" : "OK",
            CloseButtonText = dialog.Kind == BrowserPageDialogKind.Alert ? "" : "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        // The box and its id are recorded before awaiting, so AnswerAsync can later tell whether
        // it is still the current dialog.
        _dialog = box;
        _dialogId = dialog.Id;
        // Getters are passed instead of values, so the field text and the selection are read when
        // the box closes. A selection of -1 becomes null.
        _ = AnswerAsync(box, dialog.Id, viewer, () => field?.Text, () => accounts?.SelectedIndex is >= 0 and var i ? i : null);
    }

    public void DismissPageDialog()
    {
        // Clearing the fields before Hide means the AnswerAsync awaiting this box finds itself
        // replaced and sends no answer.
        var open = _dialog;
        _dialog = null;
        _dialogId = null;
        open?.Hide();
    }

    public void OfferPopupsUpdate(bool useUpdateSheet, string helperName)
    {
        // No offer without a visual tree or a viewer.
        if (XamlRoot is null || _viewer is not { } viewer) return;
        var box = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Update the Browser Add‑on?",
            Content = Line(14, text: "A newer add‑on lets popups, sign‑in windows and boxes a page shows reach this PC when you take over."),
            PrimaryButtonText = useUpdateSheet ? BrowserEmptyCopy.UpdateButton : "Ask " + helperName + " to Update It",
            CloseButtonText = "Not Now",
            DefaultButton = ContentDialogButton.Primary,
        };
        // On the primary button, StartUpdate runs when the update sheet is used and AskForUpdate
        // otherwise; any other result does nothing.
        _ = OfferAsync(box, useUpdateSheet ? viewer.StartUpdate : viewer.AskForUpdate);
    }

    public void ShowInstallFailure(string helperName, string reason)
    {
        // The viewer may already be gone, so the main window carries the message.
        var root = XamlRoot ?? App.Window?.Content?.XamlRoot;
        // With no root anywhere, the failure message is dropped.
        if (root is null) return;
        _ = SafeDialog.ShowAsync(root, new ContentDialog
        {
            Title = "Couldn’t Ask " + helperName,
            Content = Line(14, text: reason),
            CloseButtonText = "OK",
        });
    }

    /// <summary>The plugins screen opens in the main window, so that window comes forward.</summary>
    public void OpenPlugins() => App.Window?.Activate();

    /// <summary>
    /// Leaves it to whatever the window assigned; does nothing when unset.
    /// </summary>
    public void Dismiss() => OnDismiss?.Invoke();

    /// <summary>
    /// Before Attach, or when the stage has no metrics yet, reports zero size at scale 1.
    /// </summary>
    public (double Width, double Height, double Scale) StageMetrics =>
        _stage?.Metrics is { } m ? (m.WidthDip, m.HeightDip, m.Scale) : (0, 0, 1);

    public void Dispose()
    {
        // Repeated calls return here, so the teardown runs once.
        if (_disposed) return;
        _disposed = true;
        // Because DismissPageDialog clears _dialog first, a pending AnswerAsync sends nothing to
        // the controller.
        DismissPageDialog();
        _stage?.Clear();
        // With _viewer null, Render, ShowPageDialog, HandleWindowKey and OfferPopupsUpdate return
        // early.
        _viewer = null;
    }

    // ------------------------------------------------------------ drawing

    private void RenderEmpty(BrowserViewerEmptyState? empty, BrowserViewerController viewer)
    {
        // Rebuilt from scratch on every render, in this order: spinner, title, body, action,
        // problem, settings link.
        _empty.Children.Clear();
        _empty.Visibility = empty is null ? Visibility.Collapsed : Visibility.Visible;
        if (empty is null) return;
        if (empty.Spinner) _empty.Children.Add(new ProgressRing { IsActive = true, Width = 28, Height = 28 });
        if (empty.Title.Length > 0) _empty.Children.Add(Line(18, bold: true, text: empty.Title, center: true));
        if (empty.Body.Length > 0) _empty.Children.Add(Line(14, secondary: true, text: empty.Body, center: true));
        if (!string.IsNullOrEmpty(empty.ActionTitle))
        {
            // The action's enabled state comes from the controller; the accent style applies only
            // when the resource exists.
            var action = new Button { Content = empty.ActionTitle, IsEnabled = empty.ActionEnabled, HorizontalAlignment = HorizontalAlignment.Center, Style = AccentStyle() };
            AutomationProperties.SetAutomationId(action, "browser.empty.action");
            action.Click += (_, _) => viewer.RunEmptyAction();
            _empty.Children.Add(action);
        }
        if (!string.IsNullOrEmpty(empty.ProblemText))
        {
            var problem = Line(13, text: empty.ProblemText, center: true);
            // The problem line uses the critical fill brush instead of the primary text brush.
            problem.Foreground = ThemeBrushes.Get("SystemFillColorCriticalBrush");
            _empty.Children.Add(problem);
        }
        // The settings hint: the bot's browser can be chosen from here.
        if (empty.Icon && OnOpenSettings is { } open)
        {
            // Added only when the empty state asks for the icon and the window supplied
            // OnOpenSettings.
            var settings = new HyperlinkButton { Content = "Browser Settings…", HorizontalAlignment = HorizontalAlignment.Center };
            settings.Click += (_, _) => open();
            _empty.Children.Add(settings);
        }
    }

    private void RenderBar(BrowserViewerBarState bar, BrowserViewerController viewer)
    {
        _barButtons.Children.Clear();
        // While Waiting, the caption prefers WaitingText, then Caption, then empty; in other modes
        // it is Caption or empty. An empty caption collapses.
        Show(_caption, bar.Mode == BrowserViewerBarMode.Waiting ? bar.WaitingText ?? bar.Caption ?? "" : bar.Caption ?? "");
        // Watch offers Take Control, Waiting offers Cancel, and Mine offers the keyboard toggle
        // and Give Back. Any other mode leaves the bar without buttons.
        switch (bar.Mode)
        {
            case BrowserViewerBarMode.Watch:
                AddBarButton("Take Control", "browser.take", viewer.TakeControl, bar.TakeEnabled, accent: true);
                break;
            case BrowserViewerBarMode.Waiting:
                AddBarButton("Cancel", "browser.cancel-take", viewer.CancelTake, true);
                break;
            case BrowserViewerBarMode.Mine:
                // The label follows bar.Typing: Hide Keyboard while typing, Keyboard otherwise.
                AddBarButton(bar.Typing ? "Hide Keyboard" : "Keyboard", "browser.keyboard", viewer.ToggleKeyboard, true);
                AddBarButton("Give Back", "browser.give-back", viewer.GiveBack, true, accent: true);
                break;
        }
    }

    private void AddBarButton(string title, string id, Action click, bool enabled, bool accent = false)
    {
        // Each call adds one button to the bar, which RenderBar has just emptied.
        var button = new Button { Content = title, IsEnabled = enabled };
        if (accent) button.Style = AccentStyle();
        AutomationProperties.SetAutomationId(button, id);
        button.Click += (_, _) => click();
        _barButtons.Children.Add(button);
    }

    private async Task AnswerAsync(ContentDialog box, int id, BrowserViewerController viewer, Func<string?> text, Func<int?> account)
    {
        ContentDialogResult result;
        // A failed show, such as another dialog already open or the root gone, counts as None,
        // meaning not confirmed.
        try { result = await box.ShowAsync(); }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException) { result = ContentDialogResult.None; }
        // A box the controller dismissed itself has no answer to give.
        if (_dialog != box) return;
        _dialog = null;
        _dialogId = null;
        // Confirmed only for the primary button. Text is null when no prompt field exists, and
        // account is null when there is no list or nothing is selected.
        viewer.AnswerDialog(id, result == ContentDialogResult.Primary, text(), account());
    }

    private static async Task OfferAsync(ContentDialog box, Action accept)
    {
        // The accept action runs only when the primary button closed the box.
        if (await SafeDialog.ShowAsync(box.XamlRoot, box) == ContentDialogResult.Primary) accept();
    }

    private static void Show(TextBlock block, string text)
    {
        block.Text = text;
        // An empty string collapses the block, so blank notices take no space.
        block.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Every line wraps. Secondary picks the secondary text brush, and center only changes the text
    /// alignment.
    /// </summary>
    private static TextBlock Line(double size, bool secondary = false, bool bold = false, string text = "", bool center = false) => new()
    {
        Text = text,
        FontSize = size,
        TextWrapping = TextWrapping.Wrap,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        TextAlignment = center ? TextAlignment.Center : TextAlignment.Left,
        Foreground = ThemeBrushes.Get(secondary ? "TextFillColorSecondaryBrush" : "TextFillColorPrimaryBrush"),
    };

    private static Button IconButton(string glyph, string name)
    {
        // Icon-only content has no readable text, so the name is given to automation and shown as
        // the tooltip.
        var button = new Button { Content = new FontIcon { Glyph = glyph, FontSize = 14 }, Padding = new Thickness(8, 6, 8, 6) };
        AutomationProperties.SetName(button, name);
        ToolTipService.SetToolTip(button, name);
        return button;
    }

    /// <summary>
    /// Null when the resource is missing, which leaves the button with its default style.
    /// </summary>
    private static Style? AccentStyle() =>
        Application.Current.Resources.TryGetValue("AccentButtonStyle", out var style) ? style as Style : null;
}
