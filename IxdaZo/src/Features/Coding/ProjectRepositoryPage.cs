/*
 * Shows and edits the repository link of one coding project, which is kept in a shared
 * CodingStore. On navigation the page takes the project from the parameter and copies the stored
 * link, or else the project's own absolute root, into draft fields. It then reads the folder and
 * public-repository choices and builds the body; a background refresh reloads the repositories,
 * may link the project's own folder, and renders again. Every change of state ends in Render,
 * which clears and rebuilds every control from the draft fields, so those fields hold the page's
 * truth and the controls do not. Save and unlink set _saving around the awaited store call so that
 * controls are disabled, and they always render again when the call ends.
 */
namespace IxdaZo.Features.Coding;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Taltedex.Core.Coding;
using IxdaZo.Features.Kanban;
using IxdaZo.Shell;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

/// <summary>The repository link page for a coding project.</summary>
///
/// <remarks>
/// <para>Linking is a path field plus the repositories the sessions already
/// reveal; the page offers no Browse button.</para>
///
/// <para>Main branch and public repository are editable on the same page
/// once a link exists, so "Unlink" and the settings are one place.</para>
/// </remarks>
[Microsoft.UI.Xaml.Data.Bindable]
public sealed class ProjectRepositoryPage : Page
{
    /// <summary>
    /// Assigned once in the constructor; every read and write of the link goes through this store.
    /// </summary>
    private readonly CodingStore _store;
    /// <summary>
    /// A placeholder until OnNavigatedTo replaces it. A parameter of any other shape leaves the
    /// current value in place.
    /// </summary>
    private CodingProjectContext _project =
        new CodingProjectContext("default", "Project", null, null);
    /// <summary>
    /// _error is drawn in the critical colour under the path box and _statusNote in green. Save and
    /// unlink clear both before they start, and edits clear _error.
    /// </summary>
    private string? _error, _statusNote;

    /// <summary>
    /// Raw text as typed. It is normalized only where it is compared or saved, and a blank value
    /// disables the Save button.
    /// </summary>
    private string _folder = "";
    private string _mainBranch = "main";
    private string _publicRepo = "";
    /// <summary>
    /// _othersOpen survives rebuilds because Render reads it each time. _saving is true while a
    /// store call is pending, and it disables Save, Unlink, Retry and every choice row.
    /// </summary>
    private bool _othersOpen, _saving;
    /// <summary>
    /// Stays empty until the first ReadChoices, so the first Render after navigation always follows
    /// it.
    /// </summary>
    private RepositoryFolderChoiceSet _folderChoices =
        new RepositoryFolderChoiceSet(
            System.Array.Empty<string>(), System.Array.Empty<string>());
    private IReadOnlyList<string> _publicChoices = System.Array.Empty<string>();

    /// <summary>
    /// Emptied and refilled on every Render; the scroller's SizeChanged handler pins its width.
    /// </summary>
    private readonly Microsoft.UI.Xaml.Controls.StackPanel _body = new()
    {
        Spacing = 10,
        Padding = new Thickness(20, 12, 20, 28),
        HorizontalAlignment = HorizontalAlignment.Stretch,
    };
    /// <summary>
    /// A placeholder until Render writes "label · Repository" into it.
    /// </summary>
    private readonly TextBlock _barTitle = new()
    {
        Text = "Repository", VerticalAlignment = VerticalAlignment.Center,
    };
    /// <summary>
    /// Shares the scroller's grid row and is added after it, so its bar draws on top of the
    /// scrolling body.
    /// </summary>
    private readonly NoticeLine _notice = new();

    /// <summary>
    /// Builds the fixed frame once: the top bar, the scroller and the notice. The body stays empty
    /// until Render runs from OnNavigatedTo.
    /// </summary>
    public ProjectRepositoryPage()
    {
        _store = CodingFeature.GetStore();
        AutomationProperties.SetAutomationId(this, "coding.repo-page");
        PageBar.Title(_barTitle, "coding-repository");

        // The lambda reads _project when clicked, so it opens the project set during navigation
        // and not the placeholder.
        var back = PageKit.Quiet(
            "‹ Pipeline",
            () => CodingFeature.OpenProjectPipeline(_project));

        // Column 0 is sized to the back button and the title takes the rest.
        var bar = new Grid
        {
            Padding = PageBar.Padding(12, 4),
            ColumnSpacing = 10,
        };
        bar.ColumnDefinitions.Add(
            new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(
            new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star),
            });
        bar.Children.Add(back);
        Grid.SetColumn(_barTitle, 1);
        bar.Children.Add(_barTitle);

        // Row 0 holds the bar at its natural height and row 1 gives the remaining height to the
        // scroller.
        var page = new Grid();
        page.RowDefinitions.Add(
            new RowDefinition { Height = GridLength.Auto });
        page.RowDefinitions.Add(
            new RowDefinition
            {
                Height = new GridLength(1, GridUnitType.Star),
            });
        page.Children.Add(bar);

        // An explicit width rather than trusting Stretch alone: the panel is
        // pinned to the viewport width so it is never wider than the
        // viewport and clipped by it.
        var scroller = new ScrollViewer
        {
            Content = _body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        // ViewportWidth is 0 before the first layout pass, and this guard keeps the body from
        // being set to zero width.
        scroller.SizeChanged += (_, _) =>
        {
            if (scroller.ViewportWidth > 0)
            {
                _body.Width = scroller.ViewportWidth;
            }
        };
        Grid.SetRow(scroller, 1);
        page.Children.Add(scroller);

        // Placed in the same row as the scroller, after it, so the notice overlays the content.
        Grid.SetRow(_notice.Bar, 1);
        page.Children.Add(_notice.Bar);
        Content = page;
    }

    /// <summary>
    /// Renders at once from whatever the store already holds, then starts a refresh without
    /// awaiting it. The refresh renders again when it finishes.
    /// </summary>
    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The project arrives either wrapped in PlaceArgs or bare;
        // accept either shape.
        switch (e.Parameter)
        {
            case IxdaZo.Shell.PlaceArgs
            {
                Argument: CodingProjectContext project,
            }:
                _project = project;
                break;

            case CodingProjectContext project:
                _project = project;
                break;
        }
        // LoadFromStore must come before ReadChoices, because ReadChoices uses the loaded _folder
        // to decide whether to open the other-repositories list.
        LoadFromStore();
        ReadChoices();
        Render();
        _ = RefreshAsync();
    }

    /// <summary>
    /// Also run by the Retry button. The repository list is reloaded first, so the RepoFor check
    /// below sees current data.
    /// </summary>
    private async Task RefreshAsync()
    {
        await _store.RefreshReposAsync();
        // A coding project with no link whose own folder may be a repository
        // gets that folder linked.
        if (_store.RepoFor(_project.ProjectKey) == null
            && _store.SettingsFor(_project.ProjectKey).CodingProject == true
            && !_store.HasAutoLinkFailed(_project.ProjectKey))
        {
            // The attempt is skipped once the store reports a failure for this project; Render
            // then shows the failure card instead.
            await _store.LinkOwnFolderIfUnlinkedAsync(
                _project.ProjectKey, _project.RootFolder);
        }
        // Reloads so that a link created by the auto-link fills the fields before the rebuild.
        LoadFromStore();
        ReadChoices();
        Render();
    }

    /// <summary>
    /// A stored link always overwrites the drafts. Without one, the drafts survive unless the
    /// folder is blank; for example, a typed "/src/app" stays when nothing is linked.
    /// </summary>
    private void LoadFromStore()
    {
        var repo = _store.RepoFor(_project.ProjectKey);
        // A null RootFolder falls back to ProjectKey as the candidate path, and the absolute-path
        // check below decides whether it is used.
        var ownFolder =
            RepoPathHelpers.NormalizeFolderPath(
                _project.RootFolder ?? _project.ProjectKey);
        if (repo != null)
        {
            _folder = repo.Path;
            // A blank stored branch is shown as "main", the same default SaveAsync sends.
            _mainBranch = string.IsNullOrWhiteSpace(repo.Main)
                ? "main"
                : repo.Main;
            // An empty result here makes Render tick "The Folder’s Own" row.
            _publicRepo = !repo.Mirror || string.IsNullOrWhiteSpace(repo.PublicRepo)
                ? ""
                : repo.PublicRepo;
        }
        else if (string.IsNullOrWhiteSpace(_folder))
        {
            // A project opened for the first time fills the folder in with
            // its own root, but only when that root is an absolute path.
            _folder = RepoPathHelpers.IsAbsoluteFolderPath(ownFolder)
                ? ownFolder
                : "";
            _mainBranch = "main";
            _publicRepo = "";
        }
    }

    /// <summary>
    /// Fills the Here and Elsewhere folder lists and the public-repository list. This method can
    /// open the other-repositories list but never closes it.
    /// </summary>
    private void ReadChoices()
    {
        // Choices are read from the hub's live cache (an empty project list
        // until it loads; the project's own root still stands in).
        var byProfile =
            IxdaZo.Features.Bots.ListsHub.Current?.Sessions.ProjectsByProfile;
        // byProfile is null when there is no hub; the project's root is still passed in either
        // case.
        _folderChoices = _store.RepositoryFolderChoices(
            _project.ProjectKey, byProfile, _project.RootFolder);
        _publicChoices = _store.PublicRepoChoices();

        // A path that is a known repository elsewhere opens that list so the
        // picked row is visible.
        var path = RepoPathHelpers.NormalizeFolderPath(_folder);
        // Ordinal comparison is case-sensitive, so "/src/App" does not match a listed "/src/app"
        // and does not open the list.
        if (_folderChoices.Elsewhere.Contains(path, System.StringComparer.Ordinal))
        {
            _othersOpen = true;
        }
    }

    /// <summary>
    /// A full rebuild, so new TextBoxes replace the old ones. For that reason the text handlers
    /// below only update fields and never call Render, which would lose focus while the user types.
    /// </summary>
    private void Render()
    {
        _barTitle.Text = $"{_project.Label} · Repository";
        _body.Children.Clear();
        var repo = _store.RepoFor(_project.ProjectKey);

        // Shown only when loading failed and nothing is cached. With some repositories cached, a
        // failed load shows no card.
        if (_store.ReposState == SessionPRReposState.Failed
            && _store.Repos.Count == 0)
        {
            var stuck = new Grid { ColumnSpacing = 10 };
            stuck.ColumnDefinitions.Add(
                new ColumnDefinition
                {
                    Width = new(1, GridUnitType.Star),
                });
            stuck.ColumnDefinitions.Add(
                new ColumnDefinition { Width = GridLength.Auto });
            stuck.Children.Add(
                PageKit.Text(
                    "Couldn’t load linked repositories from the gateway.",
                    13, false, PageKit.Secondary, true));
            var retry = PageKit.Push("Retry", () => _ = RefreshAsync());
            // Disabled during a save or unlink, so a refresh cannot start in the middle of one.
            retry.IsEnabled = !_saving;
            AutomationProperties.SetAutomationId(
                retry, "project.repository.retry");
            Grid.SetColumn(retry, 1);
            stuck.Children.Add(retry);
            _body.Children.Add(PageKit.Card(stuck, 10));
        }

        // The failure card disappears as soon as any link exists.
        if (_store.HasAutoLinkFailed(_project.ProjectKey) && repo == null)
        {
            var failed = new Microsoft.UI.Xaml.Controls.StackPanel
                { Spacing = 2 };
            failed.Children.Add(PageKit.Text(
                "Link a git repository to track pull requests.",
                13, true, null, true));
            failed.Children.Add(PageKit.Text(
                "This project’s own folder isn’t a git repository on the "
                    + "computer running Taltedex. Pick a known repository "
                    + "below or enter a path.",
                12, false, PageKit.Secondary, true));
            var failedCard = PageKit.Card(failed, 10);
            AutomationProperties.SetAutomationId(
                failedCard, "project.repository.autoLinkFailed");
            _body.Children.Add(failedCard);
        }

        _body.Children.Add(PageKit.Header("Folder"));
        StackPanel folderSection = new() { Spacing = 8 };
        // Null until it is assigned near the end of Render. The handler captures the variable, so
        // after Render it points at this build's Save button.
        Microsoft.UI.Xaml.Controls.Button? saveBtnRef = null;
        TextBox pathBox = new()
        {
            Text = _folder,
            PlaceholderText = "/Users/you/Projects/app",
        };
        pathBox.TextChanged += (_, _) =>
        {
            // Updates the draft and only the Save button's state. A shown error text stays until
            // the next rebuild, even though _error is already null.
            _folder = pathBox.Text;
            _error = null;
            if (saveBtnRef != null)
            {
                saveBtnRef.IsEnabled =
                    !_saving && !string.IsNullOrWhiteSpace(_folder);
            }
        };
        AutomationProperties.SetAutomationId(pathBox, "coding.repo.path");
        folderSection.Children.Add(pathBox);

        if (!string.IsNullOrEmpty(_error))
        {
            folderSection.Children.Add(
                PageKit.Text(_error, 12, false, PageKit.Critical, true));
        }
        if (!string.IsNullOrEmpty(_statusNote))
        {
            folderSection.Children.Add(
                PageKit.Text(
                    _statusNote, 12, false,
                    PageKit.Solid(PageKit.Green), true));
        }

        // Rows are ticked by ordinal equality with the normalized draft, so typing a listed path
        // exactly also ticks its row.
        var picked = RepoPathHelpers.NormalizeFolderPath(_folder);
        foreach (var f in _folderChoices.Here)
        {
            folderSection.Children.Add(
                FolderChoiceRow(
                    f,
                    string.Equals(
                        picked, f, System.StringComparison.Ordinal)));
        }
        // Elsewhere folders hide behind a same-page disclosure.
        if (_folderChoices.Elsewhere.Count > 0)
        {
            // The title reads "Repositories" when there are no Here rows, and "Other Repositories"
            // otherwise. The trailing count and glyph reflect the list length and the open state.
            var othersHeader = new Grid { ColumnSpacing = 8 };
            othersHeader.ColumnDefinitions.Add(
                new ColumnDefinition
                {
                    Width = new(1, GridUnitType.Star),
                });
            othersHeader.ColumnDefinitions.Add(
                new ColumnDefinition { Width = GridLength.Auto });
            othersHeader.Children.Add(PageKit.Text(
                _folderChoices.Here.Count == 0
                    ? "Repositories"
                    : "Other Repositories",
                13, true, null, true));
            StackPanel indicator = new()
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center,
            };
            indicator.Children.Add(PageKit.Text(
                _folderChoices.Elsewhere.Count.ToString(),
                12, false, PageKit.Secondary, false));
            indicator.Children.Add(new FontIcon
            {
                Glyph = _othersOpen ? "\uE70D" : "\uE76C",
                FontSize = 10,
                Foreground = PageKit.Tertiary,
            });
            Grid.SetColumn(indicator, 1);
            othersHeader.Children.Add(indicator);
            Microsoft.UI.Xaml.Controls.Button othersButton = new()
            {
                Content = othersHeader,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Style = PageKit.Style("QuietButtonStyle"),
                Padding = new Thickness(6, 6, 6, 6),
            };
            AutomationProperties.SetAutomationId(
                othersButton, "project.repository.others");
            // Toggles the list and rebuilds. ReadChoices may open it again later if the draft path
            // is one of its entries.
            othersButton.Click += (_, _) =>
            {
                _othersOpen = !_othersOpen;
                Render();
            };
            folderSection.Children.Add(othersButton);
            if (_othersOpen)
            {
                foreach (var f in _folderChoices.Elsewhere)
                {
                    folderSection.Children.Add(
                        FolderChoiceRow(
                            f,
                            string.Equals(
                                picked, f, System.StringComparison.Ordinal)));
                }
            }
        }

        // The helper text sits outside the card, under it.
        _body.Children.Add(PageKit.Card(folderSection, 12));
        _body.Children.Add(PageKit.Text(
            "The git repository on the computer running Taltedex that this "
                + "project’s chats work in. Each chat’s mark is read from "
                + "the branches it made there.",
            12, false, PageKit.Secondary, true));

        _body.Children.Add(PageKit.Header("Main Branch"));
        TextBox branchBox = new()
        {
            Text = _mainBranch,
            PlaceholderText = "main",
        };
        // Stored as typed; SaveAsync trims it and replaces a blank value with "main".
        branchBox.TextChanged += (_, _) => _mainBranch = branchBox.Text;
        AutomationProperties.SetAutomationId(
            branchBox, "coding.repo.main");
        _body.Children.Add(PageKit.Card(branchBox, 10));

        _body.Children.Add(PageKit.Header("Public Repository"));
        StackPanel publicSection = new() { Spacing = 8 };
        TextBox pubBox = new()
        {
            Text = _publicRepo,
            PlaceholderText = "owner/repo or a GitHub link",
        };
        // Updated without a rebuild, so the ticked row below does not follow typing until
        // something else renders.
        pubBox.TextChanged += (_, _) =>
        {
            _publicRepo = pubBox.Text;
            _error = null;
        };
        AutomationProperties.SetAutomationId(
            pubBox, "coding.repo.public");
        publicSection.Children.Add(pubBox);
        // A blank draft means the folder's own origin, and picking this row blanks the draft.
        var ownSelected = string.IsNullOrWhiteSpace(_publicRepo);
        publicSection.Children.Add(
            ChoiceRow(
                "The Folder’s Own",
                "Whatever GitHub repository its origin is",
                ownSelected,
                "project.repository.public.own",
                () =>
                {
                    _publicRepo = "";
                    _error = null;
                    Render();
                }));
        // Compared ignoring case, unlike folder paths, so "Owner/Repo" ticks a listed
        // "owner/repo". If the draft cannot be parsed, no row is ticked.
        var pickedPublic =
            RepoPathHelpers.NormalizePublicRepo(_publicRepo);
        foreach (var p in _publicChoices)
        {
            var selected = string.Equals(
                pickedPublic, p, System.StringComparison.OrdinalIgnoreCase);
            var captured = p;
            publicSection.Children.Add(
                ChoiceRow(
                    captured,
                    null,
                    selected,
                    "project.repository.public." + captured,
                    () =>
                    {
                        _publicRepo = captured;
                        _error = null;
                        Render();
                    }));
        }
        _body.Children.Add(PageKit.Card(publicSection, 12));
        _body.Children.Add(PageKit.Text(
            "Leave it on The Folder’s Own unless the code is published to a "
                + "different GitHub repository than the folder’s own. You "
                + "can paste a GitHub link.",
            12, false, PageKit.Secondary, true));

        // A linked repository shows its current settings and can be
        // unlinked without leaving the page.
        if (repo != null)
        {
            _body.Children.Add(PageKit.Header("Linked"));
            StackPanel linked = new() { Spacing = 6 };
            // Shows stored values, not drafts, so unsaved edits appear here only after a save.
            linked.Children.Add(InfoRow("Main Branch", repo.Main));
            if (!string.IsNullOrWhiteSpace(repo.PublicRepo))
            {
                linked.Children.Add(
                    InfoRow(
                        repo.Mirror ? "Publishes To" : "On GitHub",
                        repo.PublicRepo ?? ""));
            }
            _body.Children.Add(PageKit.Card(linked, 10));
        }

        StackPanel actions = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 8, 0, 0),
        };
        // The label tells whether a link already exists.
        saveBtnRef = PageKit.Push(
            repo != null ? "Update Link" : "Link Repository",
            () => _ = SaveAsync(),
            true);
        // The same rule the path box's handler applies while the user types.
        saveBtnRef.IsEnabled =
            !_saving && !string.IsNullOrWhiteSpace(_folder);
        AutomationProperties.SetAutomationId(saveBtnRef, "coding.repo.save");
        actions.Children.Add(saveBtnRef);
        if (repo != null)
        {
            // Shown only when linked, and disabled while any store call is pending.
            var unlinkBtn = PageKit.Push(
                "Unlink", () => _ = UnlinkAsync(), false);
            unlinkBtn.Foreground = PageKit.Critical;
            unlinkBtn.IsEnabled = !_saving;
            AutomationProperties.SetAutomationId(
                unlinkBtn, "coding.repo.unlink");
            actions.Children.Add(unlinkBtn);
        }
        _body.Children.Add(actions);
    }

    /// <summary>
    /// Splits a path into its folder name as the title and its parent as the subtitle, and uses the
    /// name in the automation id.
    /// </summary>
    private FrameworkElement FolderChoiceRow(string path, bool picked)
    {
        // The name leads and the parent path sits beneath it in a quieter
        // size.
        return ChoiceRow(
            RepoPathHelpers.FolderName(path),
            RepoPathHelpers.ParentFolder(path),
            picked,
            "project.repository.folder."
                + RepoPathHelpers.FolderName(path),
            () =>
            {
                // Sets the draft to the listed path exactly, then rebuilds so the tick moves and
                // the path box shows it.
                _folder = path;
                _error = null;
                Render();
            });
    }

    /// <summary>
    /// One checkmark row — the folder rows and the public-repository rows
    /// carry the same shape. The title sits at body size (bold when picked)
    /// and the optional subtitle beneath it in a quieter size (a folder name
    /// versus its parent path).
    /// </summary>
    private FrameworkElement ChoiceRow(
        string title, string? subtitle, bool picked,
        string automationId, Action onPick)
    {
        // The title and subtitle stack in the star column; the check glyph goes in the auto column
        // only when the row is picked.
        Grid row = new() { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(
            new ColumnDefinition { Width = GridLength.Auto });
        StackPanel identity = new() { Spacing = 1 };
        identity.Children.Add(PageKit.Text(title, 13, picked, null, false));
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            identity.Children.Add(
                PageKit.Text(subtitle!, 11, false, PageKit.Secondary, false));
        }
        row.Children.Add(identity);
        if (picked)
        {
            FontIcon check = new()
            {
                Glyph = "\uE73E",
                FontSize = 13,
                Foreground = PageKit.Accent,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(check, 1);
            row.Children.Add(check);
        }
        // Disabled while _saving, so no choice can change the drafts during a pending store call.
        Microsoft.UI.Xaml.Controls.Button choice = new()
        {
            Content = row,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Style = PageKit.Style("QuietButtonStyle"),
            Padding = new Thickness(8, 6, 8, 6),
            IsEnabled = !_saving,
        };
        AutomationProperties.SetAutomationId(choice, automationId);
        // Clicking the row that is already picked does nothing, which avoids a needless rebuild.
        choice.Click += (_, _) =>
        {
            if (!picked)
            {
                onPick();
            }
        };
        return choice;
    }

    /// <summary>
    /// A label/value row at body size with secondary-coloured trailing text.
    /// </summary>
    private static FrameworkElement InfoRow(string title, string value)
    {
        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(
            new ColumnDefinition { Width = GridLength.Auto });
        // The label takes the star column and the value sits right-aligned in the auto column.
        row.Children.Add(PageKit.Text(title, 13, false, null, true));
        var detail = PageKit.Text(value, 13, false, PageKit.Secondary, false);
        Grid.SetColumn(detail, 1);
        row.Children.Add(detail);
        return row;
    }

    /// <summary>
    /// Links or updates the project's repository.
    /// </summary>
    private async Task SaveAsync()
    {
        // Checks the folder first, then the public repository, and calls the store only when both
        // pass.
        _error = null; _statusNote = null;
        var folder = RepoPathHelpers.NormalizeFolderPath(_folder);
        // A path that is blank after normalizing stops the save with an inline error and no store
        // call.
        if (string.IsNullOrEmpty(folder))
        {
            _error = "Enter the repository folder path."; Render(); return;
        }
        string? public_ = null;
        // A blank public draft sends null and false, meaning the folder's own origin. Text that is
        // present must parse, or the save stops.
        var withPublic = !string.IsNullOrWhiteSpace(_publicRepo);
        if (withPublic)
        {
            public_ = RepoPathHelpers.NormalizePublicRepo(_publicRepo);
            // A null result means the text was not read as owner/repo or as a link.
            if (public_ == null)
            {
                _error = "Write the public repository as owner/repo."; Render();
                return;
            }
        }
        // Renders before awaiting, so every button and row is disabled for the whole call.
        _saving = true; Render();
        try
        {
            // The folder is sent normalized and the branch trimmed. For example, "  develop "
            // becomes "develop", and a blank branch becomes "main".
            var result = await _store.LinkRepoAsync(
                new SessionPRRepo(
                    _project.ProjectKey, folder,
                    string.IsNullOrWhiteSpace(_mainBranch)
                        ? "main" : _mainBranch.Trim(),
                    public_, withPublic));
            // Built from the store's returned link, whose path and branch can differ from what was
            // typed.
            _statusNote =
                $"Linked to {RepoPathHelpers.FolderName(result.Path)} "
                + $"({result.Main}). Checking pull requests…";
            _notice.Show("Repository linked.");
            // Refills the drafts from the now-stored link and reads the choices again, so a newly
            // known repository can appear.
            LoadFromStore();
            ReadChoices();
        }
        catch (SessionPRRepoException
            ex) when (ex.Kind == SessionPRRepoErrorKind.NotARepository)
        {
            _error = "That folder isn’t a git repository on the computer "
                + "running Taltedex.";
        }
        catch (SessionPRRepoException
            ex) when (ex.Kind == SessionPRRepoErrorKind.InvalidPublicRepo)
        {
            _error = "Write the public repository as owner/repo.";
        }
        catch (System.Exception ex)
        {
            // Any other failure shows its message as is, in the same inline error line.
            _error = ex.Message;
        }
        finally
        {
            // Runs on success and on every failure, so the controls are always re-enabled and the
            // error or status is shown.
            _saving = false; Render();
        }
    }

    private async Task UnlinkAsync()
    {
        // Cancelling returns before any state changes.
        if (!await PageKit.ConfirmAsync(
            XamlRoot, "Unlink Repository?",
            "Pull request status will stop updating for this project until "
                + "linked again.", "Unlink", "Cancel"))
        {
            return;
        }
        // Clears the messages and disables the controls before the awaited call.
        _saving = true; _error = null; _statusNote = null; Render();
        try
        {
            await _store.UnlinkRepoAsync(_project.ProjectKey);
            _notice.Show("Repository unlinked.");
            // With no link left, the drafts are kept because the folder is not blank. The unlinked
            // path stays in the box, ready to link again.
            LoadFromStore();
            ReadChoices();
        }
        catch (System.Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            // Always re-enables the controls and shows either the error or the unlinked state.
            _saving = false; Render();
        }
    }
}
