/*
 * Shows one plugin catalog entry as a page and lets the user install it for a chosen bot profile
 * through the gateway API. Build draws the header, install action, disclosure, other entries by
 * the same maintainer and a details list, reading the shared model plus the flags _installing,
 * _uncertain, _error and _expanded; each state change calls Render to rebuild the whole page.
 * Shown hooks Render to the model's Changed event and Hidden unhooks it, so the two must stay
 * paired. Install guards itself with the flags and the static PluginInstallScreen.Running, falls
 * back to an install by identifier when the catalog install is rejected, then reloads and opens
 * the installed plugin's screen.
 */
using Taltedex.Core.Capabilities;
using Taltedex.Core.Net;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IxdaZo.Features.Capabilities;

internal sealed class PluginCatalogEntryScreen : Screen
{
	/// <summary>
	/// Shared model; its Profile can change separately from _profile, which Installed compares it
	/// against.
	/// </summary>
	CapabilitiesModel dto;
	PluginCatalogEntry dtp;
	/// <summary>
	/// The profile this screen installs for, set when opened and when the bot row picks another.
	/// Installs always target it, even if the shared model later switches profile.
	/// </summary>
	string _profile;
	/// <summary>
	/// _uncertain is set after a timed-out install and cleared by a delayed reload; while set,
	/// CanInstall is false.
	/// </summary>
	bool _installing, _uncertain, _expanded;
	/// <summary>
	/// Shown first, in the critical tone, by Note; each Install clears it.
	/// </summary>
	string? _error;

	public PluginCatalogEntryScreen(CapabilitiesModel model, PluginCatalogEntry entry)
	{
		dto = model;
		dtp = entry;
		_profile = dto.Profile;
	}

	public override string Title => dtp.Title;

	/// <summary>
	/// Yields null whenever the model has switched to another profile, so a plugin installed
	/// elsewhere never shows as installed here.
	/// </summary>
	PluginInfo? Installed => dto.Profile == _profile ? dto.InstalledPlugin(dtp) : null;

	/// <summary>
	/// PluginInstallScreen.Running is static and Install sets it, so while one install runs this
	/// stays false for every screen that checks it.
	/// </summary>
	bool CanInstall => !_installing && !_uncertain && Installed is null && !dto.ReadOnly && !dto.PluginsUnavailable && dto.Api is not null && !PluginInstallScreen.Running;

	public override void Shown()
	{
		dto.Changed += Render;
		// Loads the list only when it is missing; the task is discarded, so Shown returns at once.
		if (dto.Plugins is null) _ = dto.ReloadPlugins();
	}

	public override void Hidden() => dto.Changed -= Render;

	async void Install()
	{
		// Checked again because the confirm dialog awaits first, and state may have changed
		// meanwhile.
		if (!CanInstall || dto.Api is not { } api) return;
		_installing = true;
		PluginInstallScreen.Running = true;
		_error = null;
		// Render before the first await so the spinner, disabled button and cleared error show at
		// once.
		Render();
		try
		{
			PluginResult result;
			try
			{
				// Installs by catalog name and enables it, for _profile rather than the model's
				// current profile.
				result = await api.PluginAsync(new PluginAction.InstallCatalog(dtp.Name, Enable: true), _profile);
			}
			catch (GatewayException e) when (e.Code == "rpc" && e.RpcCode == 4019 && e.Message.Contains("identifier"))
			{
				// Fallback for an rpc 4019 reply mentioning "identifier": installs by
				// InstallIdentifier, pinned to Sha when it is non-empty, else with a null Ref.
				// Failures here go to the outer catch.
				result = await api.PluginAsync(new PluginAction.Install(dtp.InstallIdentifier, Force: false, Enable: true, Ref: dtp.Sha.Length == 0 ? null : dtp.Sha), _profile);
			}
			var name = result.Name ?? dtp.Name;
			dto.NoteInstalled(result, name);
			await dto.ReloadPlugins();
			// Matches by the reported name or by catalog name, since the name the gateway reports
			// can differ from the entry's.
			var installedPlugin = dto.Plugins?.FirstOrDefault(p => p.Name == name || p.CatalogName == dtp.Name);
			// Navigates only if this screen is still on top; Pop then Push replaces it with the
			// installed plugin's screen.
			if (installedPlugin is not null && Host.Top == this)
			{
				Pop();
				Push(new PluginScreen(dto, installedPlugin));
			}
		}
		catch (Exception e)
		{
			// Three outcomes: "already installed" (RpcCode 4090 or matching text), a timeout, or
			// any other error, whose text is passed through McpEntryMask.Phone.Text and cut to 600
			// characters.
			var detail = CapabilitiesWords.Detail(e);
			if (e is GatewayException { RpcCode: 4090 } || detail.Contains("already installed", StringComparison.OrdinalIgnoreCase))
			{
				await dto.ReloadPlugins();
				// After the reload, the error appears only if the plugin still isn't seen as
				// installed for _profile.
				if (Installed is null) _error = $"{dtp.Title} is already on the computer running Taltedex for {dto.BotName}. Open Plugins to turn it on.";
			}
			else if (detail.Contains("timed out", StringComparison.OrdinalIgnoreCase) || detail.Contains("took too long", StringComparison.OrdinalIgnoreCase))
			{
				// A timeout leaves the result unknown: installs stay blocked, the list reloads
				// after 30 seconds, and the finally clears the flag and redraws even if that
				// reload throws.
				_uncertain = true;
				_ = ((Func<Task>)(async () =>
				{
					await Task.Delay(TimeSpan.FromSeconds(30));
					try { await dto.ReloadPlugins(); }
					finally
					{
						_uncertain = false;
						Render();
					}
				}))();
			}
			else _error = new string(McpEntryMask.Phone.Text(detail).Take(600).ToArray());
		}
		// Reached after success or a handled failure, so the button and the static guard come back
		// in both cases.
		_installing = false;
		PluginInstallScreen.Running = false;
		Render();
	}

	(string text, Brush? tone)? Note()
	{
		// The first matching case wins, so an error hides every later hint.
		if (_error is not null) return (_error, Kit.Critical);
		if (_uncertain) return ("Taltedex is still working on it, or the install stopped. The Plugins list will show it once it’s done.", Kit.Caution);
		// Reuses the shared message with its verb changed to fit this page.
		if (dto.PluginsUnavailable) return (CapabilitiesWords.PluginsTooOld.Replace("manage plugins", "install plugins"), Kit.Secondary);
		if (dto.ReadOnly) return ("This gateway is read-only. Install from a gateway you can change.", Kit.Secondary);
		if (_installing) return ("Taltedex is downloading the version Quavavan reviewed. This can take a minute.", Kit.Secondary);
		if (dtp.Category == PluginCatalogCategory.Dashboard) return ("This one adds to the Taltedex desktop app on the computer running Taltedex. It won’t show in IxdaZo.", Kit.Secondary);
		// Names at most three keys; with five keys it reads "It needs keys once it’s installed: "
		// and then the first three.
		if (dtp.RequiresEnv.Count > 0)
			return ($"It needs {(dtp.RequiresEnv.Count == 1 ? "a key" : "keys")} once it’s installed: {string.Join(", ", dtp.RequiresEnv.Take(3))}.", Kit.Secondary);
		return null;
	}

	public override void Build(StackPanel page)
	{
		var details = new StackPanel { Spacing = 10 };
		var head = new Grid { ColumnSpacing = 14 };
		head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		head.Children.Add(Kit.Tile("\uEA86", 56));
		var text = new StackPanel { Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
		text.Children.Add(Kit.Text(dtp.Title, 20, semibold: true, wrap: true));
		var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
		if (dtp.TierWord is { } tier) line.Children.Add(Kit.Badge(tier, ConnectorTone.Neutral));
		line.Children.Add(Kit.Text(dtp.Maintainer.Length == 0
			? PluginCatalogCategories.Title(dtp.Category)
			: PluginCatalogCategories.Title(dtp.Category) + " · by " + dtp.Maintainer,
			12, secondary: true, wrap: false));
		text.Children.Add(line);
		Grid.SetColumn(text, 1);
		head.Children.Add(text);
		details.Children.Add(head);

		if (dtp.About.Length > 0)
		{
			// About text over 420 characters is clamped to six lines until "More" flips _expanded
			// and Render rebuilds it.
			var longText = dtp.About.Length > 420;
			details.Children.Add(Kit.Text(dtp.About, 13, secondary: true, wrap: true).Also(t =>
			{
				t.IsTextSelectionEnabled = true;
				if (longText && !_expanded) t.MaxLines = 6;
			}));
			if (longText) details.Children.Add(Kit.Link(_expanded ? "Less" : "More", () => { _expanded = !_expanded; Render(); }));
		}
		page.Children.Add(Kit.Section(null, [Kit.Pad(details, 12)]));

		var action = new StackPanel { Spacing = 10, Margin = new Thickness(0, 0, 0, 18) };
		// The bot picker appears only when there is more than one bot; a pick updates both the
		// model and _profile so Installed and installs follow it.
		if (CapabilitiesServices.Bots().Count > 1)
			action.Children.Add(BotRow.Make(dto.Profile, includeAll: false, changed: p => { dto.SetProfile(p); _profile = p; Render(); }));
		if (Installed is not null)
		{
			action.Children.Add(Kit.Text($"✓ Installed for {dto.BotName}", 13, secondary: false, semibold: true, wrap: true, tone: Kit.Success).Also(t => t.HorizontalAlignment = HorizontalAlignment.Center));
			// Installed is read again at click time because the model may have changed since the
			// page was built.
			action.Children.Add(Kit.Button("Open in Plugins", () => { if (Installed is { } plugin) Push(new PluginScreen(dto, plugin)); }, tinted: false)
				.Also(b => b.HorizontalAlignment = HorizontalAlignment.Stretch));
		}
		else
		{
			var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
			if (_installing) row.Children.Add(Kit.Spinner(16));
			row.Children.Add(Kit.Text(_installing ? "Installing…" : $"Install for {dto.BotName}", 14, semibold: true, wrap: true));
			var button = new Button
			{
				Content = row,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				IsEnabled = CanInstall,
				Style = Kit.Res<Style>("AccentButtonStyle"),
				MinHeight = 36,
			};
			// The automation name stays fixed even while the visible label reads "Installing…".
			AutomationProperties.SetName(button, $"Install for {dto.BotName}");
			// Install runs only after the user confirms, and it checks CanInstall again itself.
			button.Click += async (_, _) => { if (await Kit.Confirm(Root, $"Install {dtp.Title} for {dto.BotName}?", MarketplaceWords.PluginInstallMessage(dtp), "Install", false)) Install(); };
			action.Children.Add(button);
			if (Note() is { } note)
				action.Children.Add(Kit.Text(note.text, 13, wrap: true, tone: note.tone).Also(t => t.TextAlignment = TextAlignment.Center));
		}
		// Shows the command only when InstallIdentifier is non-empty; otherwise the text block is
		// empty.
		action.Children.Add(Kit.Text(dtp.InstallIdentifier.Length > 0 ? "taltedex plugins install " + dtp.Name : "", 12, secondary: true, wrap: true)
			.Also(t => { t.FontFamily = Kit.Res<FontFamily>("CodeFont"); t.IsTextSelectionEnabled = true; t.HorizontalAlignment = HorizontalAlignment.Center; }));
		page.Children.Add(action);

		if (dtp.Disclosure is not null || dtp.ProvidesTools.Count > 0)
		{
			var rows = new List<UIElement>();
			if (dtp.Disclosure is { } d)
				rows.Add(Kit.Plain(d, divider: false));
			if (rows.Count > 0)
				page.Children.Add(Kit.Section("What It Shares", rows, "From the plugin’s catalog listing, which Quavavan checks."));
		}

		// Other plugins from the same maintainer.
		var others = (CapabilitiesServices.PluginCatalog.Entries ?? Array.Empty<PluginCatalogEntry>())
			.Where(e => e.Maintainer == dtp.Maintainer && e.Maintainer.Length > 0 && e.Name != dtp.Name)
			.OrderByDescending(e => e.Stars ?? -1).ToList();
		// Excludes this entry and blank maintainers; entries without stars sort as -1, after those
		// with stars, and only the top three appear.
		if (others.Count > 0)
			page.Children.Add(Kit.Section("More by " + dtp.Maintainer,
				others.Take(3).Select(e => (UIElement)ListScreen.PluginCatalogRow(dto, e, this))));

		UIElement Detail(string label, string value)
			=> Kit.Pad(new StackPanel { Spacing = 3, Children =
			{
				Kit.Text(label, 13, secondary: true, wrap: true),
				Kit.Text(value, 14, wrap: true).Also(t => t.IsTextSelectionEnabled = true),
			} }, 9);
		var facts = new List<UIElement>();
		if (dtp.Maintainer.Length > 0) facts.Add(Detail("Made by", dtp.Maintainer));
		// Empty parts drop out: Version "1.2.0" with Sha "abcdef123456" gives "1.2.0 · commit
		// abcdef1"; an empty Version leaves only the commit part.
		var version = string.Join(" · ", new[]
		{
			dtp.Version,
			dtp.Sha.Length == 0 ? "" : "commit " + dtp.Sha[..Math.Min(7, dtp.Sha.Length)],
		}.Where(s => s.Length > 0));
		if (version.Length > 0) facts.Add(Detail("Version", version));
		if (dtp.Stars is { } stars) facts.Add(Detail("GitHub stars", stars.ToString("N0")));
		// A null PlatformWords is shown as every system.
		facts.Add(Detail("Works on", dtp.PlatformWords ?? "Every system Taltedex runs on"));
		if (dtp.TaltedexWords is { } taltedex) facts.Add(Detail("Needs Taltedex", taltedex));
		if (dtp.RequiresEnv.Count > 0)
			facts.Add(Detail(dtp.RequiresEnv.Count == 1 ? "Key it needs" : "Keys it needs", string.Join(", ", dtp.RequiresEnv)));
		if (dtp.ProvidesTools.Count > 0)
		{
			var tools = string.Join(", ", dtp.ProvidesTools.Take(10));
			// With 12 tools this lists the first ten and then "and 2 more".
			facts.Add(Detail("Tools it adds", dtp.ProvidesTools.Count > 10 ? $"{tools} and {dtp.ProvidesTools.Count - 10} more" : tools));
		}
		// Uses UpdatedAt when present, else AddedAt; the label reads "Updated" only when UpdatedAt
		// exists and differs from AddedAt.
		if ((dtp.UpdatedAt ?? dtp.AddedAt) is { } when)
			facts.Add(Detail(dtp.UpdatedAt is not null && dtp.UpdatedAt != dtp.AddedAt ? "Updated" : "Listed", when.ToLocalTime().ToString("d MMM yyyy")));
		if (dtp.DocsUrl is { } docs)
			facts.Add(Kit.Row("Learn More", tone: Kit.Tertiary, icon: Kit.Glyph("\uE8A7", 12, Kit.Tertiary), onClick: () => Kit.Open(docs.ToString())));
		if (dtp.PageUrl is { } site)
			facts.Add(Kit.Row("See in the Taltedex Marketplace", tone: Kit.Tertiary, icon: Kit.Glyph("\uE8A7", 12, Kit.Tertiary), onClick: () => Kit.Open(site.ToString())));
		page.Children.Add(Kit.Section("Details", facts, MarketplaceWords.TrustNote(dtp)));
	}
}
