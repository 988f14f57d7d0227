/*
 * Settings page that links a Git folder, a default branch and an optional GitHub owner/repo to one
 * coding project. Navigation supplies the project context, LoadFromStore copies any stored link
 * into the private fields, and Render rebuilds the whole form from those fields. Radio buttons
 * change a field and re-render, while text boxes only update their field. SaveAsync validates the
 * fields and stores a SessionPRRepo, and UnlinkAsync removes it after confirmation. Both run
 * through the shared _saving flag, which disables the buttons.
 */
using IxdaZo.Features.Kanban;
using IxdaZo.Shell;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Taltedex.Core.Coding;


namespace IxdaZo.Features.Coding;

/// <summary>
/// Project repository settings — local folder linked to this project's pull-request
/// tracking. Reached from the pipeline page.
/// </summary>
public sealed class ProjectRepositoryPage : Page
{
    private readonly CodingStore _store;
    /// <summary>
    /// Placeholder context used until OnNavigatedTo supplies one. Its null root folder means only
    /// the "another folder" option is offered.
    /// </summary>
    private CodingProjectContext _project = new("default", "Project", null, null);
    /// <summary>
    /// True when the repository folder comes from _otherFolder rather than the project's root
    /// folder.
    /// </summary>
    private bool _useOtherFolder;
    /// <summary>
    /// True when pull requests are matched against _publicRepo instead of the git origin remote.
    /// </summary>
    private bool _usePublicMirror;
    private string _otherFolder = "";
    private string _mainBranch = "main";
    private string _publicRepo = "";
    /// <summary>
    /// Message shown in red under the form. It is cleared at the start of each save attempt.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Set while a save or unlink is running. Render reads it to disable both action buttons.
    /// </summary>
    private bool _saving;

    private readonly StackPanel _body = new()
    {
        Spacing = 10,
        Padding = new Thickness(20, 12, 20, 28),
        MaxWidth = 640,
    };
    private readonly TextBlock _barTitle = new() { Text = "Repository", VerticalAlignment = VerticalAlignment.Center };
    private readonly NoticeLine _notice = new();

    /// <summary>
    /// Builds the fixed chrome once: a back button and title bar in row 0, and the scrolling body
    /// in row 1. Render fills the body later.
    /// </summary>
    public ProjectRepositoryPage()
    {
        _store = CodingFeature.GetStore();
        AutomationProperties.SetAutomationId(this, "coding.repo-page");

        PageBar.Title(_barTitle, "coding-repository");

        var bar = new Grid { Padding = PageBar.Padding(12, 4), ColumnSpacing = 10 };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.Children.Add(PageKit.Quiet("‹ Pipeline", () => CodingFeature.OpenProjectPipeline(_project)));
        Grid.SetColumn(_barTitle, 1);
        bar.Children.Add(_barTitle);

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(bar);

        var scroll = new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(scroll, 1);
        grid.Children.Add(scroll);
        // The notice bar is added after the scroll viewer in the same row, so it draws on top of
        // the form.
        Grid.SetRow(_notice.Bar, 1);
        grid.Children.Add(_notice.Bar);

        Content = grid;
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Accepts the context either wrapped in PlaceArgs or passed directly. Any other parameter
        // keeps the current context.
        if (e.Parameter is PlaceArgs args && args.Argument is CodingProjectContext ctx) _project = ctx;
        else if (e.Parameter is CodingProjectContext direct) _project = direct;

        // Renders from the store's current data at once, then refreshes in the background without
        // awaiting.
        LoadFromStore();
        Render();
        _ = RefreshAsync();
    }

    /// <summary>
    /// After the store refreshes, the fields are reloaded. Anything typed before the refresh
    /// finished is replaced by the stored values.
    /// </summary>
    private async Task RefreshAsync()
    {
        await _store.RefreshReposAsync();
        LoadFromStore();
        Render();
    }

    private void LoadFromStore()
    {
        var repo = _store.RepoFor(_project.ProjectKey);
        var projectPath = RepoPathHelpers.NormalizeFolderPath(_project.RootFolder);
        if (repo != null)
        {
            // Compares the normalized paths case-insensitively. A project with no root folder
            // always uses the other-folder option, because no project radio exists to select.
            _useOtherFolder = string.IsNullOrEmpty(projectPath)
                              || !string.Equals(RepoPathHelpers.NormalizeFolderPath(repo.Path),
                                  projectPath, StringComparison.OrdinalIgnoreCase);
            _otherFolder = repo.Path;
            // A blank stored branch falls back to "main".
            _mainBranch = string.IsNullOrWhiteSpace(repo.Main) ? "main" : repo.Main;
            // Mirror mode is on if the stored flag is set or a public repo name is present.
            _usePublicMirror = repo.Mirror || !string.IsNullOrWhiteSpace(repo.PublicRepo);
            _publicRepo = repo.PublicRepo ?? "";
        }
        else
        {
            // With no stored link, the project root is preferred when it exists. _otherFolder is
            // seeded with that root, or empty if there is none.
            _useOtherFolder = string.IsNullOrEmpty(projectPath);
            _otherFolder = projectPath;
            _mainBranch = "main";
            _usePublicMirror = false;
            _publicRepo = "";
        }
    }

    /// <summary>
    /// Clears and recreates every control on each call, so handlers and text box contents always
    /// come from the current fields.
    /// </summary>
    private void Render()
    {
        _barTitle.Text = _project.Label + " · Repository";
        _body.Children.Clear();

        var repo = _store.RepoFor(_project.ProjectKey);
        var projectPath = RepoPathHelpers.NormalizeFolderPath(_project.RootFolder);

        _body.Children.Add(PageKit.Text(
            "Link the Git checkout for this project so Taltedex can check open pull requests, "
            + "CI checks, and diff stats.", 13, false, PageKit.Secondary, wrap: true));

        _body.Children.Add(PageKit.Header("Repository Folder"));
        var folderBox = new StackPanel { Spacing = 8 };
        // The project-folder choice is offered only when the project has a root folder.
        if (!string.IsNullOrEmpty(projectPath))
        {
            var projectRadio = new RadioButton
            {
                Content = "Project folder (" + projectPath + ")",
                GroupName = "repo-folder",
                IsChecked = !_useOtherFolder,
            };
            // IsChecked is set in the initializer before this handler is attached, so building the
            // radio does not trigger a nested Render.
            projectRadio.Checked += (_, _) => { _useOtherFolder = false; Render(); };
            folderBox.Children.Add(projectRadio);
        }

        var otherRadio = new RadioButton
        {
            Content = "Another folder on the gateway",
            GroupName = "repo-folder",
            IsChecked = _useOtherFolder,
        };
        otherRadio.Checked += (_, _) => { _useOtherFolder = true; Render(); };
        folderBox.Children.Add(otherRadio);

        if (_useOtherFolder)
        {
            var pathBox = new TextBox
            {
                Text = _otherFolder,
                PlaceholderText = "~/Projects/my-repo",
            };
            // Updates the field without re-rendering, so typing does not rebuild the box and lose
            // focus.
            pathBox.TextChanged += (_, _) => _otherFolder = pathBox.Text;
            AutomationProperties.SetAutomationId(pathBox, "coding.repo.path");
            folderBox.Children.Add(pathBox);
        }

        _body.Children.Add(PageKit.Card(folderBox, padding: 12));

        _body.Children.Add(PageKit.Header("Default Branch"));
        var branchBox = new TextBox { Text = _mainBranch, PlaceholderText = "main" };
        branchBox.TextChanged += (_, _) => _mainBranch = branchBox.Text;
        AutomationProperties.SetAutomationId(branchBox, "coding.repo.main");
        _body.Children.Add(PageKit.Card(branchBox, padding: 10));

        _body.Children.Add(PageKit.Header("GitHub Repository"));
        var pubBox = new StackPanel { Spacing = 8 };
        var originRadio = new RadioButton
        {
            Content = "Use the git origin remote",
            GroupName = "repo-public",
            IsChecked = !_usePublicMirror,
        };
        originRadio.Checked += (_, _) => { _usePublicMirror = false; Render(); };
        var mirrorRadio = new RadioButton
        {
            Content = "Match PRs against a GitHub repository (owner/repo)",
            GroupName = "repo-public",
            IsChecked = _usePublicMirror,
        };
        mirrorRadio.Checked += (_, _) => { _usePublicMirror = true; Render(); };
        pubBox.Children.Add(originRadio);
        pubBox.Children.Add(mirrorRadio);
        if (_usePublicMirror)
        {
            var publicRepoBox = new TextBox
            {
                Text = _publicRepo,
                PlaceholderText = "owner/repo or https://github.com/owner/repo",
            };
            publicRepoBox.TextChanged += (_, _) => _publicRepo = publicRepoBox.Text;
            AutomationProperties.SetAutomationId(publicRepoBox, "coding.repo.public");
            pubBox.Children.Add(publicRepoBox);
        }
        _body.Children.Add(PageKit.Card(pubBox, padding: 12));

        // The error stays visible across re-renders until SaveAsync clears it.
        if (!string.IsNullOrEmpty(_error))
            _body.Children.Add(PageKit.Text(_error, 13, false, PageKit.Critical, wrap: true));

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 8, 0, 0),
        };
        // The label depends on whether the store already has a link for this project key.
        var save = PageKit.Push(repo != null ? "Update Repository" : "Link Repository",
            () => _ = SaveAsync(), primary: true);
        // Disabled while a save or unlink is in flight, so a second request cannot start.
        save.IsEnabled = !_saving;
        AutomationProperties.SetAutomationId(save, "coding.repo.save");
        actions.Children.Add(save);
        if (repo != null)
        {
            var unlink = PageKit.Push("Unlink Repository", () => _ = UnlinkAsync(), primary: false);
            unlink.Foreground = PageKit.Critical;
            unlink.IsEnabled = !_saving;
            AutomationProperties.SetAutomationId(unlink, "coding.repo.unlink");
            actions.Children.Add(unlink);
        }
        _body.Children.Add(actions);
    }

    /// <summary>
    /// Validates first and re-renders with an error on failure. Otherwise it stores the link and
    /// returns to the pipeline page.
    /// </summary>
    private async Task SaveAsync()
    {
        _error = null;
        var projectPath = RepoPathHelpers.NormalizeFolderPath(_project.RootFolder);
        // The chosen folder is normalized again here, so typed input gets the same treatment as
        // the project root. An empty result stops the save.
        var path = RepoPathHelpers.NormalizeFolderPath(_useOtherFolder ? _otherFolder : projectPath);
        if (string.IsNullOrEmpty(path))
        {
            _error = "Enter the repository folder path.";
            Render();
            return;
        }

        string? publicRepo = null;
        if (_usePublicMirror)
        {
            // A null result from NormalizePublicRepo is treated as invalid input. The error's
            // example shows the expected owner/repo form.
            publicRepo = RepoPathHelpers.NormalizePublicRepo(_publicRepo);
            if (publicRepo == null)
            {
                _error = "Enter a valid GitHub repository as owner/repo (for example, acme/widget).";
                Render();
                return;
            }
        }

        // Re-renders before awaiting so the buttons appear disabled during the request.
        _saving = true;
        Render();
        try
        {
            // A blank branch is saved as "main"; otherwise it is trimmed, so " dev " becomes
            // "dev". publicRepo stays null unless mirror mode is on.
            var repo = new SessionPRRepo(
                _project.ProjectKey,
                path,
                string.IsNullOrWhiteSpace(_mainBranch) ? "main" : _mainBranch.Trim(),
                publicRepo,
                _usePublicMirror);
            await _store.LinkRepoAsync(repo);
            _notice.Show("Repository linked.");
            CodingFeature.OpenProjectPipeline(_project);
        }
        catch (Exception e) { _error = e.Message; }
        finally { _saving = false; Render(); }
    }

    /// <summary>
    /// Asks for confirmation first. Choosing Cancel returns with no state change.
    /// </summary>
    private async Task UnlinkAsync()
    {
        if (!await PageKit.ConfirmAsync(XamlRoot, "Unlink Repository?",
                "Pull request status will stop updating for this project until linked again.",
                "Unlink", "Cancel"))
            return;

        _saving = true;
        Render();
        try
        {
            await _store.UnlinkRepoAsync(_project.ProjectKey);
            _notice.Show("Repository unlinked.");
            // Reloads the fields so the form shows the values derived from the store after the
            // link is removed.
            LoadFromStore();
        }
        catch (Exception e) { _error = e.Message; }
        finally { _saving = false; Render(); }
    }
}
