/*
 * The Tool Calls page's choices: one line per way the steps of a reply can be drawn, each with the
 * words that say what it looks like, and for the styles that fold their steps away, whether the
 * steps stay once the reply is in. Picking saves at once and tells the page, which paints again.
 */
using Taltedex.Core.Settings;
using Taltedex.Core.Transcripts;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Settings;

internal sealed class ToolCollapseMocksSection : StackPanel
{
    /// <param name="folding">Whether the style in use folds its steps, which brings the after-reply choice.</param>
    /// <param name="picked">Told of a new style once it is saved.</param>
    /// <param name="afterReply">Told of a new after-reply choice once it is saved.</param>
    public ToolCollapseMocksSection(bool folding, Action<ToolCallStyle> picked, Action<ToolCallsAfterReply> afterReply)
    {
        var current = ChatDisplaySettings.Style;
        foreach (var style in Enum.GetValues<ToolCallStyle>())
        {
            var words = new StackPanel { Spacing = 3 };
            words.Children.Add(new TextBlock { Text = style.Title(), TextWrapping = TextWrapping.Wrap });
            words.Children.Add(new TextBlock { Text = style.Detail(), FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Kit.B("TextFillColorSecondaryBrush") });
            var radio = new RadioButton { Content = words, GroupName = "tool-call-style", IsChecked = style == current, Margin = new Thickness(14, 6, 14, 6) };
            AutomationProperties.SetName(radio, style.Title());
            AutomationProperties.SetAutomationId(radio, "tool-calls.style." + style.Key());
            // Only a click on another style saves: the first paint's IsChecked isn't a choice.
            radio.Checked += (_, _) =>
            {
                if (ChatDisplaySettings.Style == style) return;
                ChatDisplaySettings.Style = style;
                picked(style);
            };
            Children.Add(radio);
        }

        if (!folding) return;
        var after = ChatDisplaySettings.AfterReply;
        var keep = Kit.Toggle(null, "Keep Steps After the Reply", SettingsWords.AfterReplyFooter,
            after == ToolCallsAfterReply.Keep, on =>
            {
                var next = on ? ToolCallsAfterReply.Keep : ToolCallsAfterReply.Hide;
                ChatDisplaySettings.AfterReply = next;
                afterReply(next);
            }, "row:tool-calls-after-reply");
        Children.Add(keep);
    }
}
