using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using IxdaZo.Controls;
using IxdaZo.Features.Settings;
using IxdaZo.ViewModels;
using Taltedex.Core.Settings;
using Taltedex.Core.Transcripts;

namespace IxdaZo.Features.Transcript;

/// Renders one assistant reply's markdown into a host panel. With a thread
/// context, page tokens render as cards; link tokens render as chips; the
/// rest goes through the shared markdown renderer. `trailing` is the time
/// shown after the reply's last part (null for none).
public static class ReplyWords
{
    // Type ramp for the current desktop look.
    private static ChatVisualTokens.TypeRamp Type => ChatVisualTokens.Type(ThemeService.State.DesktopLook);

    public static void Render(string markdown, Panel into, string trailing, bool settled,
        (ChatViewModel Chat, string ThreadKey)? page = null)
    {
        // Without a thread context, page tokens are never split out; the whole reply goes straight
        // to the chip pass.
        if (page is { } paged)
        {
            IReadOnlyList<ReplySegment> parts = PageCards.Split(markdown);
            // With no page segment, the page split is discarded and the original markdown takes
            // the chip pass.
            if (parts.Any(p => p is PageSegment))
            {
                for (int i = 0; i < parts.Count; i++)
                {
                    bool last = i == parts.Count - 1;
                    switch (parts[i])
                    {
                        case PageSegment card:
                            // The last argument is true while the reply is not settled.
                            into.Children.Add(new PageCardView(card, paged.Chat, paged.ThreadKey, !settled));
                            if (last && trailing != null) into.Children.Add(Clock(trailing));
                            break;
                        case WordsSegment words:
                            // Recursing without a page context sends each text part through the
                            // chip pass only, so it is never split into pages again. It carries
                            // the time only when it is the final part.
                            Render(words.Markdown, into, last ? trailing : null, settled);
                            break;
                    }
                }
                return;
            }
        }
        IReadOnlyList<ReplySegment> segments = LinkChips.Split(markdown, settled);
        for (int i = 0; i < segments.Count; i++)
        {
            bool last = i == segments.Count - 1;
            switch (segments[i])
            {
                case WordsSegment words:
                    MarkdownRenderer.Render(words.Markdown, into, ThemeBrushes.Get("HQLabelBrush"),
                        last ? trailing : null, null, Type);
                    break;
                case ChipSegment chip:
                    into.Children.Add(new LinkChipView(chip));
                    if (last && trailing != null) into.Children.Add(Clock(trailing));
                    break;
            }
        }
    }

    private static TextBlock Clock(string time) => new()
    {
        Text = time,
        FontSize = Type.Caption2.Size,
        HorizontalAlignment = HorizontalAlignment.Right,
        Foreground = ThemeBrushes.Get("HQLabel2Brush"),
    };
}
