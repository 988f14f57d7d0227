using System;
using System.Threading.Tasks;
using Taltedex.Core.Heads;
using Taltedex.Core.Model;
using IxdaZo.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;

namespace IxdaZo.Features.Heads
{
	/// <summary>The head as a visual. It shows the bot's portrait when one is known. Otherwise it shows the head
	/// drawn from <see cref="HeadPicture"/> at the element's raster scale. The visual is redrawn on load, on a
	/// theme change, and when the store reports a change for its profile.</summary>
	public sealed class HeadFace : Grid
	{
		/// <summary>
		/// When a bot is given, its name is the profile, and store changes are matched against it.
		/// </summary>
		public HeadFace(Bot bot, string profile, double side) { _bot = bot; _profile = bot?.Name ?? profile; _side = side; Init(); }
		/// <param name="head">The head drawn; the store is not consulted for it.</param>
		/// <param name="pageUnknown">The page's theme is not yet reported: the head is drawn without a theme
		/// rather than from a guess.</param>
		public HeadFace(Head head, double side, bool? dark = null, bool pageUnknown = false)
		{
			_head        = head;
			_profile     = "";
			_side        = side;
			_dark        = dark;
			_pageUnknown = pageUnknown;
			Init();
		}

		readonly Bot     _bot;
		readonly string  _profile;
		readonly Head    _head;
		readonly double  _side;
		readonly bool?   _dark;
		readonly bool    _pageUnknown;
		/// <summary>
		/// The key of what is shown now. Redraw skips work when the new key equals it; the empty
		/// string forces a rebuild.
		/// </summary>
		string           _drawn = "";

		readonly DispatcherQueue _queue = DispatcherQueue.GetForCurrentThread();

		void Init()
		{
			Width  = Height = _side;
			IsHitTestVisible = false;

			ActualThemeChanged += delegate { Redraw(); };
			// The face subscribes on load and unsubscribes on unload, so the static store event
			// does not keep an unloaded face alive.
			this.Loaded += delegate { HeadStore.Changed += OnChanged; Redraw(); };
			Unloaded += delegate { HeadStore.Changed -= OnChanged; };

			// Asks for the bot's portrait. When it arrives, the store reports the change and the drawing is
			// swapped for the portrait. If the request fails, the drawing stays.
			if (_bot is not null)
				BotPhotos.Shared.Note(_bot);

			// The first draw happens before load, when XamlRoot is still null, so it uses the
			// fallback scale; the redraw on load corrects it.
			Redraw();
		}

		void OnChanged(string name)
		{
			// A face given its own head never follows the store, and other profiles' changes are
			// ignored.
			if (_head is not null || name != _profile)
				return;

			// The store may report from another thread, so the redraw is sent to the UI thread when needed.
			if (_queue is null || _queue.HasThreadAccess)
			{
				// Clearing the key forces a rebuild even when the new head yields the same key as
				// the old one.
				_drawn = "";
				Redraw();
			}
			else
				_queue.TryEnqueue(delegate { _drawn = ""; Redraw(); });
		}

		/// <summary>The head being drawn. This is the given head if there is one. Otherwise it is the bot's head
		/// from the store, or failing that the default head for the profile.</summary>
		public Head Head => _head ?? (_bot is not null ? HeadStore.HeadOf(_bot) : Head.DefaultHead(_profile));

		void Redraw()
		{
			// An unknown page theme wins over everything. Otherwise an explicit dark flag
			// overrides the element's own theme.
			bool? dark = _pageUnknown
				? null
				: _dark ?? ActualTheme == ElementTheme.Dark;
			// The root can be gone by the time a queued redraw lands; 2 then stands in for the scale.
			var raster = XamlRoot?.RasterizationScale ?? 2;

			// A portrait, when the store has one, is shown instead of the drawing.
			if (_head is null && BotPhotos.Shared.Photo(_profile) is { } photo)
			{
				// Keying the photo by its fingerprint means a theme or scale change does not
				// reload the same portrait. The prefix keeps it apart from drawing keys.
				var key = "photo|" + BotPicture.Fingerprint(photo);
				if (key != _drawn)
				{
					_drawn = key;
					Children.Clear();
					Children.Add(Photo(photo, _side));
				}
				return;
			}

			var head = Head;
			// The scale is part of the key because the drawing is rasterized at it, so moving to
			// another scale redraws.
			var pixels = HeadPicture.Key(head, _side, dark) + "|" + raster;
			if (pixels == _drawn)
				return;
			_drawn = pixels;

			Children.Clear();
			Children.Add(HeadDrawing.Draw(HeadPicture.For(head, _side, dark, HeadState.Idle), _side, raster));
		}

		/// <summary>The portrait as a square with rounded corners. The bitmap's source is set asynchronously,
		/// and a failure is logged.</summary>
		static UIElement Photo(byte[] bytes, double side)
		{
			// The bitmap is decoded at three times the side, for example 120 px for a side of 40.
			var bitmap = new BitmapImage { DecodePixelWidth = (int)Math.Ceiling(side * 3) };
			_ = SetAsync(bitmap, bytes);

			return new Border
			{
				Width        = side,
				Height       = side,
				CornerRadius = new CornerRadius(side * 0.2237),
				Background   = new ImageBrush { ImageSource = bitmap, Stretch = Stretch.UniformToFill },
			};
		}

		static async Task SetAsync(BitmapImage bitmap, byte[] bytes)
		{
			try
			{
				using var stream = new InMemoryRandomAccessStream();
				using (var writer = new DataWriter(stream.GetOutputStreamAt(0)))
				{
					writer.WriteBytes(bytes);
					await writer.StoreAsync();
					// Detaching keeps the stream open when the writer is disposed. Seek(0) then
					// lets the bitmap read from the start.
					writer.DetachStream();
				}
				stream.Seek(0);
				await bitmap.SetSourceAsync(stream);
			}
			catch (Exception ex)
			{
				AppLog.Error("heads", ex);
			}
		}
	}
}
