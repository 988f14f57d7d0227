using Taltedex.Core.Browser;
using IxdaZo.Features.Capabilities;
using IxdaZo.Services;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Browser;

/// <summary>
/// Owns a bot’s browser dialog: which browser that bot drives (this machine, Taltedex
/// Cloud, or Browser Use Cloud), changed without leaving the bot.
/// </summary>
/// <remarks>
/// The decisions — who offers the controls, what each choice means, and why one can’t
/// be made — live in <see cref="BrowserChoiceModel"/>, which covers that bot’s browser
/// setup, cloud key, and Chrome profiles. This only renders them and carries out the
/// choice.
/// </remarks>
internal sealed partial class BrowserChoiceDialog
{
    private readonly Grid _host = new() { MinWidth = 440, MaxWidth = 520 };
    private readonly BrowserChoiceModel _model;
    private readonly DispatcherQueue _ui;
    /// <summary>
    /// Cancels the model work started from this dialog once it closes. It is cancelled and disposed
    /// only in ShowAsync's finally.
    /// </summary>
    private readonly CancellationTokenSource _life = new();

    /// <summary>
    /// Only one of these is drawn at a time. If both are set, the confirmation wins because Rebuild
    /// checks it first.
    /// </summary>
    private PendingConfirm? _confirm;
    private PendingKeyEntry? _keyEntry;

    private BrowserChoiceDialog(BrowserChoiceModel model, DispatcherQueue ui)
    {
        _model = model;
        _ui = ui;
    }

    /// <summary>
    /// Shows <paramref name="model"/>’s bot in a dialog that stays open until closed, so
    /// a copy or a cloud key save shows both its progress and its result in place.
    /// </summary>
    public static async Task ShowAsync(BrowserChoiceModel model, XamlRoot root)
    {
        // Captures the calling UI thread's queue, so Changed events raised on any thread are
        // redrawn back on this thread.
        var dialog = new BrowserChoiceDialog(model, DispatcherQueue.GetForCurrentThread());
        model.Changed += dialog.OnModelChanged;

        var content = new ContentDialog
        {
            Title = $"{model.BotName}’s Browser",
            Content = dialog._host,
            CloseButtonText = "Done",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = root
        };
        AutomationProperties.SetAutomationId(content, "browser.choice.dialog");

        // Draws once before loading starts so the dialog never opens empty. Later states arrive
        // through Changed.
        dialog.Rebuild();
        // Not awaited. Progress, results and failures reach the dialog only through Changed.
        model.LoadAsync(dialog._life.Token);

        try
        {
            await SafeDialog.ShowAsync(root, content);
        }
        finally
        {
            // Unsubscribes before cancelling, so a Changed raised by the cancellation can't queue
            // a redraw of a closed dialog.
            model.Changed -= dialog.OnModelChanged;
            dialog._life.Cancel();
            dialog._life.Dispose();
        }
    }

    private void OnModelChanged()
    {
        // If the queue refuses the item, this redraw is dropped.
        _ui.TryEnqueue(Rebuild);
    }

    /// <summary>
    /// Redraws the dialog for the model’s current answers, and for whatever the user has
    /// in the middle of: a confirmation or a pasted key.
    /// </summary>
    private void Rebuild()
    {
        // Everything is rebuilt from scratch, so control state not kept in the model or the
        // pending records starts over on each redraw.
        _host.Children.Clear();

        if (_confirm is { } confirm)
        {
            _host.Children.Add(BuildConfirmView(confirm));
            return;
        }
        if (_keyEntry is { } entry)
        {
            _host.Children.Add(BuildKeyEntryView(entry));
            return;
        }

        var body = new StackPanel { Spacing = 0 };
        // Any non-null Working disables the choice controls. An empty string still counts as busy
        // but shows no busy line.
        var busy = _model.Working is not null;

        if (!string.IsNullOrEmpty(_model.Failure))
        {
            body.Children.Add(Kit.Section(null, [Kit.Notice(
                _model.Failure!, "\uE7BA", Kit.Critical, null, null, _model.DismissFailure)]));
        }

        // Loading comes first, then a load failure, then the choice. A null choice with no failure
        // means the gateway offers none.
        if (_model.Loading)
        {
            body.Children.Add(Kit.Busy($"Reading {_model.BotName}’s browser…"));
        }
        else if (!string.IsNullOrEmpty(_model.LoadFailure))
        {
            body.Children.Add(Kit.LoadError(
                "Couldn’t Load Browser",
                _model.LoadFailure!,
                () => _model.LoadAsync(_life.Token)));
        }
        else if (_model.Choice is { } choice)
        {
            AddChoiceSections(body, choice, busy);
        }
        else
        {
            body.Children.Add(Kit.Plain(
                "Browser choices aren’t available on this gateway yet.",
                secondary: true));
        }

        if (!string.IsNullOrEmpty(_model.Working))
        {
            body.Children.Add(Kit.Busy(_model.Working!));
        }

        _host.Children.Add(new ScrollViewer
        {
            Content = body,
            MaxHeight = 520,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
    }
}
