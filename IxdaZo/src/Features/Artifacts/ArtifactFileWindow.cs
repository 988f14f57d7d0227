using System.Text;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Taltedex.Core.Artifacts;
using Taltedex.Core.Shell;
using Windows.Graphics;
using Windows.Storage;
using Windows.System;
using ArtifactOpeningKind = Taltedex.Core.Artifacts.ArtifactOpeningKind;

namespace IxdaZo.Features.Artifacts;

/// <summary>
/// One artifact, in its own window — the window opens WHAT THE FILE IS, right now, instead of handing it to an editor
/// first (a table, a page, a PDF's pages, plain text). That's the simplest way to read what an artifact says: one click,
/// and what it is is in front of you.
///
/// Several can stand open at once, each by its own path, and opening a file that already has a window brings that
/// window back to the front rather than opening a second one. You can have more than one thing open, so the artifacts
/// you're looking at stay where you left them.
///
/// This is its own window so that the title and these buttons stay where they are while what's being read scrolls
/// inside.
/// </summary>
internal sealed class ArtifactFileWindow : Window
{
    // "What it's open to" lives in Core (Taltedex.Core.Artifacts.FileWindowRegistry): which window is shown for a path,
    // and whether a new one can open at all.
    private static readonly FileWindowRegistry<ArtifactFileWindow> Registry = new();

    /// <summary>
    /// These are shlwapi's ASSOCF_INIT_IGNOREUNKNOWN and ASSOCSTR_FRIENDLYAPPNAME values.
    /// </summary>
    private const uint AssocfInitIgnoreUnknown = 0x400;
    private const uint AssocstrFriendlyAppName = 4;

    private readonly TextBlock _title = new() { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly StackPanel _buttons = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
    private readonly Grid _root = new() { Background = Look.Brush("SolidBackgroundFillColorBaseBrush") };
    private UIElement? _body;

    [DllImport("shlwapi.dll", EntryPoint = "AssocQueryString", CharSet = CharSet.Unicode)]
    private static extern int AssocQueryString(uint flags, uint str, string assoc, string? extra, StringBuilder? output, ref uint outputSize);

    /// <summary>
    /// A copy, so the caller's list doesn't change as windows open and close.
    /// </summary>
    internal static IReadOnlyList<string> OpenKeys => Registry.Keys.ToArray(); // the current ones, for the tests
    internal static ArtifactFileWindow? Showing(string key) => Registry.Find(key);

    /// <summary>
    /// Everything open by a file, closed — for quitting the app, so that none of these windows is left running after the
    /// main window has gone.
    /// </summary>
    internal static int CloseAllForQuit() => ShutdownPlan.CloseEach(Registry.Keys.Select(Registry.Find).OfType<ArtifactFileWindow>(), w => w.Close());

    public static void Show(string path, string name, ArtifactOpeningKind kind) =>
        Settle(Registry.OpenFile(path, name, File.Exists, _ =>
        {
            ArtifactFileWindow window = new();
            window.ShowContent(name, path, FileBody(path, name, kind));
            return window;
        }), kind.ToString());

    /// <summary>
    /// A page this app drew and that carries its own `file`: in its window, or brought back to the front — never a
    /// second copy of the same page.
    /// </summary>
    public static void ShowPage(string key, string title, string file, Func<UIElement> page)
    {
        FileWindowResult<ArtifactFileWindow> open = Registry.OpenPage(key, title, _ =>
        {
            ArtifactFileWindow window = new();
            window.ShowContent(title, file, page());
            return window;
        });

        // A page's own reload replaces what's shown if the window exists — without it reloading would bring the same
        // page back to the front and never refresh.
        if (open is { Outcome: FileWindowOutcome.BroughtForward, Window: { } reused })
        {
            try
            {
                // A failed refresh is only logged, and the window still comes to the front with
                // what it showed before.
                reused.ShowContent(title, file, page());
            }
            catch (Exception ex)
            {
                ArtifactActions.Log($"page window: couldn't show the new page ({ex.GetType().Name})");
            }
        }

        Settle(open, "page");
    }

    /// <summary>
    /// Everything that opens the way every workspace file does. `path` is where it is, `name` is what to show; false
    /// when this window has no way to show it.
    /// </summary>
    public static bool OpenRouted(string path, string name, string gatewayPath)
    {
        if (!File.Exists(path))
        {
            ArtifactActions.Log("file window: the file isn't there");
            CouldNotOpen(FileWindowWords.Gone(name));
            // True means handled: the alert has already been shown, so the caller must not try
            // another way.
            return true;
        }

        long size = new FileInfo(path).Length;
        FileWindowShows view = FileWindowRoute.For(name, size);
        // The shown name may carry no usable extension, so the real file name on disk gets a
        // second try.
        if (view == FileWindowShows.OwnApp)
        {
            view = FileWindowRoute.For(Path.GetFileName(path), size);
        }

        switch (view)
        {
            case FileWindowShows.Page:
                // Web pages and markdown are keyed by gateway and path, so a reload replaces the
                // page in its window. PDFs and plain text are keyed by path alone.
                ShowPage(FileWindowKey.Page(gatewayPath, path), name, path, () => new ArtifactHtmlView(path, "") { Title = name });
                return true;
            case FileWindowShows.Note:
                ShowPage(FileWindowKey.Page(gatewayPath, path), name, path, () => new ArtifactTextView(markdown: true, ct => File.ReadAllTextAsync(path, ct)) { Title = name });
                return true;
            case FileWindowShows.Pdf:
                Show(path, name, ArtifactOpeningKind.Pdf);
                return true;
            case FileWindowShows.Text:
                Show(path, name, ArtifactOpeningKind.Text);
                return true;
            case FileWindowShows.Table:
                if (DelimitedFile.Read(path, name) is { } sheet)
                {
                    ShowTable(path, name, sheet);
                    return true;
                }

                // A table that doesn't parse falls back to the caller, the same as any other view
                // this window can't show.
                return false;

            default:
                return false;
        }
    }

    /// <summary>A csv or tsv: read here, opened as its own table instead of a text box of commas.</summary>
    private static void ShowTable(string path, string name, DelimitedSheet sheet) => Settle(Registry.OpenFile(path, name, File.Exists, _ =>
    {
        ArtifactFileWindow window = new();
        window.ShowContent(name, path, new DelimitedTableView(sheet, name));
        return window;
    }), "table");

    private static void Settle(FileWindowResult<ArtifactFileWindow> result, string what)
    {
        switch (result.Outcome)
        {
            case FileWindowOutcome.Opened:
                ArtifactActions.Log($"file window: open ({what})");
                result.Window!.Activate();
                return;

            case FileWindowOutcome.BroughtForward:
                ArtifactActions.Log($"file window: to the front ({what})");
                // A reused window is made visible again before it is activated.
                result.Window!.AppWindow.Show(true);
                result.Window.Activate();
                return;

            default:
                ArtifactActions.Log($"file window: couldn't open ({result.Outcome})");
                // Alert can be null, and then an empty message is shown.
                CouldNotOpen(result.Alert ?? "");
                return;
        }
    }

    private static void CouldNotOpen(string message) =>
        ArtifactActions.AlertAsync(App.Window?.Content?.XamlRoot, "Couldn’t Open File", message);

    /// <summary>
    /// What goes in an artifact's window: its pages for a PDF, the page itself for HTML, plain text for text, and a
    /// table for anything else that reads as csv/tsv. Anything else is its size and an offer to open it somewhere.
    /// </summary>
    private static UIElement FileBody(string path, string name, ArtifactOpeningKind kind)
    {
        switch (kind)
        {
            case ArtifactOpeningKind.Pdf:
                return new PdfPagesView(path);

            case ArtifactOpeningKind.Html:
                return new ArtifactHtmlView(path, "") { Title = name };

            case ArtifactOpeningKind.Text:
                // Plain text shows as it is. The routed Note view above renders markdown.
                return new ArtifactTextView(false, ct => File.ReadAllTextAsync(path, ct)) { Title = name };

            default:
                if (DelimitedFile.Read(path, name) is { } sheet)
                {
                    return new DelimitedTableView(sheet, name);
                }

                // The button label names the app, but null goes to the alert's wording here.
                return Look.State(
                    "\uE7C3",
                    name,
                    Size(path) + ". Windows opens it in its own app.",
                    (FileWindowWords.OpenIn(DefaultApp(path)), () => OpenInDefaultAppAsync(path, name, null)),
                    null);
        }
    }

    private ArtifactFileWindow()
    {
        ExtendsContentIntoTitleBar = true;
        Place();

        // The title and these buttons don't move while what's being read scrolls — the single scroll stays in the
        // artifact's own view. The button area stays clear of the system's own caption buttons at the top-right corner.
        Grid titlebar = new() { Height = 48, Padding = new Thickness(16, 6, 140, 6), ColumnSpacing = 8 };
        titlebar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titlebar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // A transparent brush, not a null one, so the region takes pointer input and can be
        // dragged. It sits in column 0 behind the title and stays clear of the buttons.
        Grid dragRegion = new() { Background = new SolidColorBrush(Colors.Transparent) };
        titlebar.Children.Add(dragRegion);
        titlebar.Children.Add(_title);
        Grid.SetColumn(_buttons, 1);
        titlebar.Children.Add(_buttons);

        SetTitleBar(dragRegion);

        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _root.Children.Add(titlebar);

        // The id an automated run finds an open file window by.
        AutomationProperties.SetAutomationId(_root, "file.window");

        // Whether a popup is open decides whether Esc closes the window or is left for the popup.
        AddCloseKeys(_root, Close, somethingOver: () => _root.XamlRoot is { } r && VisualTreeHelper.GetOpenPopupsForXamlRoot(r).Count > 0);
        Content = _root;
        // Core must hear of the close, or this path could never open a new window.
        Closed += (_, _) =>
        {
            if (_body is ArtifactHtmlView page)
            {
                page.Close();
            }

            Registry.Closed(this);
            ArtifactActions.Log("file window: closed");
        };
    }

    internal UIElement? Body => _body;
    
    private void ShowContent(string name, string? file, UIElement body)
    {
        Title = name;
        _title.Text = name;
        // A reused window gets ShowContent again. Without clearing, its buttons would pile up.
        _buttons.Children.Clear();

        // A web page gets zoom controls of its own in the title bar.
        if (body is ArtifactHtmlView)
        {
            _buttons.Children.Add(new PageZoomControls(false));
        }

        if (file is not null && File.Exists(file))
        {
            string? app = DefaultApp(file);

            Button(FileWindowWords.OpenIn(app), "\uE8A7", "file.window.open-in", () => OpenInDefaultAppAsync(file, name, app));
            Button("Share…", "\uE72D", "file.window.share", () => ArtifactActions.ShareFileAsync(file, name, this));
            Button("Save As…", "\uE74E", "file.window.save", () => ArtifactActions.SaveAsAsync(file, name, this));
        }

        // The previous web view is closed once it leaves the tree, so it doesn't keep running
        // behind the new body.
        if (_body is not null)
        {
            _root.Children.Remove(_body);
            if (_body is ArtifactHtmlView previous)
            {
                previous.Close();
            }
        }

        _body = body;
        // Grid.SetRow takes a FrameworkElement, so a body that is only a UIElement throws here.
        Grid.SetRow((FrameworkElement)body, 1);
        _root.Children.Add(body);
    }

    private void Button(string text, string glyph, string id, Func<Task> act)
    {
        Button button = new() { Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { new FontIcon { Glyph = glyph, FontSize = 14 }, new TextBlock { Text = text } } } };
        AutomationProperties.SetName(button, text);
        AutomationProperties.SetAutomationId(button, id);
        button.Click += async (_, _) =>
        {
            try
            {
                await act();
            }
            catch (Exception ex)
            {
                ArtifactActions.Log($"file window action failed: {ex.GetType().Name}");
            }
        };
        _buttons.Children.Add(button);
    }

    /// <summary>
    /// In front of the window that asked for it and sized a little relative to that window, within the display it's on.
    /// 
    /// Several can be open now, so the rest of the open ones still have to be taken into account: centering this alone
    /// would put a third window on top of the one that asked for it.
    /// </summary>
    private void Place()
    {
        MainWindow? parent = App.Window;
        if (parent is null)
        {
            return;
        }

        try
        {
            AppWindow asking = parent.AppWindow;
            // Falls back to 1.0 when the main window has no content yet.
            double scale = parent.Content?.XamlRoot?.RasterizationScale ?? 1.0;

            DisplayArea display = DisplayArea.GetFromWindowId(asking.Id, DisplayAreaFallback.Nearest);
            RectInt32 reach = display.WorkArea;

            var others = Registry.Keys.Select(Registry.Find).OfType<ArtifactFileWindow>()
                .Where(w => w != this)
                .Select(w => (X: (double)w.AppWindow.Position.X, Y: (double)w.AppWindow.Position.Y))
                .ToList();

            WindowFrame frame = FileWindowPlacement.Frame(
                new WindowFrame(asking.Position.X, asking.Position.Y, asking.Size.Width, asking.Size.Height),
                others,
                new WindowFrame(reach.X, reach.Y, reach.Width, reach.Height),
                scale);

            AppWindow.MoveAndResize(new RectInt32((int)frame.X, (int)frame.Y, (int)frame.Width, (int)frame.Height));

            if (AppWindow.Presenter is OverlappedPresenter presenter)
            {
                // Minimums are in view units scaled to pixels: at 1.5, 520 × 420 becomes 780 ×
                // 630.
                presenter.PreferredMinimumWidth = (int)(520 * scale);
                presenter.PreferredMinimumHeight = (int)(420 * scale);
            }
        }
        catch (Exception ex)
        {
            ArtifactActions.Log($"file window: placing failed ({ex.GetType().Name})");
        }
    }

    private static string Size(string path)
    {
        long n = new FileInfo(path).Length;
        // Examples: 1023 gives "1023 bytes", 1536 gives "1.5 KB", 2048 gives "2 KB", 5,000,000
        // gives "4.8 MB".
        return n < 1024 ? $"{n} bytes" : n < 1024 * 1024 ? $"{n / 1024.0:0.#} KB" : $"{n / (1024.0 * 1024.0):0.#} MB";
    }

    /// <summary>
    /// A copy, handed to the app Windows has set for its file type, so the original stays where it is. Shows an alert
    /// when nothing handled it.
    /// </summary>
    private static async Task OpenInDefaultAppAsync(string path, string name, string? app = null)
    {
        // A fresh Guid per open keeps two opens of the same file apart. An empty name falls back
        // to the file's own name.
        string copy = FileWindowCopies.ForOtherApp(Path.GetTempPath(), name.Length > 0 ? name : Path.GetFileName(path), Guid.NewGuid());

        bool handed = false;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(path, copy, overwrite: true);

            StorageFile file = await StorageFile.GetFileFromPathAsync(copy);
            // False when no app took the file. An exception also leaves handed false, so the alert
            // shows either way.
            handed = await Launcher.LaunchFileAsync(file);
        }
        catch (Exception ex)
        {
            ArtifactActions.Log($"file window: couldn't hand it to another app ({ex.GetType().Name})");
        }

        ArtifactActions.Log($"file window: handed to its app ({handed})");
        if (!handed)
        {
            CouldNotOpen(FileWindowWords.AppDidntOpen(app));
        }
    }

    /// <summary>
    /// The friendly name Windows has for what's set to open this file type (AssocQueryString), for what the button says —
    /// so that it says what it will do. Null when nothing is set to open it, or the call isn't there.
    /// </summary>
    internal static string? DefaultApp(string path)
    {
        string ext = Path.GetExtension(path);
        // With no extension there is no file type to look up.
        if (ext.Length == 0)
        {
            return null;
        }

        try
        {
            uint count = 0;
            // Asked with no buffer, AssocQueryString returns S_FALSE (1) and puts the needed
            // length, terminator included, in count. Any other result, or a zero length, means
            // nothing is set to open this type.
            if (AssocQueryString(AssocfInitIgnoreUnknown, AssocstrFriendlyAppName, ext, null, null, ref count) != 1 || count == 0)
            {
                return null;
            }

            StringBuilder output = new((int)count);
            // The second call returns S_OK (0) on success. A name that is empty or only whitespace
            // counts as no name.
            return AssocQueryString(AssocfInitIgnoreUnknown, AssocstrFriendlyAppName, ext, null, output, ref count) == 0
                ? output.ToString().Trim() is { Length: > 0 } named ? named : null
                : null;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Only a missing DLL or entry point is caught here. Any other exception reaches the
            // caller.
            return null;
        }
    }

    /// <summary>Esc and Ctrl W close — the same as anywhere else in the app — routed by Core, which also knows whether something is open over the window.</summary>
    public static void AddCloseKeys(UIElement root, Action close, Func<bool>? somethingOver = null)
    {
        void Press(FileWindowKeyPress press, KeyboardAcceleratorInvokedEventArgs e)
        {
            switch (FileWindowKeys.Route(press, true, somethingOver?.Invoke() ?? false))
            {
                case FileWindowKeyAction.Close:
                    e.Handled = true;
                    close();
                    return;

                case FileWindowKeyAction.None:
                    e.Handled = true;
                    return;

                default:
                    // Unhandled keys keep going to whatever else listens for them.
                    e.Handled = false;
                    return;
            }
        }

        KeyboardAccelerator escape = new() { Key = VirtualKey.Escape };
        escape.Invoked += (_, e) => Press(FileWindowKeyPress.Escape, e);

        KeyboardAccelerator ctrlW = new() { Key = VirtualKey.W, Modifiers = VirtualKeyModifiers.Control };
        ctrlW.Invoked += (_, e) => Press(FileWindowKeyPress.CtrlW, e);

        // Hidden keeps these accelerators from showing key tooltips.
        root.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        root.KeyboardAccelerators.Add(escape);
        root.KeyboardAccelerators.Add(ctrlW);
    }
}
