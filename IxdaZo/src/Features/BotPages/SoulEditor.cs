using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Taltedex.Core.BotPages;
using Windows.System;
using IxdaZo.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using ContentDialog = Microsoft.UI.Xaml.Controls.ContentDialog;
using ProfileNames = Taltedex.Core.BotPages.ProfileName;

namespace IxdaZo.Features.BotPages;

/// <summary>One bot's Instructions, with a page-local Edit → Save/Cancel toggle.</summary>
internal sealed class SoulEditor : Screen
{
    private readonly string profile;
    private readonly string botName;

    /// <summary>
    /// Kept for the page's lifetime rather than rebuilt, so typed text survives every Redraw. Build
    /// detaches it from its old parent before reusing it.
    /// </summary>
    private readonly TextBox _text;
    private readonly Button _edit;
    private readonly Button _cancel;
    private readonly Button _save;

    private string _baseText;
    /// <summary>
    /// This is not always the hash of _baseText. After a draft is restored it is the hash of the
    /// text that draft started from, which is what the gateway copy gets compared against on save.
    /// </summary>
    private string _baseHash;
    private bool _baseExists;
    /// <summary>
    /// A newer gateway copy seen during a save. Discard adopts it instead of returning to
    /// _baseText.
    /// </summary>
    private SoulDocument? _theirs;
    private bool _loaded;
    private bool _loading;
    private bool _editing;
    private bool _saving;
    private bool _dirty;
    private string? _loadFailure;
    private string? _failure;
    private DispatcherTimer? _draftTimer;
    private bool _wired;
    private UIElement? _hint;

    public SoulEditor(string profile, string botName)
    {
        this.profile = profile;
        this.botName = botName;
        _text = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            // No spellcheck or autocorrect.
            IsReadOnly = true,
            IsSpellCheckEnabled = false,
            IsTextPredictionEnabled = false,
            FontFamily = Kit.Res<FontFamily>("CodeFont"),
            FontSize = 14,
            BorderThickness = new(0),
            Padding = new(16, 12, 16, 24),
            Background = null,
        };
        _edit = new Button { Content = "Edit" };
        _cancel = new Button { Content = "Cancel" };
        _save = new Button { Content = "Save" };
        _text.TextChanged += (_, _) =>
        {
            if (_hint is not null) _hint.Visibility = _text.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        };

        // Empty and equal until the file has arrived: there is nothing to edit and no text to be
        // dirty against.
        _baseText = "";
        _baseHash = SoulDraft.Hash("");
    }

    /// <summary>Read on demand so a response after navigation still goes to the current gateway,
    /// not one captured when this page opened.</summary>
    private ProfilesApi Api => new(Host.Gateway);

    public override string Title => "Instructions";
    private bool CanEdit => _loaded;

    public override IEnumerable<UIElement> Bar()
    {
        if (_editing)
        {
            // A failed save keeps Save available even when the text is clean, matching the guard
            // in Save.
            var bar = SoulRules.BarFor(_dirty || _failure is not null, _saving);
            _cancel.IsEnabled = bar.CancelEnabled;
            _save.IsEnabled = bar.SaveEnabled;
            _save.Content = bar.SaveTitle;
            return [_cancel, _save];
        }

        if (!CanEdit) return [];

        // Re-evaluated each time the bar is built, so Edit tracks the gateway's online state.
        _edit.IsEnabled = Host.Online;
        return [_edit];
    }

    public override void Shown()
    {
        // Shown runs on every return to the page, and wiring more than once would stack the
        // handlers.
        if (!_wired)
        {
            _wired = true;
            _save.Style = Kit.Res<Style>("AccentButtonStyle");
            AutomationProperties.SetAutomationId(_edit, "soul.edit");
            AutomationProperties.SetAutomationId(_text, "soul.text");
            AutomationProperties.SetName(_text, "Instructions");
            _edit.Click += (_, _) => BeginEditing();
            _cancel.Click += (_, _) => Cancel();
            _save.Click += (_, _) => Save();
            _text.TextChanged += (_, _) => TextChanged();

            // Ctrl+S.
            var save = new KeyboardAccelerator { Key = VirtualKey.S, Modifiers = VirtualKeyModifiers.Control };
            save.Invoked += (_, e) =>
            {
                // Marked handled so Ctrl+S goes no further. It only saves while editing.
                e.Handled = true;
                if (_editing) Save();
            };
            _text.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
            _text.KeyboardAccelerators.Add(save);
        }
        // The file is loaded only on the first showing; later reloads come from Refresh.
        if (!_loaded && !_loading) _ = Load();
    }

    /// <summary>
    /// The draft is written immediately, then the timer is stopped so no pending tick fires after
    /// leaving.
    /// </summary>
    public override void Left() { KeepDraftNow(); _draftTimer?.Stop(); }

    public override void Refresh()
    {
        // Refreshing never stomps on a document someone is editing.
        if (!_editing) _ = Load();
    }

    public override bool Escape()
    {
        if (!_editing) return false;
        _ = Cancel();
        return true;
    }

    public override async Task<bool> CanLeave()
    {
        if (!_editing || !_dirty) return true;
        if (!await AskDiscard()) return false;
        Discard();
        return true;
    }

    // MARK: - Loading

    private async Task Load()
    {
        _loading = true;
        _loadFailure = null;
        Redraw();
        try
        {
            var doc = await Api.SoulAsync(profile, default);
            // _loading is cleared inside the same UI callback that shows the document, so the page
            // never sees neither state.
            Host.Ui(() => { _loading = false; if (!_editing) Show(doc); });
        }
        catch (Exception e)
        {
            // A 404 means the bot itself is gone, not that the fetch failed.
            var gone = PagesRest.Status(e) == 404;
            Host.Ui(() =>
            {
                _loading = false;
                _loadFailure = gone ? "This bot isn’t on your gateway any more." : PagesRest.Reason(e);
                Redraw();
            });
        }
    }

    private void Show(SoulDocument doc)
    {
        // The base is set before the box text, so a TextChanged raised by that assignment compares
        // against the new base.
        _baseText = doc.Content;
        _baseHash = SoulDraft.Hash(doc.Content);
        _baseExists = doc.Exists;
        _loaded = true;
        _theirs = null;
        _text.Text = doc.Content;
        _dirty = false;
        Redraw();

        // Runs after every load, including after Adopt, which has already removed the draft.
        _ = OfferDraft();
    }

    private async Task OfferDraft()
    {
        var account = Host.Account;
        var draft = ProfilesPage.Drafts.Read(account, profile);
        if (draft is null) return;

        // Any outcome other than Offer deletes the draft without asking.
        if (SoulRules.OfferFor(draft, _baseText) != SoulRules.DraftOffer.Offer)
        {
            ProfilesPage.Drafts.Remove(account, profile);           // kept it for nothing
            return;
        }

        var restore = new ContentDialog
        {
            Title = "Restore Unsaved Changes?",
            Content = Kit.Text(SoulRules.RestoreMessage(botName)),
            PrimaryButtonText = "Restore",
            CloseButtonText = "Discard",
            DefaultButton = ContentDialogButton.Primary,
        };
        var choice = await Kit.Show(Root, restore);
        if (choice == ContentDialogResult.Primary)
        {
            // The offer round-trip is asynchronous. Never clobber an edit or a completed save
            // that arrived while the dialog was up.
            if (!_loaded || _editing) return;

            // Editing starts first, so the box is writable and _dirty is computed while _editing
            // is true.
            BeginEditing();
            // _baseText stays the loaded file, but the hash goes back to the draft's base. A
            // gateway change made since the draft was written is then still caught on save.
            _baseHash = draft.BaseHash;
            _text.Text = draft.Text;
            _text.Select(_text.Text.Length, 0);                              // caret to the end
            // keepDraft is false so the draft that was just read is not written straight back.
            TextChanged(keepDraft: false);
        }
        else if (choice == ContentDialogResult.None)
        {
            ProfilesPage.Drafts.Remove(account, profile);          // so it isn't offered again
        }
    }

    // MARK: - Editing

    private void BeginEditing()
    {
        if (!CanEdit || _editing) return;
        _failure = null;
        _editing = true;
        _text.IsReadOnly = false;
        Redraw();
        _text.Focus(FocusState.Programmatic);
        _text.Select(_text.Text.Length, 0);
    }

    private void EndEditing()
    {
        _draftTimer?.Stop();
        _text.IsReadOnly = true;
        _failure = null;
        _saving = false;
        _dirty = false;
        _editing = false;
        Redraw();
    }

    /// <summary>Re-derives the dirty flag and, while editing, restarts the timer that keeps a draft
    /// of unsaved text.</summary>
    private void TextChanged(bool keepDraft = true)
    {
        var previous = _dirty;
        // Dirty compares the text itself against _baseText, never the hash.
        _dirty = _text.Text != _baseText;
        if (previous != _dirty) RedrawBar();
        if (!keepDraft || !_editing) return;
        _draftTimer ??= MakeTimer();
        // The timer is restarted on every keystroke. Keys at 0.0, 0.4 and 0.9 s give a single
        // draft write at about 1.9 s.
        _draftTimer.Stop();
        _draftTimer.Start();
    }

    /// <summary>A burst of typing is one draft write carrying the latest text.</summary>
    private DispatcherTimer MakeTimer()
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            KeepDraftNow();
        };
        return timer;
    }

    /// <summary>Bring the draft up to the text, now: the pause, page movement, and closing.</summary>
    private void KeepDraftNow()
    {
        if (!_editing || !_loaded) return;
        _draftTimer?.Stop();
        var account = Host.Account;
        if (!_dirty)
        {
            // Back to what's on disk: the draft goes, so nothing is offered about an edit that
            // isn't there.
            ProfilesPage.Drafts.Remove(account, profile);
            return;
        }

        // Off the thread that typed.
        var draft = new SoulDraft(_text.Text, _baseHash);
        var bot = profile;
        _ = Task.Run(() => ProfilesPage.Drafts.Write(draft, account, bot));
    }

    // MARK: - Saving

    private async Task<bool> AskDiscard()
    {
        var discard = new ContentDialog
        {
            Title = "Discard Changes?",
            Content = Kit.Text("Your Instructions edits have not been saved."),
            PrimaryButtonText = "Discard Changes",
            CloseButtonText = "Keep Editing",
            DefaultButton = ContentDialogButton.Close,
        };
        return await Kit.Show(Root, discard) == ContentDialogResult.Primary;
    }

    private async Task Cancel()
    {
        // A cancel during a save is ignored, so the text can't change under an in-flight write.
        if (!_editing || _saving) return;

        if (!_dirty)
        {
            EndEditing();
            return;
        }
        if (await AskDiscard()) Discard();
    }

    /// <summary>If a newer copy on the gateway was found while saving (`_theirs`), discarding
    /// adopts it rather than going back to `_baseText`.</summary>
    private void Discard()
    {
        if (!_editing || _saving) return;                // never pull the text out mid-save
        if (_theirs is { } theirs) { Adopt(theirs); return; }

        _text.Text = _baseText;
        // The hash is reset to match the base, since a restored draft may have pointed it at an
        // older base.
        _baseHash = SoulDraft.Hash(_baseText);
        ProfilesPage.Drafts.Remove(Host.Account, profile);          // discarded, so not offered again
        EndEditing();
    }

    private async Task Save()
    {
        // && binds before ||. Save returns when not editing, when already saving, or when clean
        // with no failed save to retry.
        if (!_editing || _saving || !_dirty && _failure is null) return;   // consciously saving an empty file is legitimate
        var sent = _text.Text;
        _saving = true;
        _failure = null;
        Redraw();

        try
        {
            var now = await Api.SoulAsync(profile, default);
            // If the gateway already holds exactly this text, it counts as saved and no write is
            // sent.
            if (now.Exists && now.Content == sent)
            {
                Host.Ui(() => Saved(sent));
                return;
            }
            if (SoulRules.ChangedOnGateway(_baseHash, _baseExists, now))
            {
                // _saving is cleared before asking, so the Replace choice can enter Save again
                // past its guard.
                Host.Ui(() => { _saving = false; Redraw(); });
                await AskReplace(now);
                return;
            }
            await Api.SaveSoulAsync(profile, sent, default);
            Host.Ui(() => Saved(sent));
        }
        catch (Exception e)
        {
            // Only a fixed note is logged, never the text or the error reason.
            AppLog.Note("config", "soul save failed");
            Host.Ui(() => { _saving = false; _failure = PagesRest.Reason(e); Redraw(); });
        }
    }

    /// <summary>
    /// What was written is on the gateway, so it stops being unsaved and stops being offered back.
    /// If something was typed while the save was in flight, the dirty flag is re-derived rather
    /// than cleared.
    /// </summary>
    private void Saved(string sent)
    {
        _saving = false;
        _baseText = sent;
        _baseHash = SoulDraft.Hash(sent);
        _baseExists = true;                                              // the file is there now
        _theirs = null;
        ProfilesPage.Drafts.Remove(Host.Account, profile);                 // what wasn't saved is, now
        Host.Hud("Instructions Saved");
        // Text typed during the save keeps the page editing and starts a draft of it.
        if (_text.Text == sent) EndEditing();
        else TextChanged();                                              // left keeping a draft of the rest
        Redraw();
    }

    /// <summary>The file changed on the gateway since it was opened: replace it, take theirs, or cancel.</summary>
    private async Task AskReplace(SoulDocument now)
    {
        // Set before the dialog so that Cancel, and any later Discard, adopts this copy.
        _theirs = now;
        var replace = new ContentDialog
        {
            Title = "Instructions Changed on Your Gateway",
            Content = Kit.Text("Someone else changed this file since you opened it."),
            PrimaryButtonText = "Replace It",
            SecondaryButtonText = "Use Their Version",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        var choice = await Kit.Show(Root, replace);
        if (choice == ContentDialogResult.Primary)
        {
            // Rebasing onto their copy lets the next Save write over it. That Save re-reads the
            // gateway, so a further change prompts again.
            _baseHash = SoulDraft.Hash(now.Content);
            _baseExists = now.Exists;
            await Save();
        }
        else if (choice == ContentDialogResult.Secondary)
        {
            Adopt(now);
        }
    }

    private void Adopt(SoulDocument doc)
    {
        // The draft is removed before Show, so the OfferDraft that Show starts finds nothing to
        // offer.
        ProfilesPage.Drafts.Remove(Host.Account, profile);
        EndEditing();
        Show(doc);
    }

    // MARK: - Building

    public override UIElement Build()
    {
        if (_loadFailure is not null)
            return Kit.Error("Couldn’t Load Instructions", _loadFailure, () => _ = Load());
        if (!_loaded)
            return Kit.Loading("Loading Instructions…");

        // A UIElement can have only one parent, so the box is detached from the previous layout
        // first.
        if (_text.Parent is Panel old) old.Children.Remove(_text);

        var lay = new Grid { MaxWidth = 900 };
        lay.RowDefinitions.Add(new() { Height = GridLength.Auto });
        lay.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });

        if (Notice() is { } notice) lay.Children.Add(notice);

        Grid.SetRow(_text, 1);
        lay.Children.Add(_text);

        // The hint is added only when the box is empty at build time. After that it is hidden or
        // shown as the text changes.
        _hint = null;
        if (_text.Text.Length == 0)
        {
            // Empty → show the placeholder as a label over the box.
            var hint = Kit.Text("This bot has no instructions yet. What you write here tells the bot who it is.", 14, Kit.Tertiary);
            hint.Margin = new(21, 12, 21, 0);                 // clears the border and padding of the box it overlaps
            hint.IsHitTestVisible = false;
            AutomationProperties.SetAutomationId(hint, "soul.placeholder");
            Grid.SetRow(hint, 1);
            lay.Children.Add(hint);

            // Toggle it with the content it describes.
            _hint = hint;
        }

        return lay;
    }

    /// <summary>One status area: a failed save, or the note that the gateway is offline.</summary>
    private UIElement? Notice()
    {
        // A save failure is only shown while editing, since EndEditing clears it.
        if (_failure is not null && _editing)
        {
            var note = new StackPanel { Spacing = 4 };
            note.Children.Add(Kit.Text("Couldn’t Save Instructions", 15, Kit.Red, bold: true));
            note.Children.Add(Kit.Text(_failure, 13, wrap: true, maxLines: 4));
            var retry = Kit.Push("Try Again", () => Save());
            retry.Margin = new(0, 6, 0, 0);
            AutomationProperties.SetAutomationId(retry, "soul.save-failure.retry");
            note.Children.Add(retry);

            var card = Kit.Card(Kit.Row(note, minHeight: 44));
            card.Margin = new(16, 8, 16, 4);
            return card;
        }

        if (_loaded && !Host.Online && !_editing)
        {
            var note = new StackPanel();
            note.Children.Add(Kit.Text("You can change this once your gateway is back.", 13, Kit.Secondary));

            var card = Kit.Card(Kit.Row(note, minHeight: 44));
            card.Margin = new(16, 8, 16, 4);
            return card;
        }

        return null;
    }
}
