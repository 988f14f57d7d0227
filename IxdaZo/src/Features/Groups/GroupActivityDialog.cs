using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Taltedex.Core;
using Taltedex.Core.Groups;
using IxdaZo.Features.Bots;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.Groups
{
	/// <summary>The activity sheet of a group.</summary>
	public static class GroupActivityDialog
	{
		/// <summary>The sheet that is open, or null. A second request to open is ignored while one is up.</summary>
		public static ContentDialog Current { get; private set; }
		public static string ShownTitle => Current?.Title as string;
		public static string ShownEmpty { get; private set; }

		public static async Task ShowAsync(XamlRoot root, ListsHub hub, string key)
		{
			// Current is set before the await, so a call that overlaps an open sheet returns at
			// once.
			if (Current is not null)
				return;

			var list = new StackPanel { Spacing = 0, MinWidth = 380 };
			AutomationProperties.SetAutomationId(list, "group-activity.list");
			var dialog = new ContentDialog
			{
				Title               = "Activity",
				CloseButtonText     = "Done",
				XamlRoot            = root,
				DefaultButton       = ContentDialogButton.Close,
				Content             = new ScrollViewer { Content = list, MaxHeight = 460,
					HorizontalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Disabled },
			};
			// The rows are drawn before the dialog opens, so it never shows blank.
			Draw(list, hub, key);
			// Changed may fire on another thread, so redraws go through the dialog's UI queue.
			void Async() => dialog.DispatcherQueue.TryEnqueue(() => Draw(list, hub, key));
			hub.Groups.Changed += Async;
			Current = dialog;

			try
			{
				await dialog.ShowAsync();
			}
			catch (Exception ex) when (ex is System.InvalidOperationException or COMException)
			{
				IxdaZo.Services.AppLog.Note("groups", "activity not shown");
			}
			finally
			{
				hub.Groups.Changed -= Async;
				// Only the sheet that set Current clears the shared state, which resets to empty
				// and null.
				if (ReferenceEquals(Current, dialog))
				{
					Current = null;
					ShownRows = Array.Empty<GroupActivitySheet.Row>();
					ShownEmpty = null;
				}
			}
		}

		/// <summary>The rows are formed by <see cref="GroupActivitySheet"/>. This method draws them and skips the
		/// redraw when they have not changed.</summary>
		static void Draw(StackPanel list, ListsHub hub, string key)
		{
			var groups = hub.Groups;
			var by = new Dictionary<string, string>();
			{ var g = groups.Room(key); if (g is not null) by = groups.Labels(groups.Seated(g)); }

			// A note can come from a member the room has no label for. In that case it is named from what the
			// profile store knows of it, or it keeps its id.
			foreach (var e in groups.Activity(key))
				if (e.Member.Length > 0 && !by.ContainsKey(e.Member)
					&& hub.Bots.Bot(e.Member)?.Model?.DisplayName is { } named)
					by[e.Member] = named;

			var rows = GroupActivitySheet.Rows(groups.Activity(key), by, TimeZoneInfo.Local, CultureInfo.CurrentCulture);
			// The child count check makes the first draw happen even when there are zero rows,
			// since an empty list equals the initial empty ShownRows.
			if (rows.SequenceEqual(ShownRows) && list.Children.Count > 0)
				return;
			ShownRows = rows;

			list.Children.Clear();
			if (rows.Count == 0)
			{
				// ShownEmpty mirrors the text on screen, and it is null whenever rows are shown.
				ShownEmpty = "No activity in this turn yet.";
				var empty = new TextBlock
				{
					Text = "No activity in this turn yet.",
					Margin = new Thickness(0, 6, 0, 6),
					Foreground = Brush("TextFillColorSecondaryBrush"),
					TextWrapping = TextWrapping.Wrap,
				};
				AutomationProperties.SetAutomationId(empty, "group-activity.empty");
				list.Children.Add(empty);
				return;
			}
			ShownEmpty = null;
			var red = Brush("SystemFillColorCriticalBrush");
			for (int i = 0; i < rows.Count; i++)
			{
				var r = rows[i];
				var g = new Grid { ColumnSpacing = 12, Padding = new Thickness(0, 6, 0, 6) };
				// The icon column plus the 12 spacing gives 36, the divider's left margin, so
				// dividers line up with the text.
				g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
				g.ColumnDefinitions.Add(new ColumnDefinition());
				g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
				var icon = new FontIcon
				{
					Glyph = r.Glyph, FontSize = 14, VerticalAlignment = VerticalAlignment.Top,
					Margin = new Thickness(0, 2, 0, 0), Foreground = r.Red ? red : Brush("TextFillColorSecondaryBrush"),
				};
				// The glyph carries nothing the text does not: for a screen
				// reader it is one more thing heard before what it means.
				AutomationProperties.SetAccessibilityView(icon, AccessibilityView.Raw);
				var text = new TextBlock
				{
					Text = r.Text, TextWrapping = TextWrapping.Wrap,
					Foreground = r.Red ? red : Brush("TextFillColorPrimaryBrush"),
				};
				AutomationProperties.SetAutomationId(text, GroupActivitySheet.RowId(i) + ".text");
				var time = new TextBlock
				{
					Text = r.Time, FontSize = 12, VerticalAlignment = VerticalAlignment.Top,
					Margin = new Thickness(0, 2, 0, 0), Foreground = Brush("TextFillColorSecondaryBrush"),
				};
				// Tabular digits keep the times aligned from row to row.
				Typography.SetNumeralAlignment(time, FontNumeralAlignment.Tabular);
				AutomationProperties.SetAutomationId(time, GroupActivitySheet.RowId(i) + ".time");
				g.Children.Add(icon);
				Grid.SetColumn(text, 1); g.Children.Add(text);
				Grid.SetColumn(time, 2); g.Children.Add(time);
				AutomationProperties.SetAutomationId(g, GroupActivitySheet.RowId(i));
				// The row's accessible name lets a screen reader announce the whole row at once.
				AutomationProperties.SetName(g, r.AccessibleName);

				// Dividers go only between rows, never before the first.
				if (i > 0)
					list.Children.Add(new Border
					{
						Height = 1, Margin = new Thickness(36, 0, 0, 0),
						Background = Brush("DividerStrokeColorDefaultBrush"),
					});
				list.Children.Add(g);
			}
		}

		/// <summary>Closes the sheet if it is open.</summary>
		public static void Close() => Current?.Hide();

		/// <summary>The rows most recently formed for the open sheet. The list is empty when the sheet is
		/// closed.</summary>
		public static IReadOnlyList<GroupActivitySheet.Row> ShownRows { get; private set; } = [];

		/// <summary>A theme brush, looked up by its resource key.</summary>
		static Brush Brush(string key) => ThemeBrushes.Get(key);
	}
}
