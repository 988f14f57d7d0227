using Taltedex.Core;
using Taltedex.Core.BotPages;
using Taltedex.Core.Composer;
using Taltedex.Core.Model;
using IxdaZo.Controls;
using IxdaZo.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.IO;
using Windows.System;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;

namespace IxdaZo.Features.BotPages;

/// Bots, as a page hosting the profile list and the pages pushed from it.
public sealed partial class ProfilesPage : PageHost
{
    protected override Screen First(object argument)
    {
        var list = new ProfilesList();
        // Arriving with "new" opens the composer once this is current, so it is
        // not covered by the page it slides over.
        if (argument as string == "new") DispatcherQueue.TryEnqueue(() => NewBotDialog.ShowAsync(this));
        return list;
    }

    protected override void Reopened(object argument)
    {
        // The page is already current here, so the composer opens at once instead of being queued.
        if (argument as string == "new") NewBotDialog.ShowAsync(this);
    }

    // The one draft store for this window, kept under the cache folder.
    public static SoulDraftStore Drafts { get; } = new(Path.Combine(AppPaths.Root, "cache", "pages"));
}

/// One row per installed bot: the head, its name, and its model as the
/// right-hand value.
internal sealed class ProfilesList : Screen
{
    /// <summary>
    /// A new client is built on every access, so it always uses the host's current gateway.
    /// </summary>
    ProfilesApi Api => new(Host.Gateway);

    public override string Title => "Bot Profiles";

    bool _loaded;
    string _failure;                   // set only with nothing to show
    string _stale;                     // set when a refresh behind real rows failed
    IReadOnlyList<ProfileRow> _rows = [];
    string _renaming;                  // the bot a request is in flight for
    readonly PageSearchBox _search = new("Search Profiles");
    /// <summary>
    /// Starting true means only a real offline-to-online change triggers a reload.
    /// </summary>
    bool _wasOnline = true;

    public ProfilesList()
    {
        _search.QueryChanged += _ => Redraw();
    }

    public override IEnumerable<UIElement> Bar() => [_search];

    public override void Shown()
    {
        _search.FocusOn(Host);
        // Reloads on the way back online. Unsubscribing first keeps a list that
        // is shown again from subscribing twice.
        Host.OnlineChanged -= Link;
        _wasOnline = Host.Online;
        Host.OnlineChanged += Link;
        // Not every visit: only while nothing has loaded yet.
        if (!_loaded) Load();
    }

    public override void Left() => Host.OnlineChanged -= Link;

    void Link(bool online)
    {
        // Reloads only on the offline-to-online edge, and only when nothing has loaded or the last
        // refresh failed. Rows that are already current are not fetched again.
        if (online && !_wasOnline)
        {
            if (!_loaded || _stale is not null) Load();
        }
        _wasOnline = online;
    }

    public override void Refresh() => Load();

    // MARK: model + actions ----------------------------------------

    internal ProfileRow Row(string name) => _rows.FirstOrDefault(r => r.Name == name);

    internal IReadOnlyList<ProfileRow> Rows => _rows;
    internal string Renaming => _renaming;

    public void Load()
    {
        var gateway = Host.Gateway;
        // With no gateway nothing starts, and the page keeps showing its loading or error view.
        if (gateway is null) return;
        // Not awaited. Read catches its own failures and reports them through _failure or _stale.
        _ = Read();
    }

    internal async Task Read()
    {
        try
        {
            var fresh = await Api.ListAsync();
            // Results are applied on the UI thread, because the await may resume off it.
            Host.Ui(() =>
            {
                _rows = fresh;
                _loaded = true;
                _failure = null;
                _stale = null;
                Redraw();
                // Also redraws a page pushed over this list, so it reflects the fresh rows.
                Host.Top?.Redraw();
            });
        }
        catch (Exception exception)
        {
            // Not-available gets its own line. A stale refresh keeps the rows
            // and says so.
            var text = PagesRest.IsNotAvailable(exception)
                ? "Not available on this Taltedex. Updating Taltedex may add it."
                : PagesRest.Reason(exception);
            AppLog.Note("pages", "profiles list failed");
            Host.Ui(() =>
            {
                // The first load failing shows the error page. A failure with rows already shown
                // keeps them and adds a footer.
                if (_rows.Count == 0) _failure = text; else _stale = text;
                Redraw();
            });
        }
    }

    /// The client's loaded entry for this profile, when one has arrived.
    /// Supplies the display name, which the rows do not carry.
    internal Bot Bot(ProfileRow row) => Host.Client?.Bots?.FirstOrDefault(b => b.Name == row.Name);
    internal string TitleOf(ProfileRow row) => ProfileName.Title(row, Bot(row)?.DisplayName);
    internal string ModelName(ProfileRow row) => row.Model is { } m ? ModelNames.DisplayModelName(m) : null;
    internal string Subtitle(ProfileRow row) => ProfileName.Subtitle(ModelName(row), row.SkillCount);

    internal bool CanWrite => Host.Online;
    /// <summary>
    /// The default profile is never renamed or deleted. While offline, or while a rename is in
    /// flight, no row can change.
    /// </summary>
    internal bool CanChange(ProfileRow row) => CanWrite && !row.IsDefault && _renaming is null;

    public override UIElement Build()
    {
        // There are three states: neither flag set means loading, _failure alone means the error
        // page, and _loaded means rows.
        if (!_loaded && _failure is null)
            return Kit.Loading("Loading profiles…", Load);
        if (!_loaded)
            return Kit.Error("Couldn’t Load Profiles", _failure, Load, page: "Bot Profiles");
        // The search only reaches the render: _rows stays whole and is
        // filtered here.
        var rows = ProfileName.Filter(_rows, _search.Query, TitleOf);
        // An empty list with no query still renders an empty card, not the search-miss view.
        if (rows.Count == 0 && _search.IsSearching) return Kit.SearchMiss(_search.Query);

        var column = Kit.Column(out var stack);
        stack.Children.Add(Kit.Card(rows.Select(RowView).ToArray()));
        if (_stale is not null)
        {
            stack.Children.Add(Kit.Footer("Couldn’t refresh. " + _stale));
            var retry = new HyperlinkButton { Content = "Try Again", Margin = new Thickness(4, 0, 0, 0) };
            retry.Click += (_, _) => Load();
            stack.Children.Add(retry);
        }
        return column;
    }

    UIElement RowView(ProfileRow row)
    {
        var title = TitleOf(row);
        var subtitle = Subtitle(row);
        var bot = Bot(row);
        var Grid = new Grid { ColumnSpacing = 12 };
        Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var head = new BotHead
        {
            Bot = bot,
            DisplayName = title,
            Width = 30,
            Height = 30,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.Children.Add(head);

        // Name and model announce as one.
        var name = Kit.Text(title, size: 14);
        name.VerticalAlignment = VerticalAlignment.Center;
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(name, 1);
        Grid.Children.Add(name);

        var model = Kit.Text(subtitle, size: 12, color: Kit.Secondary);
        model.VerticalAlignment = VerticalAlignment.Center;
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(model, 2);
        Grid.Children.Add(model);

        var button = Kit.LinkRow(Grid, () => Host.Push(new ProfileDetail(this, row.Name)), true, $"{title}, {subtitle}");
        // The automation id is keyed by profile name, so it changes after a rename.
        AutomationProperties.SetAutomationId(button, "profiles.row." + row.Name);

        // Rename and delete from a context menu too.
        if (CanChange(row))
        {
            var menu = new MenuFlyout();
            var renameItem = new MenuFlyoutItem
            {
                Text = "Rename Bot…",
                Icon = new FontIcon { Glyph = "\uE8AC" }
            };
            renameItem.Click += (_, _) => _ = Rename(row, null);
            var delete = new MenuFlyoutItem
            {
                Text = "Delete Bot…",
                Icon = new FontIcon { Glyph = "\uE74D" }
            };
            delete.Click += (_, _) => _ = Delete(row, null);
            menu.Items.Add(renameItem);
            menu.Items.Add(delete);
            button.ContextFlyout = menu;
        }
        return button;
    }

    // MARK: rename -----------------------------------------------

    internal async Task Rename(ProfileRow row, ProfileDetail detail)
    {
        if (!CanChange(row)) return;
        if (await RenamePrompt(row.Name) is not { } name) return;
        await SendRename(row, name, detail);
    }

    async Task<string> RenamePrompt(string current)
    {
        // A snapshot of the names when the prompt opens, used only for live validation.
        var existing = _rows.Select(r => r.Name).ToList();
        var field = new TextBox
        {
            Text = current,
            MaxLength = 64,
            IsSpellCheckEnabled = false,
            IsTextPredictionEnabled = false,
        };
        AutomationProperties.SetAutomationId(field, "profiles.rename.field");
        var dialog = new ContentDialog
        {
            Title = "Rename Bot",
            Content = new StackPanel
            {
                Spacing = 10,
                Width = 360,
                Children = { Kit.Text("Lowercase letters, digits, hyphens, and underscores. Must start with a letter or digit.", size: 13, color: Kit.Secondary, wrap: true), field }
            },
            PrimaryButtonText = "Rename",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };

        // The primary disables while the name is not ready, and an invalid one
        // is marked in red.
        var normal = field.Foreground;
        void Validate()
        {
            var check = ProfileName.Of(field.Text, current, existing);
            // Taken still enables Rename, so the clash is reported by SendRename in a dialog
            // instead of the button silently staying off.
            dialog.IsPrimaryButtonEnabled = check is ProfileName.Check.Ok or ProfileName.Check.Taken;
            // An empty field is not marked red, although Rename stays disabled for it.
            var bad = check == ProfileName.Check.Invalid && field.Text.Length > 0;
            field.Foreground = bad ? Kit.Red : normal;
            // An automation error that names the name, not only the colour.
            AutomationProperties.SetItemStatus(field,
                bad ? field.Text + ", not a valid name" : "");
        }
        field.TextChanged += (_, _) => Validate();
        field.Loaded += (_, _) =>
        {
            field.Focus(FocusState.Programmatic);
            field.SelectAll();
        };
        // Runs once up front, so the button starts in the state the current name gives.
        Validate();

        return await Kit.Show(Root, dialog) == ContentDialogResult.Primary
            ? field.Text : null;
    }

    async Task SendRename(ProfileRow row, string name, ProfileDetail detail)
    {
        // Guards against a second request, including one started through Retry, while a rename is
        // in flight.
        if (_renaming is not null) return;
        // Checked again against the current rows, which may have changed since the prompt opened.
        switch (ProfileName.Of(name, row.Name, _rows.Select(r => r.Name)))
        {
            case ProfileName.Check.Unchanged or ProfileName.Check.Invalid: return;
            case ProfileName.Check.Taken:
                await Kit.Failure(Root, "Couldn’t Rename", "A profile with that name already exists.", null); return;
        }

        _renaming = row.Name;
        // Redraws the page on top so its actions reflect CanChange being false during the request.
        Host.Top?.Redraw();
        try
        {
            var renamed = await Api.RenameAsync(row.Name, name);
            Host.Ui(() =>
            {
                _renaming = null;
                // The renamed row is updated in place; the relist below
                // confirms it.
                _rows = _rows.Select(r => r.Name == row.Name
                    ? r with { Name = renamed.Name, Path = string.IsNullOrEmpty(renamed.Path) ? r.Path : renamed.Path }
                    : r).ToList();
                if (detail is not null) detail.Name = renamed.Name;
                // A draft under the old name would offer that name again at
                // save, which the server would then refuse.
                ProfilesPage.Drafts.Remove(Host.Account, row.Name);
                Host.Top?.Redraw();
            });
            // The client's bot list names the bot too, so it is refreshed.
            if (Host.Client is { } client) try { await client.BotsAsync(); } catch { /* the change stands without it */ }
            // Awaited after the local update. If this relist fails, the footer shows stale rows,
            // not the error page.
            await Read();
        }
        catch (Exception exception)
        {
            Host.Ui(() =>
            {
                _renaming = null;
                Host.Top?.Redraw();
            });
            // A request the server refused (400, 409, 422) would only be
            // refused again, so it gets no Retry.
            var refused = PagesRest.Status(exception) is 400 or 409 or 422;
            await Kit.Failure(Root, "Couldn’t Rename", ProfileName.RenameReason(exception),
                refused ? null : () => SendRename(row, name, detail));
        }
    }

    // MARK: delete -----------------------------------------------

    internal async Task Delete(ProfileRow row, ProfileDetail detail)
    {
        if (!CanChange(row)) return;
        var title = TitleOf(row);
        if (!await Kit.Confirm(Root, BotDelete.Title(title), BotDelete.Message(title), "Delete Bot", destructive: true)) return;
        await PerformDelete(row, title, detail);
    }

    async Task PerformDelete(ProfileRow row, string title, ProfileDetail detail)
    {
        try
        {
            await Api.DeleteAsync(row.Name, title);
            Host.Ui(() =>
            {
                _rows = _rows.Where(r => r.Name != row.Name).ToList();
                // The bot is gone, so a draft of it has nothing left to save to.
                ProfilesPage.Drafts.Remove(Host.Account, row.Name);
                // When the delete started from a detail page, that page is popped, because its bot
                // no longer exists.
                if (detail is not null) Host.PopTo(this); else Redraw();
            });
            if (Host.Client is { } client) try { await client.BotsAsync(); } catch { /* the delete stands without it */ }
            await Read();
        }
        catch (BotWriteException exception)
        {
            await Kit.Failure(Root, exception.Title, exception.Message,
                () => PerformDelete(row, title, detail));
        }
    }
}
