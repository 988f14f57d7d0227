using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;

namespace IxdaZo.Services;

internal static partial class ProofWalks
{
    /// <summary>
    /// The chat's thinking walk: a synthetic reply is held on its one step, and the chat's thinking row names that step and
    /// the seconds it has run. The row's click opens the inspector's Steps panel. Once the hold is released, the reply is
    /// written, the row goes, and the Steps panel keeps the finished step.
    /// </summary>
    private static async Task ThinkingAsync(Func<string, Task> shot)
    {
        var client = AppState.Client ?? throw new InvalidOperationException("not signed in");
        var url = client.Session.Address.ToString();
        // Every proof method returns null when its check passes and the failure's words otherwise,
        // and each such reason is thrown as is.
        if (Taltedex.Core.Shell.ThinkingWalkProof.Words() is { } blocked)
            throw new InvalidOperationException(blocked);
        // The row and its step panel are the roster's, so the walk waits for the roster with Ivy in it
        var lists = await Until(() =>
            Features.Bots.ListsHub.Current is { } c && c.Bots.HasRoster && c.Bots.Bot("ivy") is not null ? c : null, "the roster with Ivy", 30);
        // Pinned to one call, not left to whatever the last walk chose
        Taltedex.Core.Transcripts.ChatDisplaySettings.Style = Taltedex.Core.Transcripts.ToolCallStyle.Line;
        // The inspector tab is set to Info here, so Steps showing after the row's click comes from
        // the click and not from a remembered tab.
        Features.Transcript.FilePreferences.Shared.Set("HQMacInspectorTab", Features.Transcript.ChatInspector.Tab.Info.ToString());
        var chat = await DeliveryChatAsync(lists, "ivy");
        var chatId = chat.StoredId ?? throw new InvalidOperationException("Ivy's chat has no stored id");
        if (Taltedex.Core.Shell.ThinkingWalkProof.Closed(chat.InspectorShown) is { } opened)
            throw new InvalidOperationException(opened);
        await DeliveryPostAsync(url, "/__settings/hold", Taltedex.Core.Shell.ThinkingWalkProof.HoldBody());
        // The try opens only after the hold has been posted, so the finally releases only a hold
        // that was placed.
        try
        {
            // This is taken before the send, so the seconds given to the row check cover the row's
            // whole life. The row can never honestly show more than this.
            var sent = DateTime.UtcNow;
            await SendFromBoxAsync(chat, "Synthetic test run, please");
            // One held step is expected here, and zero once the release lets the turn go on.
            await UntilThinking(url, s => Taltedex.Core.Shell.ThinkingWalkProof.Held(s, 1), "the turn holding on its step");
            if (Taltedex.Core.Shell.ThinkingWalkProof.Prompt(await StandIn(url, "/__settings/state"), chatId) is { } prompt)
                throw new InvalidOperationException(prompt);
            await UntilChecked(() => ThinkingRowSays(chat, row =>
                Taltedex.Core.Shell.ThinkingWalkProof.Row(row.Name, row.Texts, (DateTime.UtcNow - sent).TotalSeconds)),
                "the thinking row naming the step", 15);
            if (Taltedex.Core.Shell.ThinkingWalkProof.OnlyTheRow(TranscriptTexts(chat)) is { } extra)
                throw new InvalidOperationException(extra);
            AppLog.Note("automation", "walk chat-thinking: the row says \"Ivy is running npm test…\"");
            await Task.Delay(600);
            await shot("thinking-step");
            await UntilChecked(() => ThinkingRowSays(chat, row => Taltedex.Core.Shell.ThinkingWalkProof.Timer(row.Name, row.Texts)),
                "the row's timer", 20);
            AppLog.Note("automation", $"walk chat-thinking: the row says \"{AutomationProperties.GetName(ThinkingRowOf(chat))}\"");
            // The row's own click; the inspector opens to Steps, and the held turn's step shows
            Invoke(ThinkingRowOf(chat) ?? throw new InvalidOperationException("the thinking row went before its click"));
            await UntilChecked(() => InspectorSteps(chat), "the inspector's Steps after the row's click", 10);
            AppLog.Note("automation", $"walk chat-thinking: the click opened Steps with \"{Taltedex.Core.Shell.ThinkingWalkProof.StepRowWords()}\"");
            await Task.Delay(400);
            await shot("thinking-steps-open");
            // The chat's reads are counted before the release, so the turn-end read is proved to come after it
            var before = await StandIn(url, "/__settings/state");
            var readsBefore = Taltedex.Core.Shell.ThinkingWalkProof.Reads(before, chatId);
            await DeliveryPostAsync(url, "/__settings/release", Taltedex.Core.Shell.ThinkingWalkProof.ReleaseBody());
            await UntilThinking(url, s => Taltedex.Core.Shell.ThinkingWalkProof.Held(s, 0), "the held turn to go on");
            await UntilChecked(() =>
            {
                var left = ThinkingRowOf(chat);
                return Taltedex.Core.Shell.ThinkingWalkProof.Gone(left is not null,
                    left is null ? null : AutomationProperties.GetName(left), LastReply(chat));
            }, "the reply written and the row gone", 15);
            AppLog.Note("automation", "walk chat-thinking: the reply wrote; the thinking row is gone");
            // The read count must rise above the count taken before the release. An equal count
            // means the turn-end read has not come yet, so the walk keeps polling.
            await UntilThinking(url, s => Taltedex.Core.Shell.ThinkingWalkProof.Reads(s, chatId) <= readsBefore
                ? "no read of the chat's messages yet" : null, "the turn-end read");
            await UntilChecked(() => InspectorStepsKept(chat), "the inspector's Steps after the reply", 10);
            AppLog.Note("automation", $"walk chat-thinking: after the reply Steps keeps \"{Taltedex.Core.Shell.ThinkingWalkProof.StepDoneWords()}\"");
        }
        finally
        {
            // A failure must not leave the agent held forever - the rest of the run depends on it going on
            try { await DeliveryPostAsync(url, "/__settings/release", Taltedex.Core.Shell.ThinkingWalkProof.ReleaseBody()); }
            catch (Exception error) { AppLog.Note("automation", $"walk chat-thinking: release failed ({error.GetType().Name})"); }
        }
        await Task.Delay(400);
        await shot("chat-thinking");
    }

    private static FrameworkElement? ThinkingRowOf(Pages.ChatPage chat) => FindIn(chat, "chat.waiting");
    // The row as a screen reader reads it: its one name, and the words it draws
    private static string? ThinkingRowSays(Pages.ChatPage chat, Func<DrawnRow, string?> check) => check(
        ThinkingRowOf(chat) is { } row
        ? new DrawnRow(AutomationProperties.GetName(row),
            [.. Shown(row).OfType<TextBlock>().Select(t => t.Text)])
        : new DrawnRow(null, []));
    /// <summary>Every shown message's words, in the transcript's own list order.</summary>
    private static List<string> TranscriptTexts(Pages.ChatPage chat)
        => FindIn(chat, "chat.transcript") is ListView list
        ? [.. Shown(list).OfType<ListViewItem>().SelectMany(i => Shown(i).OfType<TextBlock>()).Select(t => t.Text)] : [];
    /// <summary>The open inspector as the panel's own words say it.</summary>
    private static string? InspectorSteps(Pages.ChatPage chat)
    {
        // If FindName finds nothing, the check still runs on empty lists and on InspectorShown.
        var content = chat.FindName("Inspector") as DependencyObject;
        var shown = content == null ? [] : Shown(content).ToList();
        // Only toggles with text content count, as label and checked pairs. An indeterminate
        // toggle (null) counts as unchecked.
        var checks = shown.OfType<ToggleButton>().Where(t => t.Content is string)
            .Select(t => ((string)t.Content!, t.IsChecked == true)).ToList();
        var texts = shown.OfType<TextBlock>().Select(t => t.Text).ToList();
        // Buttons with no automation name are dropped, so an empty name never reaches the check.
        var buttons = shown.OfType<Button>().Select(b => AutomationProperties.GetName(b) ?? "").Where(n => n.Length > 0).ToList();
        return Taltedex.Core.Shell.ThinkingWalkProof.StepsOpen(chat.InspectorShown, checks, texts, buttons);
    }
    /// <summary>The inspector after the turn ended - its Steps panel says the step is done.</summary>
    private static string? InspectorStepsKept(Pages.ChatPage chat)
    {
        // StepsKept is not told whether the inspector is shown, so a closed inspector is reported
        // here.
        if (!chat.InspectorShown) return "the inspector closed";
        var content = chat.FindName("Inspector") as DependencyObject;
        var shown = content == null ? [] : Shown(content).ToList();
        var checks = shown.OfType<ToggleButton>().Where(t => t.Content is string)
            .Select(t => ((string)t.Content!, t.IsChecked == true)).ToList();
        var texts = shown.OfType<TextBlock>().Select(t => t.Text).ToList();
        var buttons = shown.OfType<Button>().Select(b => AutomationProperties.GetName(b) ?? "").Where(n => n.Length > 0).ToList();
        return Taltedex.Core.Shell.ThinkingWalkProof.StepsKept(checks, texts, buttons);
    }
    private static async Task UntilThinking(string url, Func<JsonNode, string?> check, string what)
    {
        var until = DateTime.UtcNow.AddSeconds(15);
        string? last;
        // Each pass checks before it waits, so a check that already passes returns at once. Polls
        // run every 250 ms for 15 s. The do-while gives last a value before the throw, so the
        // error names the final reason.
        do { if ((last = check(await StandIn(url, "/__settings/state"))) is null) return; await Task.Delay(250); }
        while (DateTime.UtcNow < until);
        throw new InvalidOperationException($"{what}: {last}");
    }
    /// <summary>
    /// The Models sheet's Thinking control, read the way a screen reader reads it. A model that offers no thinking levels
    /// draws none; where it does, the control's name, value and range are checked together.
    /// </summary>
    private static void ThinkingStepsFoot(Microsoft.UI.Xaml.Controls.ContentDialog sheet, string how)
    {
        var visible = Shown(sheet).ToList();
        var drawn = visible.OfType<ComboBox>().Any(b => b.Header as string == "Thinking");
        var valueBlock = visible.OfType<TextBlock>().FirstOrDefault(t => Id(t) == "model.panel.thinking.value");
        var rungs = visible.OfType<Features.Composer.ThinkingStepsBar>().FirstOrDefault();
        // None of the three parts means the model has no levels. This is logged, not failed.
        if (valueBlock is null && rungs is null && !drawn)
        {
            AppLog.Note("automation", $"walk transcript-extras: the Models sheet ({how}) has no Thinking row (the model has no levels)");
            return;
        }
        AutomationPeer? peer = rungs is null ? null
            : FrameworkElementAutomationPeer.FromElement(rungs) ?? FrameworkElementAutomationPeer.CreatePeerForElement(rungs);
        var control = peer?.GetPattern(PatternInterface.RangeValue) as Microsoft.UI.Xaml.Automation.Provider.IRangeValueProvider;
        var arrows = peer?.GetPattern(PatternInterface.Value) as Microsoft.UI.Xaml.Automation.Provider.IValueProvider;
        // Only Run inlines are joined, and other inline kinds add nothing to the value.
        var value = valueBlock is null ? null : string.Concat(valueBlock.Inlines.OfType<Run>().Select(r => r.Text));
        // With no stepper, a lone value text counts as one stop. With neither, there are zero
        // stops.
        var stops = rungs?.Stops.Count ?? (valueBlock is not null ? 1 : 0);
        var focused = rungs is not null && rungs.Visibility == Visibility.Visible;
        // A missing peer or pattern reads as 0 for stop, maximum and value.
        if (Taltedex.Core.Shell.ThinkingStepsWalkProof.Read(drawn, focused, peer?.GetName(),
            arrows?.Value, value, stops, rungs?.Stop ?? 0, control?.Maximum ?? 0.0, control?.Value ?? 0.0)
            is { } broken)
            throw new InvalidOperationException($"{how}: Thinking: {broken}");
        AppLog.Note("automation", $"walk transcript-extras: the Models sheet ({how}) draws Thinking as {stops} step(s) at “{value}”");
    }

    private static void RegisterToastsWalks()
    {
        // An ArgumentException from Add becomes the route-not-unique error.
        try { Automation.BoundWalks.Add("toasts", ToastsAsync); }
        catch (ArgumentException) { throw Taltedex.Core.Notifications.QuietWalkStopped.RouteNotUnique(); }
    }
}
