/*
 * Shows the Talk introduction as a ContentDialog whose body is built from TalkIntroModel rows.
 * EnsureIntroAcceptedAsync gates starting Talk and records acceptance in TalkPrefs through
 * FilePreferences.Shared, so the dialog keeps appearing until it is accepted.
 * ShowHowVoiceWorksAsync reuses the same body as a close-only explainer and never touches the seen
 * flag.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using IxdaZo.Features.Transcript;
using Taltedex.Core.Voice;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Voice;

/// <summary>First-run Talk introduction: a dialog whose rows come from
/// TalkIntroModel and explain how a voice conversation works.</summary>
public static class TalkIntroDialog
{
    /// <summary>Shows the intro once per install (or on demand via
    /// <see cref="ShowHowVoiceWorksAsync"/>). Returns true when the intro was
    /// already seen or there is no XamlRoot to show it on; otherwise true only when
    /// the user accepts. A dialog that fails to show returns false, so the caller
    /// leaves Talk unstarted.</summary>
    public static async Task<bool> EnsureIntroAcceptedAsync(
        XamlRoot root, string botName, bool isLiveOffered)
    {
        // The seen flag is checked first, so once the intro is accepted no dialog is ever built
        // again.
        if (TalkPrefs.IntroSeen(FilePreferences.Shared)) return true;
        // A missing root lets Talk start without marking the intro seen, so the intro still
        // appears the next time a root is available.
        if (root == null) return true;
        var dialog = new ContentDialog
        {
            Title = TalkIntroModel.Title(botName),
            Content = BuildBody(botName, isLiveOffered),
            XamlRoot = root,
            PrimaryButtonText = "Start Talking",
            CloseButtonText = "Not Now",
            DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary,
        };
        AutomationProperties.SetAutomationId(dialog, "talk.intro.dialog");
        try
        {
            var result = await dialog.ShowAsync();
            if (result == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
            {
                // Only the primary button records the intro as seen; "Not Now" or dismissing the
                // dialog returns false and leaves the flag unset, so the intro shows again on the
                // next start.
                TalkPrefs.MarkIntroSeen(FilePreferences.Shared);
                return true;
            }
            return false;
        }
        catch { return false; }
    }

    /// <summary>Read-only explainer — same rows as first contact, with no accept
    /// step, safe to reopen any time.</summary>
    public static async Task ShowHowVoiceWorksAsync(
        XamlRoot root, string botName, bool isLiveOffered)
    {
        // Without a root there is nowhere to show the explainer, so it simply returns.
        if (root == null) return;
        var dialog = new ContentDialog
        {
            Title = "How Voice Works",
            Content = BuildBody(botName, isLiveOffered),
            XamlRoot = root,
            CloseButtonText = "Done",
            DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Close,
        };
        AutomationProperties.SetAutomationId(dialog, "talk.howItWorks.dialog");
        // Show failures are swallowed because this explainer has no result for the caller to act
        // on.
        try
        {
            await dialog.ShowAsync();
        }
        catch { }
    }

    /// <summary>
    /// Builds one two-column row per TalkIntroRow, with the icon on the left and the title and
    /// detail text on the right.
    /// </summary>
    private static UIElement BuildBody(string botName, bool isLiveOffered)
    {
        var stack = new StackPanel
        {
            Spacing = 14,
            MaxWidth = 420,
            Margin = new Thickness(0, 6, 0, 0),
        };

        foreach (TalkIntroRow row in TalkIntroModel.Rows(botName, isLiveOffered))
        {
            // The Auto column fits the icon circle, and the star column takes the rest of the
            // 420-wide stack so the detail text wraps inside it.
            var grid = new Grid { ColumnSpacing = 12 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // A corner radius of 17 on a 34 by 34 border turns it into a circle.
            var iconHost = new Border
            {
                Width = 34,
                Height = 34,
                CornerRadius = new CornerRadius(17),
                Background = ThemeBrushes.Get("SubtleFillColorSecondaryBrush"),
                VerticalAlignment = VerticalAlignment.Top
            };
            var icon = new FontIcon { Glyph = row.Glyph, FontSize = 15 };
            icon.Foreground = ThemeBrushes.Get("AccentFillColorDefaultBrush");
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            icon.VerticalAlignment = VerticalAlignment.Center;
            iconHost.Child = icon;
            Grid.SetColumn(iconHost, 0);

            var textPanel = new StackPanel { Spacing = 2 };
            textPanel.Children.Add(new TextBlock
            {
                Text = row.Title,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
            });
            // Wrapping lets long detail text grow the row downward instead of widening the dialog.
            textPanel.Children.Add(new TextBlock
            {
                Text = row.Detail,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
            });
            Grid.SetColumn(textPanel, 1);

            grid.Children.Add(iconHost);
            grid.Children.Add(textPanel);
            stack.Children.Add(grid);
        }

        // Rows are stacked with a spacing of 14 in the order TalkIntroModel.Rows yields them.
        return stack;
    }
}
