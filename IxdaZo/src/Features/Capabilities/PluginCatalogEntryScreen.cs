/*
 * Shows one plugin catalog entry as a page and installs it for the agent profile that was active
 * when the page opened. Build reads the entry and the shared model each time it runs, and lays out
 * the picture, header, install area, disclosure, detail rows and the maker's other plugins. Render
 * is tied to the model's Changed event between Shown and Hidden. Install sets the busy flags,
 * calls the gateway and reloads the plugin list. On success it swaps this page for the installed
 * plugin's page; otherwise it records an error or uncertain state, which Note turns into the
 * message under the button.
 */
using Taltedex.Core.Capabilities;
using Taltedex.Core.Net;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

using IxdaZo.Services;

using Button = Microsoft.UI.Xaml.Controls.Button;
using TextBlock = Microsoft.UI.Xaml.Controls.TextBlock;

namespace IxdaZo.Features.Capabilities;

/// <summary>
/// One catalog plugin. The page is built from the catalog entry itself because it already knows
/// the picture, the key Taltedex needs, what it shares, the version and the stars.
/// </summary>
sealed class PluginCatalogEntryScreen : Screen
{
	readonly CapabilitiesModel _model;
	readonly PluginCatalogEntry _entry;
	/// <summary>
	/// Fixed at construction, so an install always targets the profile the page was opened under,
	/// even after the model's profile changes.
	/// </summary>
	readonly string _profile;
	readonly bool _autoInstall;
	bool _installing;
	/// <summary>
	/// Set after a timed-out install and cleared about 30 seconds later by a delayed reload. While
	/// it is set, CanInstall stays false, so a second install can't start on top of one that may
	/// still be running.
	/// </summary>
	bool _uncertain;
	bool _expanded;
	/// <summary>
	/// Makes the automatic install happen at most once, even if Shown is called more than once.
	/// </summary>
	bool _didAutoInstall;
	string? _error;

	public PluginCatalogEntryScreen(CapabilitiesModel model, PluginCatalogEntry entry, bool autoInstall = false)
	{
		_model = model;
		_entry = entry;
		_autoInstall = autoInstall;
		_profile = _model.Profile;
	}

	public override string Title => _entry.Title;

	/// <summary>Null when the profile changed while this was open. The plugin may not be installed for the profile shown now.</summary>
	PluginInfo? Installed => _model.Profile == _profile ? _model.InstalledPlugin(_entry) : null;

	/// <summary>
	/// Every condition must hold. PluginInstallScreen.Running is a static flag, so while any page
	/// has it set this page won't start an install.
	/// </summary>
	bool CanInstall =>
		!_installing
		&& !_uncertain
		&& Installed == null
		&& !_model.ReadOnly
		&& !_model.PluginsUnavailable
		&& _model.Api != null
		&& !PluginInstallScreen.Running;

	public override void Shown()
	{
		// Paired with the unsubscribe in Hidden; without it a hidden page would keep rebuilding
		// and stay reachable from the model.
		_model.Changed += Render;
		// The plugin list may not be loaded yet, which would show this page as "not installed".
		if (_model.Plugins == null)
		{
			// Not awaited: the page draws at once and is redrawn if the model signals a change.
			_ = _model.ReloadPlugins();
		}
		if (_autoInstall && !_didAutoInstall)
		{
			_didAutoInstall = true;
			Install();
		}
	}

	public override void Hidden() => _model.Changed -= Render;

	async void Install()
	{
		// Checked again because the automatic path and the confirm dialog can both reach this
		// after the drawn button state has gone stale. The pattern also takes a local reference to
		// the Api.
		if (!CanInstall || _model.Api is not { } api)
		{
			return;
		}
		// The flags are set and drawn before the first await, so the button turns off and shows
		// the spinner at once.
		_installing = true;
		PluginInstallScreen.Running = true;
		_error = null;
		Render();
		PluginInfo? done = null;
		try
		{
			// When the gateway rejects the catalog name's identifier, install from the entry's
			// install identifier at the reviewed commit instead.
			PluginResult result;
			try
			{
				result = await api.PluginAsync(new PluginAction.InstallCatalog(_entry.Name, true), _profile);
			}
			catch (GatewayException ex) when (ex is { Code: "rpc", RpcCode: 4019 } && ex.Message.Contains("identifier"))
			{
				// Only a gateway error with code "rpc", rpc code 4019 and a message mentioning
				// "identifier" falls back to this call. The pin is null when the entry has no
				// commit. Any other failure from either call goes to the outer catch.
				result = await api.PluginAsync(
					new PluginAction.Install(_entry.InstallIdentifier, Force: false, Enable: true,
						Ref: _entry.Sha.Length == 0 ? null : _entry.Sha),
					_profile);
			}
			// The gateway's reported name is preferred over the catalog name. The lookup below
			// matches either the installed name or the catalog name, so a renamed install is still
			// found.
			string name = result.Name ?? _entry.Name;
			_model.NoteInstalled(result, name);
			await _model.ReloadPlugins();
			done = _model.Plugins?.FirstOrDefault(p => p.Name == name || p.CatalogName == _entry.Name);
			// Replaces this page only when it is still on top, so an install that finishes after
			// the user moved on does not pop another page.
			if (done != null && Host.Top == this)
			{
				Pop();
				Push(new PluginScreen(_model, done));
			}
		}
		catch (Exception ex)
		{
			string detail = CapabilitiesWords.Detail(ex);
			// Treated as a duplicate install. After the reload, the message is set only if the
			// plugin still isn't reported for this page's profile; otherwise the redraw simply
			// shows it as installed.
			if (ex is GatewayException { RpcCode: 4090 }
				|| detail.Contains("already installed", StringComparison.OrdinalIgnoreCase))
			{
				try
				{
					await _model.ReloadPlugins();
				}
				catch (Exception)
				{
					// no reload no state
				}
				if (Installed == null)
				{
					_error = $"{_entry.Title} is already on the computer running Taltedex for {_model.BotName}. Open Plugins to turn it on.";
				}
			}
			else if (detail.Contains("timed out", StringComparison.OrdinalIgnoreCase)
				|| detail.Contains("took too long", StringComparison.OrdinalIgnoreCase))
			{
				// A big package on a slow network goes on after the request times out here. Ask again
				// in a moment, the install may still have worked. The page does not claim it did.
				_uncertain = true;
				// Captured here on the UI thread, because the continuation after Task.Delay runs
				// on a pool thread. TryEnqueue brings the reload and the redraw back to the UI
				// thread.
				var ui = DispatcherQueue.GetForCurrentThread();
				_ = Task.Delay(TimeSpan.FromSeconds(30)).ContinueWith(_ => ui?.TryEnqueue(async () =>
				{
					if (AppShutdown.Stopping)
					{
						return;
					}
					try
					{
						await _model.ReloadPlugins();
					}
					catch (Exception)
					{
						// no reload no state
					}
					// Cleared even when the reload failed, so the button can be used again instead
					// of staying disabled.
					_uncertain = false;
					// Stopping is checked again because the app may have begun closing during the
					// awaited reload.
					if (!AppShutdown.Stopping && Host.Top == this)
					{
						Render();
					}
				}));
			}
			else
			{
				// Long gateway errors are cut to 600 characters.
				_error = McpEntryMask.Phone.Text(detail) is var t && t.Length > 600 ? new string(t.Take(600).ToArray()) : t;
			}
		}
		// Reached after success and after the handled failures above. The static flag must be
		// cleared here, or every page keeps refusing to install.
		_installing = false;
		PluginInstallScreen.Running = false;
		Render();
	}

	(string Text, Brush Tone)? Note()
	{
		// Only one message shows, chosen in this order: error, uncertain, plugins unavailable,
		// read-only, installing, then facts about the entry.
		if (_error != null)
		{
			return (_error, Kit.Critical);
		}
		if (_uncertain)
		{
			return ("Taltedex is still working on it, or the install stopped. The Plugins list will show it once it’s done.", Kit.Caution);
		}
		// Checked before read-only: a gateway too old for plugins can't install them at all.
		if (_model.PluginsUnavailable)
		{
			return (CapabilitiesWords.PluginsTooOld.Replace("manage plugins", "install plugins"), Kit.Secondary);
		}
		if (_model.ReadOnly)
		{
			return ("This gateway is read-only. Install from a gateway you can change.", Kit.Secondary);
		}
		if (_installing)
		{
			return ("Taltedex is downloading the version Quavavan reviewed. This can take a minute.", Kit.Secondary);
		}
		if (_entry.Category == PluginCatalogCategory.Desktop)
		{
			return ("This one adds to the Taltedex desktop app on the computer running Taltedex. It won’t show in IxdaZo.", Kit.Secondary);
		}
		if (_entry.RequiresEnv.Count > 0)
		{
			// Only the first three keys are named. With four keys A, B, C, D and nothing else set,
			// the text reads "keys once it's installed: A, B, C."; the Details section lists them
			// all.
			return ($"It needs {(_entry.RequiresEnv.Count == 1 ? "a key" : "keys")} once it’s installed: {string.Join(", ", _entry.RequiresEnv.Take(3))}.",
				Kit.Secondary);
		}
		return null;
	}

	public override void Build(StackPanel page)
	{
		// Only https pictures are loaded. The section starts collapsed and appears only when the
		// image opens, so a slow or broken picture leaves no empty card. DecodePixelWidth 900 caps
		// the decoded size.
		if (_entry.Image is { Scheme: "https" } banner)
		{
			var source = new BitmapImage(banner) { DecodePixelWidth = 900 };
			var picture = new Image
			{
				Source = source,
				Stretch = Stretch.Uniform,
				MaxHeight = 240
			};
			AutomationProperties.SetName(picture, "Picture of " + _entry.Title);
			var frame = new Border { Child = picture, CornerRadius = new CornerRadius(10), HorizontalAlignment = HorizontalAlignment.Center };
			var bannerSection = Kit.Section(null, [Kit.Pad(frame, 8)]);
			bannerSection.Visibility = Visibility.Collapsed;
			source.ImageOpened += (_, _) => bannerSection.Visibility = Visibility.Visible;
			source.ImageFailed += (_, _) => bannerSection.Visibility = Visibility.Collapsed;
			page.Children.Add(bannerSection);
		}
		var header = new StackPanel { Spacing = 10 };
		var intro = new Grid { ColumnSpacing = 14 };
		intro.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		intro.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		// The puzzle piece glyph.
		intro.Children.Add(Kit.Tile("\uEA86", 56));
		var words = new StackPanel { Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
		words.Children.Add(Kit.Text(_entry.Title, 20, bold: true));
		var line = new Tasks.TaskWrapPanel { HorizontalSpacing = 6, VerticalSpacing = 4 };
		if (_entry.TierWord is { } tier)
		{
			line.Children.Add(Kit.Badge(tier, _entry.IsVerified ? ConnectorTone.Good : ConnectorTone.Quiet));
		}
		line.Children.Add(Kit.Text(_entry.Maintainer.Length == 0
			? PluginCatalogCategories.Title(_entry.Category)
			: PluginCatalogCategories.Title(_entry.Category) + " · by " + _entry.Maintainer, 12, true, false, false));
		words.Children.Add(line);
		intro.Children.Add(Kit.Also(words, w => Grid.SetColumn(w, 1)));
		header.Children.Add(intro);
		if (_entry.About.Length > 0)
		{
			// About text over 420 characters is clipped to six lines until More is pressed.
			// _expanded lives on the page, so the choice survives redraws.
			bool long_ = _entry.About.Length > 420;
			header.Children.Add(Kit.Also(Kit.Text(_entry.About, 13, secondary: true, selectable: true), t =>
			{
				t.IsTextSelectionEnabled = true;
				if (long_ && !_expanded)
				{
					t.MaxLines = 6;
				}
			}));
			if (long_)
			{
				header.Children.Add(Kit.Link(_expanded ? "Less" : "More", () => { _expanded = !_expanded; Render(); }));
			}
		}
		page.Children.Add(Kit.Section(null, [Kit.Pad(header, 12)]));

		var getIt = new StackPanel { Spacing = 10, Margin = new Thickness(0, 0, 0, 18) };
		// The picker appears only with more than one bot. Choosing one changes the model's
		// profile and reopens this page for it, because _profile keeps the profile the page
		// opened with.
		if (CapabilitiesServices.Bots().Count > 1)
		{
			getIt.Children.Add(BotRow.Make(_model.Profile, false, p =>
			{
				_model.SetProfile(p);
				Pop();
				Push(new PluginCatalogEntryScreen(_model, _entry));
			}));
		}
		if (Installed != null)
		{
			// Read fresh on every render, so removing or turning on the plugin elsewhere shows here.
			getIt.Children.Add(Kit.Also(Kit.Text($"✓ Installed for {_model.BotName}", 13, bold: true, color: Kit.Success),
				t => t.HorizontalAlignment = HorizontalAlignment.Center));
			// Installed is read again at click time, so a plugin removed after the draw opens
			// nothing.
			getIt.Children.Add(Kit.Also(Kit.Button("Open in Plugins",
				() => { if (Installed is { } p) Push(new PluginScreen(_model, p)); }, accent: true),
				b => b.HorizontalAlignment = HorizontalAlignment.Stretch));
		}
		else
		{
			var face = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
			if (_installing)
			{
				face.Children.Add(Kit.Spinner(16));
			}
			face.Children.Add(Kit.Text(_installing ? "Installing…" : "Install for " + _model.BotName, 14, bold: true));
			var button = new Button
			{
				Content = face,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				IsEnabled = CanInstall,
				Style = Kit.Res<Style>("AccentButtonStyle"),
				MinHeight = 36,
			};
			AutomationProperties.SetName(button, $"Install for {_model.BotName}");
			// Install runs only after the user confirms, and it rechecks CanInstall itself in case
			// state changed while the dialog was open.
			button.Click += async (_, _) =>
			{
				if (await Kit.Confirm(Root, $"Install {_entry.Title} for {_model.BotName}?",
					MarketplaceWords.PluginInstallMessage(_entry), "Install", destructive: false))
				{
					Install();
				}
			};
			getIt.Children.Add(button);
			if (Note() is { } n)
			{
				getIt.Children.Add(Kit.Also(Kit.Text(n.Text, 13, color: n.Tone, selectable: true), t => t.TextAlignment = TextAlignment.Center));
			}
		}
		// Shows the catalog name but is blank when the entry has no install identifier; the text
		// block is added either way.
		getIt.Children.Add(Kit.Also(Kit.Text(_entry.InstallIdentifier.Length > 0 ? "taltedex plugins install " + _entry.Name : "", 12, secondary: true, selectable: true),
			t =>
			{
				t.FontFamily = Kit.Res<FontFamily>("CodeFont");
				t.IsTextSelectionEnabled = true;
				t.HorizontalAlignment = HorizontalAlignment.Center;
			}));
		page.Children.Add(getIt);

		if (_entry.ReadmeUrl is { } readmeUrl)
		{
			page.Children.Add(Kit.Section(null, [Kit.Row("Read the README", null,
				Kit.Glyph("\uE8A5", 14, Kit.Accent), null,
				() => Push(new PluginReadmeScreen(_entry.Title, readmeUrl)))]));
		}
		UIElement Detail(string label, string value) => Kit.Pad(new StackPanel
		{
			Spacing = 3,
			Children =
			{
				Kit.Text(label, 13, secondary: true),
				Kit.Also(Kit.Text(value, 14, selectable: true), t => t.IsTextSelectionEnabled = true),
			}
		}, 9);

		// What it reads and writes comes before the facts below.
		if (_entry.Disclosure is { Length: > 0 } said)
		{
			var explained = Kit.Also(Kit.Text(said, 13, selectable: true), t => t.IsTextSelectionEnabled = true);
			page.Children.Add(Kit.Section("What It Shares", [Kit.Pad(explained, 10)], "From the plugin’s catalog listing, which Quavavan checks."));
		}

		var rows = new List<UIElement>();
		if (_entry.Maintainer.Length > 0)
		{
			rows.Add(Detail("Made by", _entry.Maintainer));
		}
		// Joins the version and a commit prefix of at most seven characters, dropping empty parts.
		// Version "1.2" with Sha "abcdef0123" gives "1.2 · commit abcdef0"; with neither set there
		// is no Version row.
		string release = string.Join(" · ", new[] { _entry.Version, _entry.Sha.Length == 0 ? "" : "commit " + _entry.Sha[..Math.Min(7, _entry.Sha.Length)] }.Where(s => s.Length > 0));
		if (release.Length > 0)
		{
			rows.Add(Detail("Version", release));
		}
		if (_entry.Stars is { } stars)
		{
			// N0 groups thousands using the current culture, e.g. 12345 becomes "12,345" in
			// English cultures.
			rows.Add(Detail("GitHub stars", stars.ToString("N0")));
		}
		rows.Add(Detail("Works on", _entry.PlatformWords ?? "Every system Taltedex runs on"));
		if (_entry.TaltedexWords is { } taltedex)
		{
			rows.Add(Detail("Needs Taltedex", taltedex));
		}
		// Every key, not just the first few.
		if (_entry.RequiresEnv.Count > 0)
		{
			rows.Add(Detail(_entry.RequiresEnv.Count == 1 ? "Key it needs" : "Keys it needs", string.Join(", ", _entry.RequiresEnv)));
		}
		if (_entry.ProvidesTools.Count > 0)
		{
			string first = string.Join(", ", _entry.ProvidesTools.Take(10));
			// Names the first ten tools. With 13 tools it shows ten names, then "and 3 more".
			rows.Add(Detail("Tools it adds", _entry.ProvidesTools.Count > 10 ? $"{first} and {_entry.ProvidesTools.Count - 10} more" : first));
		}
		if ((_entry.UpdatedAt ?? _entry.AddedAt) is { } when)
		{
			// Labels the date "Updated" only when UpdatedAt exists and differs from AddedAt.
			// Otherwise the date shown is labelled "Listed", including when the two are equal.
			rows.Add(Detail(_entry.UpdatedAt is { } u && u != _entry.AddedAt ? "Updated" : "Listed", when.ToLocalTime().ToString("d MMM yyyy")));
		}
		if (_entry.DocsUrl is { } docs)
		{
			rows.Add(Kit.Row("Learn More", null, null, Kit.Glyph("\uE8A7", 12, Kit.Tertiary), () => Kit.Open(docs.ToString()), false));
		}
		if (_entry.PageUrl is { } site)
		{
			rows.Add(Kit.Row("See in the Taltedex Marketplace", null, null, Kit.Glyph("\uE8A7", 12, Kit.Tertiary), () => Kit.Open(site.ToString()), false));
		}
		page.Children.Add(Kit.Section("Details", rows, MarketplaceWords.TrustNote(_entry)));

		// The maintainer's other catalog plugins
		var maintainerSet = _entry.Maintainer.Length == 0
			? new List<PluginCatalogEntry>()
			: (CapabilitiesServices.PluginCatalog.Entries ?? Array.Empty<PluginCatalogEntry>())
				.Where(e => e.Maintainer == _entry.Maintainer)
				.OrderByDescending(e => e.Stars ?? -1)
				.ToList();
		// maintainerSet includes this entry and is empty when the maker is unknown. Entries
		// without stars sort last as -1. Up to four others are shown.
		var otherPlugins = maintainerSet.Where(e => e.Name != _entry.Name).Take(4).ToList();
		if (otherPlugins.Count > 0)
		{
			var shown = otherPlugins.Select(e => ListScreen.PluginCatalogRow(_model, e, this)).ToList<UIElement>();
			// The browse row appears only when more remain. With 7 by the maker, 4 shown plus this
			// entry makes 5, and 7 > 5 adds "All 7".
			if (maintainerSet.Count > otherPlugins.Count + 1)
			{
				shown.Add(Kit.BrowseRow("All by " + _entry.Maintainer, maintainerSet.Count,
					() => Push(new MarketplaceScreen(_model, MarketplaceKind.Plugins, _entry.Maintainer)),
					$"All {maintainerSet.Count} by {_entry.Maintainer}"));
			}
			page.Children.Add(Kit.Section("More by " + _entry.Maintainer, shown,
				CapabilitiesWords.Plural(maintainerSet.Count, "plugin", "plugins") + " by " + _entry.Maintainer + " in the catalog."));
		}
	}
}
