/*
 * Shows a read-only preview of one ForeignSession and imports it through the Store of the
 * ImportList that opened it. Load fetches the preview, and Build shows an error, a loading view or
 * the message bubbles, depending on _failure and _preview. The bar's single button runs Act. It
 * reads Import until an imported session id is known, from the preview's AlreadyImported or from a
 * finished import, and from then on reads Open in Taltedex and navigates to that chat. Async
 * results are applied inside Host.Ui and followed by a redraw.
 */
using System.Threading.Tasks;
using Taltedex.Core.BotPages;
using IxdaZo.Shell;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace IxdaZo.Features.BotPages;

/// <summary>A read-only taste of one conversation before it is copied across.</summary>
internal sealed class ImportPreview(ImportList list, ForeignSession session) : Screen
{
    public override string Title => ForeignWords.Title(session);

    /// <summary>
    /// Null while loading or after a failed load. The button stays disabled while it is null.
    /// </summary>
    private ForeignPreview? _preview;
    private string? _failure;
    /// <summary>
    /// Blocks a second import while one is running and switches the button label.
    /// </summary>
    private bool _importing;
    /// <summary>
    /// Once set, this screen only opens the existing chat and no longer offers to import.
    /// </summary>
    private string? _importedId;
    private readonly Button _action = new() { MinWidth = 120 };
    /// <summary>
    /// Bar runs on every bar redraw. This flag attaches the style, id and Click handler only once,
    /// so one click never runs Act twice.
    /// </summary>
    private bool _wired;

    public override IEnumerable<UIElement>? Bar()
    {
        if (!_wired)
        {
            _wired = true;
            _action.Style = Kit.Res<Style>("AccentButtonStyle");
            AutomationProperties.SetAutomationId(_action, $"{ImportList.Row}.import");
            _action.Click += (_, _) => Act();
        }
        if (_importedId != null)
        {
            _action.Content = "Open in Taltedex";
            _action.IsEnabled = true;
        }
        else
        {
            _action.Content = _importing ? "Importing…" : "Import";
            // Import needs a loaded preview, no import in progress and a host that is online.
            _action.IsEnabled = _preview != null && !_importing && Host.Online;
        }
        return [_action];
    }

    public override void Shown()
    {
        // A first show loads the preview. Returning after a preview or a failure keeps what is
        // there.
        if (_preview == null && _failure == null)
        {
            _ = Load();
        }
    }

    public override void Refresh() => _ = Load();

    private async Task Load()
    {
        // Both fields are cleared and Redraw runs before the await, so the loading view appears
        // right away. This also happens when Refresh or the error view's retry reloads.
        _failure = null;
        _preview = null;
        Redraw();
        try
        {
            var preview = await list.Store.PreviewAsync(session);
            Host.Ui(() =>
            {
                // If the preview reports no existing copy, an id already learned from an import is
                // kept.
                _importedId = preview.AlreadyImported ?? _importedId;
                _preview = preview;
                Redraw();
            });
        }
        catch (Exception e)
        {
            Host.Ui(() => { _failure = PagesRest.Reason(e); Redraw(); });
        }
    }

    private async Task Act()
    {
        var title = ForeignWords.Title(session);
        if (_importedId is { } id)
        {
            Navigator.Go(new ChatDestination(list.Store.Profile, id, title));
            return;
        }
        if (_importing)
        {
            return;
        }
        _importing = true;
        // Only the bar is redrawn, to change the button to Importing… and disable it.
        RedrawBar();
        try
        {
            var result = await list.Store.ImportAsync(session);
            Host.Ui(() =>
            {
                _importing = false;
                // The id is stored before navigating, so coming back to this screen shows Open in
                // Taltedex.
                _importedId = result.SessionId;
                Redraw();
                Navigator.Go(new ChatDestination(list.Store.Profile, result.SessionId, title));
            });
        }
        catch (Exception e)
        {
            // The flag is reset on the UI before the failure dialog. Act is passed as the dialog's
            // retry action.
            Host.Ui(() => { _importing = false; RedrawBar(); });
            await Kit.Failure(Root, "Couldn’t Import This Conversation", PagesRest.Reason(e), Act);
        }
    }

    public override UIElement Build()
    {
        if (_failure != null)
        {
            return Kit.Error("Preview Unavailable",
                "The source may have moved or changed. Refresh the list and try again.\n" + _failure, () => Load());
        }
        if (_preview is not { } preview)
        {
            return Kit.Loading("Opening Preview…");
        }

        var scroll = Kit.Column(out var stack, 760);
        stack.Spacing = 14;

        var heading = new StackPanel { Spacing = 6 };
        var title = Kit.Text(ForeignWords.Title(session), 20, null, true);
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        heading.Children.Add(title);
        // The larger of the two counts is shown. If the preview reports 40 and the session lists
        // 42 turns, the heading says 42.
        heading.Children.Add(Kit.Text($"{session.Label} · {ForeignWords.Messages(Math.Max(preview.Total, session.TurnCount))}",
            13, Kit.Secondary));
        if (_importedId != null)
        {
            heading.Children.Add(Notice("This conversation is already in Taltedex. Open your existing copy to continue.",
                "\uE930", "import-sessions.preview.already"));
        }
        if (preview.Truncated)
        {
            heading.Children.Add(Notice("Preview shortened for readability. The complete conversation is imported.",
                "\uE8C6", "import-sessions.preview.shortened"));
        }
        stack.Children.Add(heading);

        // With no messages, the loop below adds nothing, so this text is the only content under
        // the heading.
        if (preview.Messages.Count == 0)
        {
            var empty = Kit.Text("This conversation has no messages to preview.", 13, Kit.Secondary, false, wrap: true);
            empty.HorizontalAlignment = HorizontalAlignment.Center;
            empty.Margin = new Thickness(0, 24, 0, 24);
            AutomationProperties.SetAutomationId(empty, $"{ImportList.Row}.preview.empty");
            stack.Children.Add(empty);
        }
        foreach (var turn in preview.Messages)
        {
            stack.Children.Add(Bubble(turn));
        }

        // The footer explains what an import copies, so it is left out once an id is known.
        if (_importedId == null)
        {
            var footer = new StackPanel { Spacing = 6, Margin = new Thickness(0, 6, 0, 0) };
            var footnote = Kit.Text("Copies conversation text. Source files stay unchanged. Tool output and reasoning are not carried over.", 12, Kit.Secondary, false, wrap: true);
            AutomationProperties.SetAutomationId(footnote, $"{ImportList.Row}.preview.footnote");
            footer.Children.Add(footnote);
            if (Host.BotChoices.Count > 1)
            {
                footer.Children.Add(Kit.Text(ForeignWords.ImportsInto(Host.BotName(list.Store.Profile)), 12, Kit.Secondary, false, wrap: true));
            }
            // This note appears only when the host is offline and there is more than one bot.
            if (!Host.Online && Host.BotChoices.Count > 1)
            {
                footer.Children.Add(Kit.Text("You can change this once your gateway is back.", 12, Kit.Secondary, false, wrap: true));
            }
            stack.Children.Add(footer);
        }
        return scroll;
    }

    /// <summary>
    /// Builds a rounded, subtly filled card with an icon and wrapped text, tagged with the given
    /// automation id for lookup.
    /// </summary>
    private static Border Notice(string text, string glyph, string id)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        content.Children.Add(new FontIcon { Glyph = glyph, FontSize = 12, Foreground = Kit.Secondary });
        content.Children.Add(Kit.Text(text, 12, Kit.Secondary, false, wrap: true));
        var card = new Border
        {
            Child = content,
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(12),
            Background = Kit.Res<Brush>("SubtleFillColorSecondaryBrush"),
        };
        AutomationProperties.SetAutomationId(card, id);
        return card;
    }

    private UIElement Bubble(ForeignTurn turn)
    {
        var isUser = turn.IsUser;
        var stack = new StackPanel { Spacing = 4 };
        stack.HorizontalAlignment = isUser ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        // The 36-unit margin on the far side pushes user turns to the right and assistant turns to
        // the left.
        stack.Margin = isUser ? new Thickness(36, 0, 0, 0) : new Thickness(0, 0, 36, 0);

        var speaker = Kit.Text(ForeignWords.Speaker(turn, session.Label), 11, Kit.Secondary, true);
        speaker.Margin = new Thickness(6, 0, 6, 0);
        speaker.HorizontalAlignment = isUser ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        stack.Children.Add(speaker);

        // User text is shown verbatim.
        var body = Kit.Text(isUser ? turn.Content : ForeignWords.PreviewText(turn.Content),
            14, null, false, wrap: true);
        body.IsTextSelectionEnabled = true;
        stack.Children.Add(new Border
        {
            Child = body,
            Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = new CornerRadius(18),
            Background = isUser
                ? new SolidColorBrush(Kit.Res<Color>("SystemAccentColor")) { Opacity = 0.16 }
                : Kit.Res<Brush>("CardBackgroundFillColorDefaultBrush"),
        });
        // The id depends only on the role, so every user turn shares one id and every assistant
        // turn shares another.
        AutomationProperties.SetAutomationId(stack, isUser ? $"{ImportList.Row}.turn.user" : $"{ImportList.Row}.turn.assistant");
        return stack;
    }
}
