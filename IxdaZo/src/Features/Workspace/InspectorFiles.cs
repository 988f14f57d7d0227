/*
 * Shows the folder a chat runs in as a WinUI grid whose single content slot is rebuilt from an
 * InspectorFilesFlow's current state. The flow owns navigation and loading. This view gives it a
 * folder lookup, a reader factory and a way to queue work on the UI dispatcher, and redraws
 * whenever the flow raises Changed. Folder changes for this chat reach the flow only while the
 * view is loaded, and the flow is attached and detached with Loaded and Unloaded. Each state maps
 * to a listing page, a loading page, a text viewer or a no-folder message.
 */
using Taltedex.Core.Attachments;
using Taltedex.Core.Chat;
using Taltedex.Core.Workspace;
using IxdaZo.Features.Attachments;
using IxdaZo.Services;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace IxdaZo.Features.Workspace;

/// <summary>The folder's files, listed and read from the folder the chat runs in.</summary>
internal sealed class InspectorFiles : Grid
{
	/// <summary>
	/// The table is keyed weakly on the session, so it never keeps a chat or its view alive by
	/// itself.
	/// </summary>
	private static readonly ConditionalWeakTable<ChatSession, InspectorFiles> Views = new();
	private readonly ChatSession _session;
	private readonly InspectorFilesFlow _flow;
	private readonly ContentControl _content = new() { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
	/// <summary>What is on screen, so an unchanged state is never rebuilt.</summary>
	private InspectorFilesContent _drawn;

	/// <summary>One listing per chat, kept while the page is alive, so the Inspector pins a folder rather than listing into a subfolder the user wasn't shown.</summary>
	public static FrameworkElement For(ChatSession session)
		=> Views.GetValue(session, static s => new InspectorFiles(s));

	private InspectorFiles(ChatSession session)
	{
		_session = session;
		DispatcherQueue ui = DispatcherQueue.GetForCurrentThread();
		// The reader is passed as a factory so AppState.Client is checked each time the flow asks.
		// Work the flow posts is queued on the dispatcher of the thread that built this view.
		_flow = new InspectorFilesFlow(() => ChatFolders.FolderOf(_session), MakeReader, work => ui.TryEnqueue(() => work()));
		_flow.Changed += Render;
		_flow.OpenExternally += (path, name) => _ = MediaActions.OpenAsync(path, name);
		_flow.OpenFailed += reason => W.AskAsync(XamlRoot, "Couldn’t Open This File", reason);
		Children.Add(_content);
		AutomationProperties.SetAutomationId(this, "inspector.files");
		// Drawing once here gives the grid content before it is ever loaded.
		Render();
		// Because For reuses one instance per chat, the view may load and unload many times.
		// Hooking the static FolderChanged event only while loaded keeps that event from holding
		// an off-screen view.
		Loaded += (_, _) => { ChatFolders.FolderChanged += OnFolder; _flow.Attach(); };
		Unloaded += (_, _) => { ChatFolders.FolderChanged -= OnFolder; _flow.Detach(); };
	}

	private void OnFolder(ChatSession session)
	{
		// FolderChanged fires for every chat, so events for other sessions are dropped. The flow's
		// handler is queued on this element's dispatcher rather than run inline.
		if (!ReferenceEquals(session, _session)) return;
		DispatcherQueue.TryEnqueue(_flow.FolderChanged);
	}

	private sealed class Reader(ChatWorkspace workspace) : IInspectorFilesReader
	{
		public Task<List<WorkspaceEntry>> ListAsync(string directory, CancellationToken ct) => workspace.ListAsync(directory, ct);
		public Task<WorkspaceFileText> ReadTextAsync(string path, CancellationToken ct) => workspace.ReadTextAsync(path, ct);
		public async Task<string> DownloadAsync(WorkspaceEntry entry, CancellationToken ct)
		{
			// Each download gets its own folder under the app's cache, named from the first 12 hex
			// characters of a new GUID. Two files with the same name therefore never overwrite
			// each other, and the file keeps its name after SafeName.
			string target = Path.Combine(AppPaths.Root, "cache", "inspector-" + Guid.NewGuid().ToString("n")[..12], AttachmentCenter.SafeName(entry.Name));
			await workspace.DownloadAsync(entry.Path, target, ct);
			return target;
		}
	}

	private IInspectorFilesReader MakeReader()
	{
		var client = AppState.Client;
		// Returns null when there is no client. Otherwise it builds a fresh workspace over the
		// client's session and this chat's profile.
		return client is null ? null : new Reader(new ChatWorkspace(new SessionWorkspaceRest(client.Session), _session.Profile));
	}

	private void Render()
	{
		InspectorFilesContent content = _flow.Content;
		// Only a new state object is redrawn, so a Changed event that leaves Content as the same
		// instance rebuilds nothing.
		if (ReferenceEquals(content, _drawn)) return;
		_drawn = content;
		// Loading shows Back only away from the root. A truncated text gets a size notice and is
		// never rendered as Markdown. Any other state, null included, shows the No Folder message.
		_content.Content = content switch
		{
			InspectorFilesContent.Listing listing => Draw(listing),
			InspectorFilesContent.Loading loading => Page(loading.Folder, loading.Folder != _flow.Root, W.Loading()),
			InspectorFilesContent.Text text => new FileTextView(text.Name, text.File.Text, false, text.File.Truncated ? WorkspaceRoot.TruncatedNotice(text.File.ByteSize) : null,
				text.File.Truncated is false && WorkspaceRoot.IsMarkdown(text.Name), onBack: _flow.Back),
			_ => W.State("folder", "No Folder", "This chat isn’t working in a folder, so there are no files to show.", id: "inspector.files.none"),
		};
	}

	/// <summary>A folder page: its name, closing into the page below when there is one.</summary>
	private Grid Page(string folder, bool back, FrameworkElement body)
	{
		// Header row sized to fit, body taking the remaining height.
		var grid = new Grid();
		grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

		var bar = new Grid { Padding = new Thickness(12, 10, 12, 8), ColumnSpacing = 6 };
		bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		// Without a back button, the Auto first column has nothing in it, so the labels take the
		// row.
		if (back)
		{
			var backBtn = W.BarButton("\uE72B", "Back", "inspector.files.back");
			backBtn.Click += (_, _) => _flow.Back();
			bar.Children.Add(backBtn);
		}
		var labels = new StackPanel();
		labels.Children.Add(W.Text(WorkspaceRoot.Name(folder), 14, bold: true));
		var where = W.Text(folder, 12, W.Secondary);
		where.FontFamily = W.Mono;
		where.TextTrimming = TextTrimming.CharacterEllipsis;
		// The full path goes in a tooltip because the line above may be cut with an ellipsis.
		ToolTipService.SetToolTip(where, folder);
		labels.Children.Add(where);
		Grid.SetColumn(labels, 1);
		bar.Children.Add(labels);
		grid.Children.Add(bar);

		Grid.SetRow(body, 1);
		grid.Children.Add(body);
		return grid;
	}

	private FrameworkElement Draw(InspectorFilesContent.Listing listing)
	{
		FrameworkElement body;
		// A failure wins over any rows; its Try Again button calls the flow's Retry.
		if (listing.Failure is { } reason)
			body = W.State("exclamationmark.triangle", reason.Title, reason.Body,
				primary: ("Try Again", () => _flow.Retry()), id: "workspace.state");
		else if (listing.Rows.Count == 0)
			body = W.State("folder", WorkspaceRoot.EmptyFolder.Title, WorkspaceRoot.EmptyFolder.Body, id: "workspace.state");
		else
		{
			var rows = new StackPanel { Padding = new Thickness(6, 0, 6, 12) };
			foreach (WorkspaceEntry entry in listing.Rows) rows.Children.Add(Row(entry));
			body = new ScrollViewer { Content = rows };
		}
		// Back appears only when the listing has a folder above it.
		return Page(listing.Folder, listing.Up is not null, body);
	}

	private Button Row(WorkspaceEntry entry)
	{
		// Rows use a fixed 20-pixel icon column, a stretching name and an Auto column for the kind
		// word, plus a chevron for folders.
		string kind = WorkspaceRoot.KindWord(entry.Name, entry.IsDirectory);
		var body = new Grid { ColumnSpacing = 8 };
		body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
		body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		body.Children.Add(entry.IsDirectory
			? W.Glyph("\uE8B7", 14, W.Accent)
			: W.Glyph(MediaKinds.Glyph(MediaKinds.Kind(entry.Name)), 14, W.Secondary));
		var name = W.Text(entry.Name, 13);
		Grid.SetColumn(name, 1);
		body.Children.Add(name);
		var hint = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
		hint.Children.Add(W.Text(kind, 12, W.Secondary));
		if (entry.IsDirectory) hint.Children.Add(W.Glyph("\uE76C", 9, W.Tertiary));   // chevron.right
		Grid.SetColumn(hint, 2);
		body.Children.Add(hint);

		var button = new Button
		{
			Content = body,
			HorizontalAlignment = HorizontalAlignment.Stretch,
			HorizontalContentAlignment = HorizontalAlignment.Stretch,
			Background = new SolidColorBrush(Colors.Transparent),
			BorderThickness = new Thickness(0),
			Padding = new Thickness(6, 5, 6, 5),
		};
		AutomationProperties.SetName(button, $"{entry.Name}, {kind}");
		// The automation id uses only the entry name, so same-named entries in different folders
		// share an id.
		AutomationProperties.SetAutomationId(button, "workspace.entry." + entry.Name);
		// The listing menu's Open: a folder is listed, a file is viewed or, when not text, opened where the OS can.
		button.Click += (_, _) => _flow.Open(entry);
		// A right click gives the path its own copy, since not every cell shows it in full.
		var copy = new MenuFlyoutItem { Text = "Copy Path", Icon = new FontIcon { Glyph = "\uE8C8" } };
		copy.Click += (_, _) => MediaActions.CopyText(entry.Path);
		button.ContextFlyout = new MenuFlyout { Items = { copy } };
		return button;
	}
}
