using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Taltedex.Core.Model;
using Taltedex.Core.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using IxdaZo.Features.Kanban;
using IxdaZo.Shell;

namespace IxdaZo.Features.Tasks;

/// <summary><c>tasks_update</c> tool card watching one agent-created Todo task for a manual close.</summary>
internal static class TodoCloseCardView
{
    public static UIElement? Render(ToolCall call, ChatMessage message)
    {
        if (call.Name != "tasks_update" || call.State is ToolState.Running) return null;
        var args = ParseJson(call.ArgsJson);
        var result = ParseJson(call.ResultText);
        var payload = TodoCloseCards.FromTasksUpdate(args, result, "default");
        if (payload is null) return null;
        return new CardControl(payload);
    }

    /// <summary>
    /// Malformed JSON yields null just as empty or whitespace input does, so a broken argument or
    /// result string never throws out of Render; FromTasksUpdate then gets null for that side.
    /// </summary>
    private static JsonNode? ParseJson(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try { return JsonNode.Parse(raw); } catch { return null; }
    }

    private sealed class CardControl : UserControl
    {
        private readonly TodoCloseCardToolPayload _payload;
        private readonly Microsoft.UI.Dispatching.DispatcherQueue? _ui;
        private readonly StackPanel _body = new() { Spacing = 8 };
        private readonly StackPanel _footer = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        /// <summary>
        /// True only while one action is awaiting the store; every footer rebuilt in that time has
        /// disabled controls, and RunActionAsync ignores further clicks.
        /// </summary>
        private bool _busy;
        private string? _error;

        public CardControl(TodoCloseCardToolPayload payload)
        {
            _payload = payload;
            IsTabStop = false;
            HorizontalAlignment = HorizontalAlignment.Left;
            MaxWidth = 460;
            Margin = new Thickness(0, 4, 0, 4);
            AutomationProperties.SetAutomationId(this, "chat.todo-close-card");
            // Captures the constructing thread's dispatcher so that state changes raised on other
            // threads can be marshalled back; if the thread has none, OnStatesChanged refreshes
            // directly.
            _ui = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
            var title = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
            };
            title.Children.Add(new FontIcon
            {
                Glyph = "\uE73E",
                Foreground = PageKit.Accent,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
            });
            var open = new HyperlinkButton
            {
                Content = payload.Title,
                Padding = new Thickness(0),
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
            };
            AutomationProperties.SetName(open, "Open task " + payload.Title);
            open.Click += (_, _) => Navigator.Open("tasks", payload.TaskId);
            title.Children.Add(open);
            _body.Children.Add(title);
            if (!string.IsNullOrWhiteSpace(payload.Offer?.Text))
            {
                _body.Children.Add(new TextBlock
                {
                    Text = payload.Offer!.Text,
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = PageKit.Brush("TextFillColorSecondaryBrush"),
                });
            }
            _body.Children.Add(_footer);

            Content = new Border
            {
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 10, 14, 10),
                Background = PageKit.Brush("HQPromptCardBrush"),
                BorderBrush = PageKit.Brush("HQPromptEdgeBrush"),
                BorderThickness = new Thickness(1),
                Child = _body,
            };
            // Unsubscribing before subscribing leaves exactly one handler when the card is loaded
            // again after an unload, and the Refresh catches any change missed while it was
            // detached.
            Loaded += (_, _) =>
            {
                TodoTaskStates.Changed -= OnStatesChanged;
                TodoTaskStates.Changed += OnStatesChanged;
                Refresh();
            };
            Unloaded += (_, _) => TodoTaskStates.Changed -= OnStatesChanged;
            // Fills the footer right away, so the card has content before it is first loaded.
            Refresh();
        }

        /// <summary>
        /// On the UI thread, or with no dispatcher captured, the card rebuilds at once; from any
        /// other thread it queues Refresh, because WinUI elements may only be touched on their own
        /// thread.
        /// </summary>
        private void OnStatesChanged()
        {
            if (_ui is null || _ui.HasThreadAccess) Refresh();
            else _ui.TryEnqueue(Refresh);
        }

        private void Refresh()
        {
            _footer.Children.Clear();
            if (_error is not null)
            {
                _footer.Children.Add(new TextBlock
                {
                    Text = _error,
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = PageKit.Brush("SystemFillColorCriticalBrush"),
                    VerticalAlignment = VerticalAlignment.Center,
                });
            }
            var snapshot = TodoTaskStates.GetSnapshot();
            var resolution = TodoCloseCards.State(_payload.Asked, _payload.Offer, _payload.TaskId, true, snapshot);
            // A null resolution means the snapshot cannot place this task yet. The card calls Want
            // with the task id and the offer time and shows a waiting line until a later Changed
            // event leads to another Refresh.
            if (resolution is null)
            {
                TodoTaskStates.Want(_payload.TaskId, _payload.Offer?.At);
                _footer.Children.Add(new TextBlock
                {
                    Text = "Checking task…",
                    FontSize = 12,
                    Foreground = PageKit.Brush("TextFillColorSecondaryBrush"),
                    VerticalAlignment = VerticalAlignment.Center,
                });
                return;
            }
            // Buttons appear only for a Waiting card on a writable snapshot. A read-only one falls
            // through to the text line, which reads "Still open" if Words returns null.
            if (resolution.State == TodoCloseCardState.Waiting && !snapshot.ReadOnly)
            {
                var mark = new Button
                {
                    Content = "Mark Done",
                    Style = PageKit.Style("AccentButtonStyle"),
                    IsEnabled = !_busy,
                    Padding = new Thickness(12, 5, 12, 5),
                };
                AutomationProperties.SetAutomationId(mark, "chat.todo-close.mark-done");
                mark.Click += (_, _) => _ = RunActionAsync(TodoCloseCardAction.MarkDone);
                var keep = new Button
                {
                    Content = "Keep Open",
                    IsEnabled = !_busy,
                    Padding = new Thickness(12, 5, 12, 5),
                };
                AutomationProperties.SetAutomationId(keep, "chat.todo-close.keep-open");
                keep.Click += (_, _) => _ = RunActionAsync(TodoCloseCardAction.KeepOpen);
                _footer.Children.Add(mark);
                _footer.Children.Add(keep);
                return;
            }
            var words = TodoCloseCards.Words(resolution) ?? "Still open";
            _footer.Children.Add(new TextBlock
            {
                Text = words,
                FontSize = 12,
                Foreground = PageKit.Brush("TextFillColorSecondaryBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            // Undo is offered only for a Done state whose resolution permits it; any other
            // state shows just the words.
            if (resolution.State == TodoCloseCardState.Done && resolution.Undo)
            {
                var undo = new HyperlinkButton
                {
                    Content = "Undo",
                    IsEnabled = !_busy,
                    Padding = new Thickness(4, 0, 4, 0),
                    FontSize = 12,
                };
                AutomationProperties.SetAutomationId(undo, "chat.todo-close.undo");
                undo.Click += (_, _) => _ = RunActionAsync(TodoCloseCardAction.Reopen);
                _footer.Children.Add(undo);
            }
        }

        private async Task RunActionAsync(TodoCloseCardAction action)
        {
            // Proceeds only when no action is running and TasksHub.Current matches a two-part
            // pattern whose first part is non-null; otherwise the click does nothing.
            if (_busy || TasksHub.Current is not ({ } store, _)) return;
            _busy = true;
            _error = null;
            // Rebuilds at once so the buttons show as disabled while the store call is awaited.
            Refresh();
            var ok = false;
            try
            {
                switch (action)
                {
                    case TodoCloseCardAction.MarkDone:
                        ok = await store.SetDoneAsync(_payload.TaskId, true);
                        break;
                    case TodoCloseCardAction.KeepOpen:
                        ok = await store.KeepTaskOpenAsync(_payload.TaskId);
                        break;
                    case TodoCloseCardAction.Reopen:
                        // NoteReopened runs only when SetDoneAsync reports true, so a failed
                        // reopen leaves the recorded states unchanged.
                        ok = await store.SetDoneAsync(_payload.TaskId, false);
                        if (ok) TodoTaskStates.NoteReopened(_payload.TaskId);
                        break;
                }
            }
            catch { }
            finally
            {
                // The store reports a failed write as false, and a throw leaves ok false too, so
                // the card says so instead of quietly showing the buttons again.
                if (!ok) _error = "Couldn't update the task. Try again.";
                // Runs after success or a thrown error alike. Clearing the flag and going through
                // OnStatesChanged re-enables the controls on the captured dispatcher, whichever
                // thread the await resumed on.
                _busy = false;
                OnStatesChanged();
            }
        }
    }
}
