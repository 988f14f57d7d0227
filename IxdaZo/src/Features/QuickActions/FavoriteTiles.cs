// Shared dashboard tiles for Quick Actions and the board rail. Saved dashboard
// pins come from the account's TilePinStore; hidden pins are kept in a separate
// store, and changes to either refresh the shortcut surfaces. Preview bytes are
// owned by TilePictures; every render path loads them into a fresh stream.
using IxdaZo.Features.Insights;
using IxdaZo.Features.Kanban;
using IxdaZo.Features.QuickActions;
using IxdaZo.Services;
using Taltedex.Core;
using Taltedex.Core.Insights;
using Taltedex.Core.QuickActions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Storage.Streams;
namespace IxdaZo.Features.QuickActions;
/// <summary>
/// Binds to one account's pin store, hidden-pin store and picture cache, and relays their change
/// events through Changed. Its static builders turn quick tiles and pins into dashboard buttons and
/// rail thumbnails. Until Attach runs with a client, Pin and Entry return null, and ReadAsync and
/// EnsureLoaded do nothing.
/// </summary>
internal sealed class FavoriteTiles : IDisposable
{
	private TaltedexClient? _client;
	private TilePinStore? _pins;
	private TileHidden? _hidden;
	private TilePictures? _pictures;
	private bool _disposed;
	/// <summary>
	/// Only the client and pin store are checked; the hidden and picture stores are set in the same
	/// Attach call.
	/// </summary>
	public bool Ready => _pins is not null && _client is not null;
	/// <summary>
	/// With no store attached, a single Main page stands in, so callers always get at least one
	/// page.
	/// </summary>
	public IReadOnlyList<TilePage> Pages => _pins?.Pages ?? new[] { TilePage.Main };
	/// <summary>
	/// Builds a new list on every read: empty when unattached, every pin when there is no hidden
	/// store, otherwise only the pins the hidden store lets through.
	/// </summary>
	public IReadOnlyList<TilePin> VisiblePins
		=> _pins is null ? new List<TilePin>()
			: _hidden is null ? _pins.Pins.ToList()
			: _hidden.Visible(_pins.Pins).ToList();
	public event Action? Changed;
	public void Attach(TaltedexClient? client)
	{
		// Attaching the same client again returns early, so handlers are never subscribed twice; a
		// different client or null first clears everything from the previous one.
		if (ReferenceEquals(_client, client)) return;
		Detach();
		_client = client;
		// A null client leaves the instance fully detached, with all stores null.
		if (client is null) return;
		_pins = TilesPage.PinsFor(client);
		// Hidden pins are kept in a per-account file under the pages/hidden folder, so each
		// account hides pins on its own.
		_hidden = new TileHidden(TilePinStore.FileFor(Path.Combine(AppPaths.Root, "pages", "hidden"), client.AccountId));
		_pictures = TilePictures.Of(client.AccountId);
		_pins.Changed += OnChanged;
		_hidden.Changed += OnChanged;
	}
	public void Detach()
	{
		// Handlers are removed before the references are dropped, so a previous account's stores
		// stop raising Changed here.
		if (_pins is not null) _pins.Changed -= OnChanged;
		if (_hidden is not null) _hidden.Changed -= OnChanged;
		_pins = null; _hidden = null; _pictures = null; _client = null;
	}
	public void Dispose()
	{
		// Repeated calls return early; Detach alone would also be harmless to repeat.
		if (_disposed) return;
		_disposed = true;
		Detach();
	}
	private void OnChanged() => Changed?.Invoke();
	public TilePin? Pin(string? id)
	{
		// A hidden pin is reported as null, the same as an unknown id, so every surface built on
		// this lookup treats hidden pins as missing.
		if (string.IsNullOrEmpty(id) || _pins is null) return null;
		var found = _pins.Pins.FirstOrDefault(p => p.Id == id);
		return found is not null && (_hidden is null || !_hidden.IsHidden(found)) ? found : null;
	}
	/// <summary>
	/// Falls back to the pin's own name when no store is attached.
	/// </summary>
	public string Name(TilePin pin) => _pins?.Name(pin) ?? pin.Name;
	public TilePictures.Entry? Entry(string pinId) => _pictures?.Get(pinId);
	public async Task ReadAsync(TilePin? pin, bool fresh)
	{
		if (_client is null || _pictures is null) return;
		// After the picture read, any head the entry now holds is recorded against the pin id, and
		// Changed fires so shortcut surfaces rebuild with the new preview.
		await _pictures.ReadAsync(_client.Session, pin, fresh);
		// The page may have re-titled itself; pass its current head on to the
		// pin store.
		var head = _pictures.Get(pin!.Id)?.Head;
		if (head is not null && _pins is not null) _pins.NotePage(pin.Id, head);
		Changed?.Invoke();
	}
	public void EnsureLoaded(IEnumerable<QuickTile> tiles, bool fresh = false)
	{
		if (_client is null || _pictures is null) return;
		foreach (var tile in tiles)
		{
			// Only tile-kind quick actions point at a dashboard pin; every other kind is skipped.
			if (tile.Known != QuickTileKind.DashboardTile) continue;
			var pin = Pin(tile.Pin);
			if (pin is null) continue;
			var entry = _pictures.Get(pin.Id);
			// A read starts when fresh is set, when nothing is cached, or when the entry has
			// neither HTML nor an image and is not marked gone. A gone entry is retried only when
			// fresh is set. Reads are not awaited, so several can run at once.
			if (fresh || entry is null || (entry.Html is null && entry.Image is null && !entry.Gone))
				_ = ReadAsync(pin, fresh);
		}
	}

	// A display-only stand-in for a pin that is no longer on the dashboard.
	// The shortcut stays put; the click is refused with a reason rather than
	// the shortcut disappearing out from under the user.
	public static TilePin StandInPin(string id, string name)
		=> new() { Id = id, Kind = TileKind.File, Value = name, Label = name, Title = name };

	// The pinned dashboard tile: a framed preview window above a title row.
	// A page tile gets a refresh button in that row; an unpinned tile keeps its
	// shortcut and shows a dimmed stand-in until it is pinned again.
	public static Button BuildDashboardTile(QuickTile tile, FavoriteTiles? store, bool editing, string? missingReason, Action onOpen, Action onRefresh)
	{
		var pin = store?.Pin(tile.Pin);
		var kindPin = pin ?? StandInPin(tile.Pin ?? tile.Id, tile.PinName ?? tile.Name);
		var entry = pin is null ? null : store?.Entry(pin.Id);
		var name = tile.ShownName(pin is null ? null : store?.Name(pin));
		if (string.IsNullOrWhiteSpace(name)) name = kindPin.Name;
		var grid = new Grid { RowSpacing = 6 };
		grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
		grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		var window = new Border
		{
			CornerRadius = new CornerRadius(10),
			Background = PageKit.Brush("CardBackgroundFillColorSecondaryBrush"),
			BorderBrush = PageKit.Brush("CardStrokeColorDefaultBrush"),
			BorderThickness = new Thickness(1),
			Child = BuildPreviewVisual(kindPin, entry, pin is null),
		};
		grid.Children.Add(window);
		var header = new Grid { ColumnSpacing = 6 };
		header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		var title = new TextBlock
		{
			Text = name,
			FontSize = 12.5,
			FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
			MaxLines = 1,
			TextTrimming = TextTrimming.CharacterEllipsis,
			VerticalAlignment = VerticalAlignment.Center,
		};
		header.Children.Add(title);
		// Only a resolved page pin outside edit mode gets a refresh button; otherwise the row
		// holds the title alone.
		if (!editing && pin is not null && pin.IsPage)
		{
			var refresh = new Button
			{
				Content = new FontIcon { Glyph = "\uE72C", FontSize = 11 },   // refresh
				Width = 22,
				Height = 22,
				Padding = new Thickness(0),
				CornerRadius = new CornerRadius(6),
				Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
				BorderThickness = new Thickness(0),
			};
			ToolTipService.SetToolTip(refresh, "Refresh Tile");
			AutomationProperties.SetName(refresh, "Refresh " + name);
			refresh.Click += (_, _) => onRefresh();
			Grid.SetColumn(refresh, 1);
			header.Children.Add(refresh);
		}
		Grid.SetRow(header, 1);
		grid.Children.Add(header);
		// The tile dims to half opacity when the caller gives a missing reason or the pin did not
		// resolve. Clicks still reach onOpen, which decides whether to refuse.
		var content = new Grid { Opacity = missingReason is null && pin is not null ? 1 : 0.5 };
		content.Children.Add(grid);
		var tileButton = new Button
		{
			Content = content,
			HorizontalAlignment = HorizontalAlignment.Stretch,
			VerticalAlignment = VerticalAlignment.Stretch,
			HorizontalContentAlignment = HorizontalAlignment.Stretch,
			VerticalContentAlignment = VerticalAlignment.Stretch,
			Padding = new Thickness(10, 10, 10, 8),
			CornerRadius = new CornerRadius(14),
			Background = PageKit.Brush("HQSoftCardBrush"),
			BorderBrush = PageKit.Brush("HQSoftCardStrokeBrush"),
			BorderThickness = new Thickness(1),
		};
		AutomationProperties.SetAutomationId(tileButton, "quick-tile-" + tile.Id);
		AutomationProperties.SetName(tileButton, name + ", Dashboard tile");
		// Uses the same condition as the dimming, so screen readers announce the tile as
		// unavailable exactly when it looks dimmed.
		if (missingReason is not null || pin is null) AutomationProperties.SetItemStatus(tileButton, "Unavailable");
		tileButton.Click += (_, _) => onOpen();
		return tileButton;
	}

	// The rail variant: a small framed thumbnail showing the stored picture,
	// or the tile's glyph when there is none.
	public static FrameworkElement BuildThumb(TilePin pin, FavoriteTiles? store)
	{
		var entry = store?.Entry(pin.Id);
		var holder = new Border
		{
			Width = 28,
			Height = 28,
			CornerRadius = new CornerRadius(6),
			Background = PageKit.Brush("CardBackgroundFillColorSecondaryBrush"),
			BorderBrush = PageKit.Brush("CardStrokeColorDefaultBrush"),
			BorderThickness = new Thickness(1),
		};
		var image = entry?.Image;
		// An empty byte array counts as no picture, so the glyph is shown instead.
		if (image is not null && image.Length > 0)
		{
			var img = new Image { Stretch = Stretch.UniformToFill };
			// The image is placed at once and gets its source when the background decode finishes.
			_ = LoadBytesAsync(img, image);
			holder.Child = img;
		}
		else
		{
			holder.Child = new FontIcon
			{
				Glyph = TileCell.Glyph(pin, entry?.Failure is not null),
				FontSize = 14,
				Foreground = PageKit.Accent,
			};
		}
		return holder;
	}

	// Hosted and stored images fill the window, pages show their title or
	// state, the rest an icon plus its label.
	private static FrameworkElement BuildPreviewVisual(TilePin pin, TilePictures.Entry? entry, bool missing)
	{
		if (missing) return CenterStack("\uE9CE", "Unpinned from Dashboard", PageKit.Secondary);
		if (pin.Kind == TileKind.Image)
		{
			// A hosted image with an absolute URL loads directly from that URL. Otherwise the
			// stored bytes are used, and an image pin with neither falls through to the icon at
			// the end.
			if (TileFiles.IsHosted(pin) && Uri.TryCreate(pin.Value, UriKind.Absolute, out var uri))
				return new Image { Source = new BitmapImage(uri), Stretch = Stretch.UniformToFill };
			var image = entry?.Image;
			if (image is not null && image.Length > 0)
			{
				var img = new Image { Stretch = Stretch.UniformToFill };
				_ = LoadBytesAsync(img, image);
				return img;
			}
		}
		if (pin.IsPage)
		{
			// A page counts as failed when it recorded a failure or is gone. A gone page with no
			// failure text shows "Unavailable".
			var failed = entry?.Failure is not null || (entry?.Gone ?? false);
			var stack = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10) };
			stack.Children.Add(new FontIcon
			{
				Glyph = TileCell.Glyph(pin, failed),
				FontSize = 24,
				Foreground = failed ? PageKit.Solid(PageKit.Orange) : PageKit.Accent,
			});
			var head = entry?.Head;
			var detail = !failed
				? (head is { Title.Length: > 0 } ? head.Title : entry?.Html is not null ? "Live tile · click to open" : "Dashboard tile")
				: entry?.Failure ?? "Unavailable";
			stack.Children.Add(new TextBlock
			{
				Text = detail,
				FontSize = 11.5,
				Foreground = PageKit.Secondary,
				MaxLines = 2,
				TextAlignment = TextAlignment.Center,
				TextTrimming = TextTrimming.CharacterEllipsis,
				TextWrapping = TextWrapping.WrapWholeWords,
			});
			return stack;
		}
		return CenterStack(TileCell.Glyph(pin, entry?.Failure is not null), pin.Label, PageKit.Accent);
	}

	private static StackPanel CenterStack(string glyph, string note, Brush iconBrush)
		=> new()
		{
			Spacing = 4,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(8),
			Children =
			{
				new FontIcon { Glyph = glyph, FontSize = 22, Foreground = iconBrush },
				new TextBlock { Text = note, FontSize = 11, Foreground = PageKit.Secondary, MaxLines = 2, TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.WrapWholeWords },
			},
		};

	/// <summary>
	/// Each call copies the bytes into a new in-memory stream, so the cached array is never given
	/// to the bitmap itself.
	/// </summary>
	private static async Task LoadBytesAsync(Image img, byte[] bytes)
	{
		try
		{
			using InMemoryRandomAccessStream stream = new();
			using (var writer = new DataWriter(stream.GetOutputStreamAt(0)))
			{
				writer.WriteBytes(bytes);
				await writer.StoreAsync();
			}
			// StoreAsync has committed the bytes; the stream is then rewound to 0 so decoding
			// starts at the first byte.
			stream.Seek(0);
			BitmapImage bmp = new();
			await bmp.SetSourceAsync(stream);
			img.Source = bmp;
		}
		catch { }
	}
}
