/*
 * Builds a bordered card in code: a header with a title and copy and expand buttons, above a
 * clickable area that shows the rendered diagram. The constructor renders the diagram once. Each
 * Loaded event subscribes to theme changes and renders again, and Unloaded drops that
 * subscription. Every render replaces the host's content with a freshly built canvas inside a
 * Viewbox that only shrinks. The expand button, a click on the diagram and the context menu all
 * lead to ExpandAsync, while the copy button and the menu's copy item both lead to
 * CopySourceAsync.
 */
using System.Threading.Tasks;
using IxdaZo.Features.Settings;
using IxdaZo.Services;
using Taltedex.Core.Transcripts;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Controls;

public sealed class MermaidCardView : UserControl
{
	/// <summary>
	/// Assigned to Tag in the constructor; it is internal so other code in the assembly can compare
	/// against the same value.
	/// </summary>
	internal const string InlineMermaidTag = "chat.markdown.inline-mermaid";

	private readonly MermaidDiagram _diagram;
	private readonly ContentControl _diagramHost;
	/// <summary>
	/// Kept as a field so CopySourceAsync can swap its glyph after a copy and swap it back later.
	/// </summary>
	private readonly FontIcon _copyIcon;
	private readonly Button _copyButton;

	public MermaidCardView(MermaidDiagram diagram)
	{
		_diagram = diagram;
		Tag = InlineMermaidTag;
		Margin = new Thickness(0, 2, 0, 10);
		HorizontalAlignment = HorizontalAlignment.Stretch;

		var titleBlock = new TextBlock
		{
			Text = "Mermaid · " + diagram.KindLabel,
			FontSize = 12,
			FontWeight = FontWeights.SemiBold,
			Foreground = ThemeBrushes.Get("HQLabel2Brush"),
			VerticalAlignment = VerticalAlignment.Center,
			TextTrimming = TextTrimming.CharacterEllipsis,
		};

		_copyIcon = new FontIcon
		{
			Glyph = "\uE8C8",
			FontSize = 12,
			Foreground = ThemeBrushes.Get("HQLabel2Brush"),
		};
		_copyButton = new Button
		{
			Content = _copyIcon,
			Width = 30,
			Height = 28,
			Padding = new Thickness(0),
			Background = new SolidColorBrush(Colors.Transparent),
			BorderThickness = new Thickness(0),
			CornerRadius = new CornerRadius(6),
		};
		ToolTipService.SetToolTip(_copyButton, "Copy Mermaid Source");
		AutomationProperties.SetName(_copyButton, "Copy Mermaid Source");
		AutomationProperties.SetAutomationId(_copyButton, "mermaid.card.copy");
		_copyButton.Click += async (_, _) => await CopySourceAsync();

		var expandButton = new Button
		{
			Content = new FontIcon
			{
				Glyph = "\uE740",
				FontSize = 12,
				Foreground = ThemeBrushes.Get("HQLabel2Brush"),
			},
			Width = 30,
			Height = 28,
			Padding = new Thickness(0),
			Background = new SolidColorBrush(Colors.Transparent),
			BorderThickness = new Thickness(0),
			CornerRadius = new CornerRadius(6),
		};
		ToolTipService.SetToolTip(expandButton, "Expand Diagram");
		AutomationProperties.SetName(expandButton, "Expand Diagram");
		AutomationProperties.SetAutomationId(expandButton, "mermaid.card.expand");
		expandButton.Click += async (_, _) => await ExpandAsync();

		var headerActions = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 2,
			VerticalAlignment = VerticalAlignment.Center,
		};
		headerActions.Children.Add(_copyButton);
		headerActions.Children.Add(expandButton);

		var header = new Grid
		{
			Height = 34,
			Padding = new Thickness(12, 0, 6, 0),
		};
		header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		Grid.SetColumn(titleBlock, 0);
		Grid.SetColumn(headerActions, 1);
		header.Children.Add(titleBlock);
		header.Children.Add(headerActions);

		// Caps the diagram area at 360 high. The Viewbox inside is capped at 344, which plus this
		// padding of 2 and 10 comes to 356 and still fits.
		_diagramHost = new ContentControl
		{
			HorizontalAlignment = HorizontalAlignment.Stretch,
			HorizontalContentAlignment = HorizontalAlignment.Center,
			VerticalContentAlignment = VerticalAlignment.Center,
			IsTabStop = false,
			MinHeight = 120,
			MaxHeight = 360,
			Padding = new Thickness(8, 2, 8, 10),
		};

		// Wrapping the host in a borderless button makes the whole diagram area clickable and
		// gives it the context menu.
		var diagramButton = new Button
		{
			Content = _diagramHost,
			HorizontalAlignment = HorizontalAlignment.Stretch,
			HorizontalContentAlignment = HorizontalAlignment.Stretch,
			Background = new SolidColorBrush(Colors.Transparent),
			BorderThickness = new Thickness(0),
			Padding = new Thickness(0),
			CornerRadius = new CornerRadius(0),
		};
		AutomationProperties.SetName(diagramButton, "Open " + diagram.KindLabel);
		AutomationProperties.SetAutomationId(diagramButton, "mermaid.card");
		diagramButton.Click += async (_, _) => await ExpandAsync();
		diagramButton.ContextFlyout = BuildContextMenu();

		var content = new StackPanel();
		content.Children.Add(header);
		content.Children.Add(diagramButton);

		Content = new Border
		{
			Child = content,
			CornerRadius = new CornerRadius(10),
			Background = ThemeBrushes.Get("HQCodeFillBrush"),
			BorderBrush = ThemeBrushes.Get("CardStrokeColorDefaultBrush"),
			BorderThickness = new Thickness(1),
		};

		Loaded += OnLoaded;
		Unloaded += OnUnloaded;
		// Rendering here gives the card content before it is loaded; OnLoaded renders again when
		// it enters the tree.
		RenderDiagram();
	}

	private void OnLoaded(object sender, RoutedEventArgs e)
	{
		// ThemeService.Changed is reached through the type, so it is a static event. Removing the
		// handler before adding it stops repeated Loaded events from stacking duplicates, and
		// OnUnloaded removes it so the event does not keep this card alive.
		ThemeService.Changed -= OnThemeChanged;
		ThemeService.Changed += OnThemeChanged;
		RenderDiagram();
	}

	private void OnUnloaded(object sender, RoutedEventArgs e)
	{
		ThemeService.Changed -= OnThemeChanged;
	}

	private void OnThemeChanged() => RenderDiagram();

	private void RenderDiagram()
	{
		// A new canvas is built on every call rather than restyled, and this is how a theme change
		// reaches the diagram.
		var canvas = MermaidRenderer.RenderCanvas(_diagram, solidBackground: false);
		// Uniform with DownOnly shrinks a wide canvas to fit but never enlarges it. For example,
		// an 800-wide canvas in a 400-wide card is drawn at half size, while a 200-wide canvas
		// stays at 200.
		_diagramHost.Content = new Viewbox
		{
			Child = canvas,
			Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
			StretchDirection = StretchDirection.DownOnly,
			MaxHeight = 344,
		};
	}

	private MenuFlyout BuildContextMenu()
	{
		var menu = new MenuFlyout();
		var expandItem = new MenuFlyoutItem
		{
			Text = "Expand Diagram",
			Icon = new FontIcon { Glyph = "\uE740" },
		};
		expandItem.Click += async (_, _) => await ExpandAsync();

		var copyItem = new MenuFlyoutItem
		{
			Text = "Copy Mermaid Source",
			Icon = new FontIcon { Glyph = "\uE8C8" },
		};
		copyItem.Click += async (_, _) => await CopySourceAsync();

		menu.Items.Add(expandItem);
		menu.Items.Add(copyItem);
		return menu;
	}

	private Task ExpandAsync()
	{
		// XamlRoot is null until the card is in a live visual tree, and then expanding does
		// nothing.
		if (XamlRoot is null)
			return Task.CompletedTask;
		return MermaidDialog.ShowAsync(XamlRoot, _diagram);
	}

	private async Task CopySourceAsync()
	{
		// If the clipboard write fails, the icon stays unchanged and no confirmation is shown.
		if (!SafeClipboard.TrySetText(_diagram.Source))
			return;

		// Each click starts its own 1500 ms delay. A second click inside that window still lets
		// the first delay restore the glyph 1.5 s after the first click.
		_copyIcon.Glyph = "\uE73E";
		try
		{
			// The empty catch swallows anything thrown by the delay or by the glyph restore.
			await Task.Delay(1500);
			_copyIcon.Glyph = "\uE8C8";
		}
		catch
		{
		}
	}
}
