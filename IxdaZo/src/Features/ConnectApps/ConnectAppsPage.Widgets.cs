using System.Linq;
using IxdaZo.Features.Capabilities;
using IxdaZo.Services;
using Taltedex.Core.Composio;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment;

namespace IxdaZo.Features.ConnectApps;

public sealed partial class ConnectAppsPage : Page
{
	/// <summary>
	/// A round app mark, from the app's logo address (or its slug's).
	/// </summary>
	private static UIElement AppLogo(string slug, string name, string? logo, double size) => Kit.Logo(ComposioClient.LogoUrl(slug, logo)?.ToString(), name, size);

	/// <summary>A rounded square of one colour behind a glyph.</summary>
	private static UIElement ColorTile(string glyph, uint rgb)
	{
		var color = Windows.UI.Color.FromArgb(255, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
		var tile = new Microsoft.UI.Xaml.Controls.Border { Width = 28, Height = 28, CornerRadius = new CornerRadius(7), Background = new SolidColorBrush(color) };
		tile.Child = new FontIcon { Glyph = glyph, FontSize = 13, Foreground = new SolidColorBrush(Colors.White), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
		return tile;
	}

	/// <summary>A notice in the same card shape everything else uses, its
	/// icon red for an error and yellow otherwise.</summary>
	private static UIElement NoticeCard(ComposioNotice notice, string? automationId = null)
	{
		var copy = new StackPanel { Spacing = 2 };
		copy.Children.Add(Kit.Text(notice.Title, 13, bold: true));
		copy.Children.Add(Kit.Text(notice.Message, 13, secondary: true));

		var stack = new Grid { ColumnSpacing = 10 };
		stack.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		stack.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		stack.Children.Add(Kit.Glyph(notice.IsError ? "\uE7BA" : "\uE946", 16, notice.IsError ? Kit.Critical : Kit.Caution));
		Grid.SetColumn(copy, 1);
		stack.Children.Add(copy);

		var card = Kit.Section(null, [Kit.Pad(stack, 10)]);
		if (automationId is not null)
		{
			AutomationProperties.SetAutomationId(card, automationId);
		}

		return card;
	}

	/// <summary>"This app won't let Composio act in its name…" plus the
	/// dashboard link.</summary>
	private static UIElement OwnAppFooter(string name)
	{
		var stack = new StackPanel
		{
			Spacing = 4, Children =
			{
				Kit.Text(ComposioSignIn.OwnAppMessage(name), 12, color: Kit.Critical)
			}
		};
		var link = Kit.Link("Open Composio Dashboard", () => Kit.Open(ComposioSignIn.Dashboard.ToString()));
		AutomationProperties.SetAutomationId(link, "connect-app.open-dashboard");
		stack.Children.Add(link);
		return stack;
	}
}
