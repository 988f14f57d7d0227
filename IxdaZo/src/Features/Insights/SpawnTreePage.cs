/*
 * Shows what a Taltedex client's bots have handed to subagents, as a narrow threaded list or a
 * wide dashboard, chosen by page width through SpawnTree.IsWide. Shown starts a poll loop. Each
 * pass of ReadAsync gathers the bot names and a cached session map, and hands both to
 * SpawnTreeLoader. When the loader reports a change, Render runs through OnUi. Render shows a
 * loading, error, unsupported or empty body, or one of the two layouts. Each layout keeps a live
 * view of control handles tagged with a structure key, so passes that leave the structure alone
 * patch text in place instead of rebuilding. RPC events whose type starts with "subagent." wake
 * the loop early, and Hidden unsubscribes and cancels it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Taltedex.Core;
using Taltedex.Core.Composer;
using Taltedex.Core.Insights;
using Taltedex.Core.Model;
using Taltedex.Core.Rpc;
using IxdaZo.Controls;
using IxdaZo.Shell;

namespace IxdaZo.Features.Insights;

/// <summary>
/// Live view of everything Taltedex has delegated to subagents. On a narrow page it reads
/// like a threaded board; where there is room it becomes a dashboard above the same list.
/// The two are one scroll, so nothing paginates.
/// </summary>
public sealed partial class SpawnTreePage : InsightsPage
{
    /// <summary>
    /// Fixed widths of the dashboard table columns used by TableGrid. ColGap also serves as the
    /// spacing between cards and cells, and as the font size of the small table icons and the
    /// column captions.
    /// </summary>
    private const double ColModel = 144, ColTools = 62, ColStatus = 96, ColTime = 78, ColGap = 10;
    private const string BranchGlyph = "\uF003"; // Fluent flow branch

    /// <summary>
    /// Owns the current tree and its load state, the clock the rows measure against, and the
    /// failure flags that pick the poll interval and the refresh notes. Shown resets it every time.
    /// </summary>
    private readonly SpawnTreeLoader _loader = new();
    /// <summary>
    /// Both scroll viewers are built once and swapped in as Body.Child. Their inner columns are
    /// cleared and refilled whenever a live view has to be rebuilt.
    /// </summary>
    private readonly ScrollViewer _dashScroll, _listScroll;
    private readonly StackPanel _dashColumn = new()
    {
        Spacing = ColGap,
        Padding = new Thickness(14, 4, 14, 20),
    };
    private readonly StackPanel _listColumn;

    /// <summary>
    /// Maps session data for the loader. It is replaced only after a successful read, so a failed
    /// read keeps the previous map.
    /// </summary>
    private Dictionary<string, SpawnTree.Session> _sessions = new();
    /// <summary>
    /// Time of the last successful session read. Together with an empty map, it decides when
    /// ReadAsync fetches sessions again.
    /// </summary>
    private DateTimeOffset _sessionsReadAt;

    /// <summary>
    /// Cancels the poll loop started by the latest Shown. It is null while the page is hidden.
    /// </summary>
    private CancellationTokenSource? _life;
    /// <summary>
    /// Starts at count 0 and is only ever raised to 1, so any number of wake requests between two
    /// waits cost exactly one extra read. Shown makes a fresh one for each loop.
    /// </summary>
    private SemaphoreSlim _kick = new(0);
    /// <summary>
    /// The client captured at Shown. It supplies the event source to unsubscribe from and the
    /// cached bot list behind names and avatars.
    /// </summary>
    private TaltedexClient? _client;
    private ListLiveView? _listView;   // reused body while the column order and click targets hold still
    private DashLiveView? _dashView;   // same for the dashboard
    /// <summary>
    /// _reading stops two passes from overlapping, for example an old loop still reading after
    /// Retry started a new one. _again records that a pass was asked for while another was running.
    /// </summary>
    private bool _reading, _again;
    /// <summary>
    /// The layout last chosen. SizeChanged re-renders only when the width crosses the threshold and
    /// this flips.
    /// </summary>
    private bool _wide;

    /// <summary>
    /// The dashboard keeps its body alive between polls and writes through the handles below,
    /// so the ring does not start again from zero on every refresh. A new state
    /// is built wholesale, because there is no sensible in place patch between two different
    /// stories.
    /// </summary>
    /// <param name="structureKey">What decides whether we can patch or start over.</param>
    private sealed class DashLiveView(string structureKey,
        FontIcon headlineIcon,
        TextBlock headlineTitle, TextBlock headlineDetail,
        List<(StackPanel Host, TextBlock Value, TextBlock Delta)> tiles,
        Dictionary<string, (Grid Header, TextBlock Summary, string Title)> botHeaders,
        Dictionary<string, DashRowHandle> rows)
    {
        /// <summary>
        /// Compared against StructureKey(tree) in SyncDashboard. On a match the handles below are
        /// patched; otherwise the whole dashboard is rebuilt.
        /// </summary>
        public string StructureKey { get; } = structureKey;
        public FontIcon HeadlineIcon { get; } = headlineIcon;
        public TextBlock HeadlineTitle { get; } = headlineTitle;
        public TextBlock HeadlineDetail { get; } = headlineDetail;
        /// <summary>
        /// One entry per KPI tile, in the order BuildTiles created them. Patching pairs them with
        /// the tree's tiles by index.
        /// </summary>
        public List<(StackPanel Host, TextBlock Value, TextBlock Delta)> Tiles { get; } = tiles;
        /// <summary>
        /// Keyed by bot Id. Title holds the bot's display name, so the band's spoken name can be
        /// rebuilt with a new summary.
        /// </summary>
        public Dictionary<string, (Grid Header, TextBlock Summary, string Title)> BotHeaders { get; } = botHeaders;
        /// <summary>
        /// Keyed by row Id, filled by BotCard as each TaskRow is built.
        /// </summary>
        public Dictionary<string, DashRowHandle> Rows { get; } = rows;
    }

    private sealed class DashRowHandle(Grid root, TextBlock goal, TextBlock model, TextBlock tools,
        Border statusHost, TextBlock time, SpawnStatus status)
    {
        public Grid Root { get; } = root;
        public TextBlock Goal { get; } = goal;
        public TextBlock Model { get; } = model;
        public TextBlock Tools { get; } = tools;
        public Border StatusHost { get; } = statusHost;
        public TextBlock Time { get; } = time;
        /// <summary>
        /// The status the StatusHost currently shows. The pill is replaced only when this differs,
        /// so a running row's ProgressRing is not recreated on every poll.
        /// </summary>
        public SpawnStatus LastStatus { get; set; } = status;
    }

    /// <summary>
    /// Same as the dashboard, for the narrow list.
    /// </summary>
    /// <param name="structureKey">What decides whether we can patch or start over.</param>
    private sealed class ListLiveView(string structureKey, TextBlock header,
        Dictionary<string, ListRowHandle> rows)
    {
        public string StructureKey { get; } = structureKey;
        public TextBlock Header { get; } = header;
        public Dictionary<string, ListRowHandle> Rows { get; } = rows;
    }

    private sealed class ListRowHandle(FrameworkElement root, Border glyphHost,
        TextBlock goal, TextBlock detail, SpawnStatus status)
    {
        /// <summary>
        /// Either the row grid itself or the button that wraps it, depending on whether the row's
        /// chat has a session id. The spoken name is set on this element.
        /// </summary>
        public FrameworkElement Root { get; } = root;
        public Border GlyphHost { get; } = glyphHost;
        public TextBlock Goal { get; } = goal;
        public TextBlock Detail { get; } = detail;
        /// <summary>
        /// Same role as in DashRowHandle: the glyph is swapped only when the status really changes.
        /// </summary>
        public SpawnStatus LastStatus { get; set; } = status;
    }

    public SpawnTreePage()
    {
        // One scroll; a second one inside would fight it.
        _dashScroll = new ScrollViewer { Content = _dashColumn, HorizontalScrollMode = ScrollMode.Disabled };
        AutomationProperties.SetAutomationId(_dashScroll, "spawn-tree.dashboard");
        // Kit.Column returns the scroll viewer and hands back its inner panel through the out
        // parameter. The list rows are added to that panel.
        _listScroll = Kit.Column(out _listColumn, Kit.ReadableWidth);
        AutomationProperties.SetAutomationId(_listScroll, "spawn-tree.list");

        SizeChanged += (_, e) =>
        {
            // Only a crossing of the width threshold matters. Resizes that stay on the same side
            // do nothing, which keeps the live views intact.
            var wide = SpawnTree.IsWide(e.NewSize.Width);
            if (wide == _wide) return;
            _wide = wide;
            Render();
        };
    }

    protected override void Shown()
    {
        // Tears down any previous loop and event subscription first, so a repeated Shown through
        // Retry never leaves two loops running or the handler attached twice.
        Hidden();
        _client = Client;
        // Resetting the loader and dropping both live views means the first data render after this
        // rebuilds from scratch rather than patching controls from an earlier visit.
        _loader.Reset();
        _dashView = null;
        _listView = null;
        // Setting the layout from the current width before Render stops the first data render from
        // building the wrong layout and then flipping on the next SizeChanged.
        _wide = SpawnTree.IsWide(ActualWidth);   // before the first poll so it builds the right one
        Render();
        // Without a client the page stays on whatever the reset loader renders, and no loop or
        // subscription is started.
        if (_client is null) return;

        _life = new CancellationTokenSource();
        // A fresh semaphore per loop, so a count left on the previous one cannot wake this loop.
        _kick = new SemaphoreSlim(0);
        _client.Rpc.Event += OnEvent;
        // Fire and forget. The loop ends when _life is cancelled, and it keeps the semaphore and
        // token it was given even after later Shown calls replace the fields.
        _ = PollAsync(_client, _kick, _life.Token);
    }

    protected override void Hidden()
    {
        // Unsubscribe before cancelling, so no event arriving in between can release the semaphore
        // of a loop that is shutting down.
        if (_client is not null) _client.Rpc.Event -= OnEvent;
        _life?.Cancel();
        _life = null;
        // Clears any pending request, so a cancelled pass's finally block does not pass that
        // request on to the next loop's semaphore.
        _again = false;
    }

    private void OnEvent(RpcEvent e)
    {
        // Ordinal prefix match; every other RPC event is ignored.
        if (!e.Type.StartsWith("subagent.", StringComparison.Ordinal)) return;
        // Raising the count only from 0 caps it at 1. A burst of events then triggers a single
        // early read instead of one read per event.
        if (_kick.CurrentCount == 0) _kick.Release();
    }

    private async Task PollAsync(TaltedexClient client, SemaphoreSlim kick, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await ReadAsync(client, ct);
            // After a failed read the loop waits ErrorInterval instead of Interval before trying
            // again, unless an event wakes it sooner.
            var wait = _loader.LastFailed ? SpawnTreeCopy.ErrorInterval : SpawnTreeCopy.Interval;
            // WaitAsync returns on timeout or on a release, and either way the loop reads again.
            // Cancellation throws and ends the loop.
            try { await kick.WaitAsync(wait, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Restarts the whole cycle: unsubscribe, cancel, reset the loader, render, and start a new
    /// loop.
    /// </summary>
    private void Retry() => Shown();

    private async Task ReadAsync(TaltedexClient client, CancellationToken ct)
    {
        // A pass already in progress absorbs this request: it will loop once more, or hand the
        // request on in its finally block.
        if (_reading) { _again = true; return; }
        _reading = true;
        try
        {
            do
            {
                _again = false;
                // Uses the client's cached bot list when it has one. Otherwise it fetches, and
                // SafeBots turns a failure into an empty list.
                var bots = client.Bots ?? await SafeBots(client, ct);
                // The default bot goes first, whether marked IsDefault or named "default". OrderBy
                // is stable, so [alpha, default, beta] becomes [default, alpha, beta].
                var profiles = bots
                    .OrderBy(b => b.IsDefault || b.Name == "default" ? 0 : 1)
                    .Select(b => b.Name)
                    .ToList();

                // Sessions are refetched when the map is empty or the last good read is over 30
                // seconds old. A read 31 seconds ago triggers a fetch. An empty map triggers one
                // on every pass, including when the server really has no sessions.
                if (_sessions.Count == 0 || DateTimeOffset.UtcNow - _sessionsReadAt > TimeSpan.FromSeconds(30))
                {
                    try
                    {
                        // On success the map and its timestamp move together. On failure both
                        // stay, so the next pass tries again while the old map is still used.
                        _sessions = SpawnTreeLoader.Sessions(
                            await client.SessionsAsync(ct)
                        );
                        _sessionsReadAt = DateTimeOffset.UtcNow;
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // The sessions are only a hint; the tree still loads without them.
                    }
                }

                bool changed;
                // The loader reports whether anything visible changed. Cancellation inside it ends
                // the pass without rendering.
                try { changed = await _loader.ReadAsync(client, profiles, _sessions, ct); }
                catch (OperationCanceledException) { return; }
                // Checked after the awaits, so a pass cancelled while reading never renders into a
                // page that has been hidden or restarted.
                if (ct.IsCancellationRequested) return;
                // Rendering only on change avoids touching the controls on quiet polls.
                if (changed) OnUi(Render);
            } while (_again && !ct.IsCancellationRequested);
        }
        finally
        {
            // The flag is cleared even when a pass throws or is cancelled, so later passes are not
            // blocked for good.
            _reading = false;
            // A request left pending by a cancelled pass wakes the current poll loop instead of
            // waiting out its interval.
            if (_again)
            {
                _again = false;
                // The release goes through the field, which by now may belong to a newer loop
                // started by Shown.
                if (_kick.CurrentCount == 0) _kick.Release();
            }
        }
    }

    private static async Task<IReadOnlyList<Bot>> SafeBots(TaltedexClient client, CancellationToken ct)
    {
        // Cancellation is not caught here, so it still ends the pass; every other failure yields
        // no bots.
        try { return await client.BotsAsync(ct); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return Array.Empty<Bot>(); }
    }

    /// <summary>
    /// The body offers the layout the page has room for. The two are both read out of the same
    /// bots and chats, so switching width does not lose anything.
    /// </summary>
    private void Render()
    {
        // The tree is only used once the state checks below have passed.
        var tree = _loader.Tree;
        // Every non-data body drops both live views. Their handles point at controls that are no
        // longer shown, so the next data render must rebuild.
        if (_loader.State == SpawnTreeLoader.Load.Loading)
        {
            _dashView = null;
            _listView = null;
            Body.Child = Kit.Loading("Loading subagents…", Retry);
            return;
        }
        if (_loader.State == SpawnTreeLoader.Load.Failed)
        {
            _dashView = null;
            _listView = null;
            Body.Child = Kit.Error(
                "Couldn’t Load Spawn Tree",
                _loader.Reason,
                Retry);
            return;
        }
        if (_loader.State == SpawnTreeLoader.Load.Older)
        {
            _dashView = null;
            _listView = null;
            Body.Child = Kit.Empty(BranchGlyph, "Not Available on This Taltedex", InsightsWire.NotAvailableBody("Spawn Tree"));
            return;
        }
        // The full empty state appears only when there is nothing else to say. A paused gateway or
        // a failed refresh falls through to the layouts, which show their own "No live subagents."
        // note next to those lines.
        if (tree.IsEmpty && !tree.Paused && !_loader.RefreshFailed)
        {
            _dashView = null;
            _listView = null;
            Body.Child = Kit.Empty(BranchGlyph, "No Subagents Running",
                "When a bot hands work to subagents (helper bots it starts), they show up here while they run.");
            return;
        }

        // Switching layout drops the other layout's live view. Coming back to it later rebuilds
        // its column instead of patching stale handles.
        if (_wide)
        {
            _listView = null;
            SyncDashboard(tree);
            // Reference check, so a patch-only poll does not reassign Body.Child and re-parent the
            // scroll viewer.
            if (!ReferenceEquals(Body.Child, _dashScroll)) Body.Child = _dashScroll;
        }
        else
        {
            _dashView = null;
            SyncList(tree);
            if (!ReferenceEquals(Body.Child, _listScroll)) Body.Child = _listScroll;
        }
    }

    /// <summary>
    /// Everything that decides the shape of the page: the paused and failed notes, whether it
    /// is empty, and which bots, chats and rows it holds in which order.
    /// </summary>
    private string StructureKey(SpawnTree tree) =>
        (tree.Paused ? "P|" : "|") + (_loader.RefreshFailed ? "F|" : "|") + (tree.IsEmpty ? "E|" : "|")
        + string.Join(";", tree.Bots.Select(b => b.Id + ":" + string.Join(",", b.Chats.Select(c =>
            c.Id + "=" + c.Title + "/" + (c.SessionId is not null ? "1" : "0") + "["
            + string.Join(",", c.Rows.Select(r => $"{r.Id}/{r.Level}")) + "]"))));

    private Bot? BotOf(string profile) => _client?.Bots?.FirstOrDefault(b => b.Name == profile);

    /// <summary>
    /// Falls back to the title-cased profile id when the client has no cached bots or none with
    /// that name.
    /// </summary>
    private string BotName(string profile) => BotOf(profile)?.DisplayName ?? Bot.TitleCase(profile);

    private UIElement Head(string profile, double size) => new BotHead
    {
        Bot = BotOf(profile),
        DisplayName = BotName(profile),
        Width = size,
        Height = size,
        VerticalAlignment = VerticalAlignment.Center,
    };

    private static void Open(SpawnTree.Chat chat, string profile)
    {
        // A chat without a session id cannot be opened; the call then does nothing.
        if (chat.SessionId is not { } sessionId) return;
        Navigator.Go(new ChatDestination(profile, sessionId, chat.Title, ""));
    }

    // ───────────────────────── narrow layout ─────────────────────────

    /// <summary>
    /// Bot heading, chat title, one line per task. While the structure holds the rows are
    /// patched in place; otherwise the list is built again.
    /// </summary>
    private void SyncList(SpawnTree tree)
    {
        // The key holds three flags, then each bot's chats and row ids with levels. A paused,
        // non-empty tree with bot "a" and chat "c1" titled "T", with a session and rows r1 at
        // level 0 and r2 at level 1, gives "P|||a:c1=T/1[r1/0,r2/1]". Status, goal, model and time
        // are left out, so those changes are patched.
        var key = StructureKey(tree);
        if (_listView is { } live && live.StructureKey == key)
        {
            live.Header.Text = tree.Header;
            foreach (var bot in tree.Bots)
                foreach (var chat in bot.Chats)
                    foreach (var row in chat.Rows)
                        if (live.Rows.TryGetValue(row.Id, out var h))
                        {
                            var rec = row.Record;
                            // Building a new glyph only on a status change keeps a running ring
                            // from restarting on every poll.
                            if (h.LastStatus != rec.Status)
                            {
                                h.LastStatus = rec.Status;
                                var glyph = StatusGlyph(rec.Status, 16);
                                glyph.VerticalAlignment = VerticalAlignment.Top;
                                glyph.Margin = new Thickness(0, 2, 0, 0);
                                h.GlyphHost.Child = glyph;
                            }
                            h.Goal.Text = rec.Goal ?? "Subagent";
                            h.Detail.Text = SpawnTree.Detail(rec, _loader.Now);
                            // Set in both directions because a patched row may go from Failed back
                            // to another status. ListRow only ever sets the red.
                            h.Detail.Foreground = rec.Status == SpawnStatus.Failed
                                ? new SolidColorBrush(Kit.Red) : Kit.Brush("TextFillColorSecondaryBrush");
                            // The spoken text depends on _loader.Now, so it is refreshed on every
                            // patch even when nothing else changed.
                            AutomationProperties.SetName(h.Root, SpawnTree.Spoken(row, _loader.Now));
                        }
            return;
        }

        // Rebuild path: the whole column is cleared and every row handle is created again.
        _listColumn.Children.Clear();
        var handles = new Dictionary<string, ListRowHandle>();

        // The same refresh note the dashboard carries in its headline.
        var toolbar = new List<UIElement>();
        // RefreshFailed is part of the structure key, so this note appears or disappears only
        // through a rebuild.
        if (_loader.RefreshFailed)
        {
            var failed = Kit.Text("Couldn’t refresh. Showing the last list.", 13, true, false, true);
            failed.Margin = new Thickness(16, ColGap, 16, 0);
            AutomationProperties.SetAutomationId(failed, "spawn-tree.refresh-failed");
            toolbar.Add(failed);
        }

        // Kept in the live view so later patches can update the header text without a rebuild.
        var header = Kit.Text(tree.Header, 13, false, true, true);
        header.Margin = new Thickness(16, 12, 16, 12);
        AutomationProperties.SetAutomationId(header, "spawn-tree.header");
        toolbar.Add(header);
        if (tree.Paused) toolbar.Add(PausedLine(false));

        _listColumn.Children.Add(new StackPanel
        {
            Margin = new Thickness(0, ColGap, 0, ColGap),
            Children = { Kit.Card(toolbar) },
        });

        // Reached only when paused or after a failed refresh, since Render handles the plain empty
        // case itself.
        if (tree.IsEmpty)
        {
            var line = Kit.Text("No live subagents.", 14, true, false, true);
            line.Margin = new Thickness(16, 12, 16, 12);
            _listColumn.Children.Add(Kit.Section(null, [line]));
        }

        foreach (var bot in tree.Bots)
        {
            var lines = new List<UIElement>();
            foreach (var chat in bot.Chats)
            {
                lines.Add(ChatTitle(chat, bot.Id));
                foreach (var row in chat.Rows)
                {
                    var handle = ListRow(row, chat, bot.Id);
                    // Keyed by row id. Two rows with the same id would leave only the last one
                    // patchable.
                    handles[row.Id] = handle;
                    lines.Add(handle.Root);
                }
            }
            // The bot's head and name sit above its card as the group heading.
            var headRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Margin = new Thickness(16, 0, 0, 6),
            };
            headRow.Children.Add(Head(bot.Id, 22));
            var botName = BotName(bot.Id);
            var botText = Kit.Text(botName, 13, true, true, true);
            botText.VerticalAlignment = VerticalAlignment.Center;
            headRow.Children.Add(botText);
            AutomationProperties.SetName(headRow, botName);
            AutomationProperties.SetAutomationId(headRow, $"spawn-tree.bot.{bot.Id}");
            // Marks each bot group as a level 2 heading, so screen readers can jump from bot to
            // bot.
            AutomationProperties.SetHeadingLevel(headRow, AutomationHeadingLevel.Level2);
            _listColumn.Children.Add(new StackPanel
            {
                Margin = new Thickness(0, ColGap, 0, ColGap),
                Children = { headRow, Kit.Card(lines) },
            });
        }

        // Saves the key and handles this rebuild produced, for SyncList to compare against and
        // patch on the next render.
        _listView = new ListLiveView(key, header, handles);
    }

    /// <summary>
    /// Unboxed, it is a padded line for the list toolbar. Boxed, it is a smaller-text pill for the
    /// dashboard headline.
    /// </summary>
    private static FrameworkElement PausedLine(bool boxed)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(new FontIcon
        {
            Glyph = "\uE769",
            FontSize = 13,
            Foreground = new SolidColorBrush(Kit.Orange),
            VerticalAlignment = VerticalAlignment.Center,
        });
        row.Children.Add(Kit.Text("New subagents are paused on this gateway.", boxed ? 12 : 14, false, false, true));
        // The whole row gets the sentence as its spoken name, so the icon and text read as one
        // item.
        AutomationProperties.SetName(row, "New subagents are paused on this gateway.");
        AutomationProperties.SetAutomationId(row, "spawn-tree.paused");

        if (!boxed)
        {
            row.Margin = new Thickness(16, 6, 16, 12);
            return row;
        }

        // On the dashboard it sits next to the title instead of above a section, so it
        // gets a quiet tinted box.
        var tint = Kit.Orange;
        // The background is the orange at alpha 0x29, a faint wash behind the orange icon.
        return new Border
        {
            Child = row,
            Padding = new Thickness(ColGap, 5, ColGap, 5),
            CornerRadius = new CornerRadius(12),
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x29, tint.R, tint.G, tint.B)),
        };
    }

    /// <summary>
    /// The chat title on its own line, with a chevron when the chat can be opened.
    /// </summary>
    private static FrameworkElement ChatTitle(SpawnTree.Chat chat, string profile)
    {
        // Three columns: icon, title taking the remaining width, and a chevron only when the chat
        // can be opened.
        var g = new Grid
        {
            Padding = new Thickness(16, ColGap, 14, ColGap),
            ColumnSpacing = ColGap,
        };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Not placed with Put, so it sits in the default column 0.
        g.Children.Add(new FontIcon
        {
            Glyph = "\uE8BD",
            FontSize = 13,
            Foreground = Kit.Brush("TextFillColorSecondaryBrush"),
        });
        var title = Kit.Text(chat.Title, 12, true, true, true);
        title.MaxLines = 2;
        Put(g, title, 1);

        // Chats that cannot be opened stay a plain grid. They all share the automation id
        // "spawn-tree.chat.none".
        if (chat.SessionId is null)
        {
            AutomationProperties.SetName(g, chat.Title);
            AutomationProperties.SetAutomationId(g, "spawn-tree.chat.none");
            return g;
        }

        g.Children.Add(Chevron(column: 2));
        return Clickable(content: g, name: chat.Title,
            click: () => Open(chat, profile), id: $"spawn-tree.chat.{chat.SessionId}");
    }

    private ListRowHandle ListRow(SpawnTree.Row row, SpawnTree.Chat chat, string profile)
    {
        var r = row.Record;
        // Each indent level adds 16 to the left padding: Indent 0 gives 16, Indent 2 gives 48.
        var grid = new Grid
        {
            Padding = new Thickness(16 + row.Indent * 16, ColGap, 14, ColGap),
            ColumnSpacing = ColGap,
        };
        // A fixed 20 wide column keeps goals aligned across rows, whichever 16 sized glyph or ring
        // is shown.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var glyph = StatusGlyph(r.Status, 16);
        glyph.VerticalAlignment = VerticalAlignment.Top;
        glyph.Margin = new Thickness(0, 2, 0, 0);
        // The glyph sits in a Border so a status patch can swap the Border's child without
        // touching the grid.
        var glyphHost = new Border { Child = glyph };
        grid.Children.Add(glyphHost);

        var text = new StackPanel { Spacing = 3 };
        var goal = Kit.Text(r.Goal ?? "Subagent", 14, false, false, true);
        goal.MaxLines = 2;
        goal.TextTrimming = TextTrimming.CharacterEllipsis;
        text.Children.Add(goal);
        var detail = Kit.Text(SpawnTree.Detail(r, _loader.Now), 12, true, false, true);
        detail.MaxLines = 2;
        if (r.Status == SpawnStatus.Failed)
            detail.Foreground = new SolidColorBrush(Kit.Red);
        text.Children.Add(detail);
        Put(grid, text, 1);

        var say = SpawnTree.Spoken(row, _loader.Now);
        var rowId = $"spawn-tree.row.{r.Id}";

        FrameworkElement root;
        // With no session the grid itself carries the name, id and menu. Otherwise it is wrapped
        // in a button that opens the chat, and the menu goes on the button.
        if (chat.SessionId is null)
        {
            AutomationProperties.SetName(grid, say);
            AutomationProperties.SetAutomationId(grid, rowId);
            AttachMenu(grid, r, chat, profile);
            root = grid;
        }
        else
        {
            var chevron = Chevron(column: 2);
            chevron.VerticalAlignment = VerticalAlignment.Top;
            chevron.Margin = new Thickness(0, 4, 0, 0);
            grid.Children.Add(chevron);
            var button = Clickable(content: grid, name: say,
                click: () => Open(chat, profile), id: rowId);
            AttachMenu(button, r, chat, profile);
            root = button;
        }
        // Records the status just drawn, so SyncList knows when the glyph has to change.
        return new ListRowHandle(root, glyphHost, goal, detail, r.Status);
    }

    private static FontIcon Chevron(int column)
    {
        var chevron = new FontIcon
        {
            Glyph = "\uE76C",
            FontSize = 11,
            Foreground = Kit.Brush("TextFillColorTertiaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(chevron, column);
        return chevron;
    }

    /// <summary>
    /// A transparent button around a row, so the whole row can be clicked and is read out as one.
    /// </summary>
    private static Button Clickable(UIElement content, string name, Action click, string? id)
    {
        // Transparent and borderless, stretched to full width, so the row looks unchanged but the
        // whole area responds as one button.
        var button = new Button
        {
            Content = content,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(8),
        };
        AutomationProperties.SetName(button, name);
        // Help text is always "Opens the chat", because this helper is only used for rows and
        // titles whose chat has a session.
        AutomationProperties.SetHelpText(button, "Opens the chat");
        AutomationProperties.SetAutomationId(button, id);
        button.Click += (_, _) => click();
        return button;
    }

    private static void AttachMenu(UIElement target, SpawnRecord r, SpawnTree.Chat chat, string profile)
    {
        var flyout = new MenuFlyout();
        // "Open Chat" is offered only for chats that have a session to navigate to.
        if (chat.SessionId is not null)
        {
            var open = new MenuFlyoutItem
            {
                Text = "Open Chat",
                Icon = new FontIcon { Glyph = "\uE8BD" },
            };
            open.Click += (_, _) => Open(chat, profile);
            flyout.Items.Add(open);
        }
        // The property pattern both checks for a non-empty goal and captures it, so the copy
        // action uses the goal seen when the menu was built.
        if (r.Goal is { Length: > 0 } goalText)
        {
            var copy = new MenuFlyoutItem { Text = "Copy Task", Icon = new FontIcon { Glyph = "\uE8C8" } };
            copy.Click += (_, _) =>
            {
                var package = new DataPackage();
                package.SetText(goalText);
                Clipboard.SetContent(package);
            };
            flyout.Items.Add(copy);
        }
        // With neither item available no flyout is attached, so a right-click opens no empty menu.
        if (flyout.Items.Count > 0) target.ContextFlyout = flyout;
    }

    /// <summary>
    /// Running gets a live ring. Queued and Done get their own icons, and every other status,
    /// Failed included, falls to the red icon.
    /// </summary>
    private static FrameworkElement StatusGlyph(SpawnStatus s, double size) => s switch
    {
        SpawnStatus.Running => new ProgressRing { IsActive = true, Width = size, Height = size },
        SpawnStatus.Queued => new FontIcon
        {
            // Not a failure.
            Glyph = "\uE823",
            FontSize = size,
            Foreground = Kit.Brush("TextFillColorTertiaryBrush"),
        },
        SpawnStatus.Done => new FontIcon
        {
            Glyph = "\uE930",
            FontSize = size,
            Foreground = new SolidColorBrush(Kit.Green),
        },
        _ => new FontIcon
        {
            Glyph = "\uE91F",
            FontSize = size,
            Foreground = new SolidColorBrush(Kit.Red),
        },
    };

    // ───────────────────────── wide layout ─────────────────────────

    /// <summary>
    /// A KPI band above the bot cards. While the structure holds, the cards are updated in
    /// place, which keeps the running rings spinning; otherwise the dashboard is rebuilt.
    /// </summary>
    private void SyncDashboard(SpawnTree tree)
    {
        // Same key as the list uses, so both layouts rebuild on the same kinds of change.
        var key = StructureKey(tree);
        if (_dashView is { } live && live.StructureKey == key)
        {
            // Same colour rule as BuildHeadline: accent while any subagent is active, secondary
            // otherwise.
            live.HeadlineIcon.Foreground = tree.Active > 0
                ? Kit.Brush("AccentTextFillColorPrimaryBrush")
                : Kit.Brush("TextFillColorSecondaryBrush");
            live.HeadlineTitle.Text = tree.Headline;
            live.HeadlineDetail.Text = tree.HeadlineDetail;

            var values = tree.Tiles(_loader.Now);
            // Bounded by both counts, so tiles are matched by position and a differing length
            // never indexes past either list.
            for (var i = 0; i < values.Count && i < live.Tiles.Count; i++)
            {
                var (label, value, delta, bad) = values[i];
                var (tile, valueHost, deltaHost) = live.Tiles[i];
                valueHost.Text = value;
                deltaHost.Text = delta;
                // Set in both directions, because a tile's delta can stop being bad between polls.
                deltaHost.Foreground = bad ? new SolidColorBrush(Kit.Red) : Kit.Brush("TextFillColorSecondaryBrush");
                AutomationProperties.SetName(tile, $"{label}, {value}, {delta}");
            }

            // A change to the bot's session count has no status event to ride on, so the band
            // above a refreshed group has to follow it.
            foreach (var bot in tree.Bots)
            {
                // Bands missing from the map are skipped. Those found get a new summary and spoken
                // name.
                if (live.BotHeaders.TryGetValue(bot.Id, out var band))
                {
                    var summary = SpawnTree.BotSummary(bot);
                    band.Summary.Text = summary;
                    AutomationProperties.SetName(band.Header, $"{band.Title}, {summary}");
                }

                foreach (var chat in bot.Chats)
                    foreach (var row in chat.Rows)
                        if (live.Rows.TryGetValue(row.Id, out var h))
                        {
                            var r = row.Record;
                            h.Goal.Text = r.Goal ?? "Subagent";
                            // An absent model shows a dash instead of a display name.
                            h.Model.Text = r.Model is null ? "—" : ModelNames.DisplayModelName(r.Model);
                            h.Tools.Text = r.ToolCount?.ToString() ?? "—";
                            // The pill is replaced only on a status change, which keeps a running
                            // pill's ring spinning across polls.
                            if (h.LastStatus != r.Status)
                            {
                                h.LastStatus = r.Status;
                                h.StatusHost.Child = StatusPill(r.Status);
                            }
                            // Only running rows show elapsed time from StartedAt to the loader's
                            // clock. Duration returning null, or any other status, shows a dash.
                            h.Time.Text = r.Status == SpawnStatus.Running
                                ? SpawnTree.Duration(_loader.Now - r.StartedAt) ?? "—" : "—";
                            AutomationProperties.SetName(h.Root, SpawnTree.Spoken(row, _loader.Now));
                        }
            }
            return;
        }

        // Rebuild path: everything below the headline is created again, and the old handles are
        // thrown away with the old live view.
        _dashColumn.Children.Clear();
        var (head, headIcon, headTitle, headDetail) = BuildHeadline(tree);
        _dashColumn.Children.Add(head);
        var (pills, tiles) = BuildTiles(tree);
        _dashColumn.Children.Add(pills);
        // Reached only when paused or after a failed refresh, as in the list.
        if (tree.IsEmpty)
        {
            // The tiles already say zero live and zero done; the body still needs a
            // word about why there is nothing to look at.
            var empty = new StackPanel { Spacing = 6 };
            empty.Children.Add(Kit.Text("Subagents", 14, false, true, true));
            empty.Children.Add(Kit.Text("No live subagents.", 12.5, true, false, true));
            _dashColumn.Children.Add(DashCard(empty, new Thickness(14, 11, 14, 11)));
        }

        // Filled by BotCard as it builds each bot's controls, then stored in the new live view.
        var botHeaders = new Dictionary<string, (Grid, TextBlock, string)>();
        var rowHandles = new Dictionary<string, DashRowHandle>();
        foreach (var bot in tree.Bots)
            _dashColumn.Children.Add(BotCard(bot, botHeaders, rowHandles));

        // Saves the key and every handle, so the next matching render can patch instead of
        // rebuild.
        _dashView = new DashLiveView(key, headIcon, headTitle, headDetail, tiles, botHeaders, rowHandles);
    }

    /// <summary>
    /// Icon, title and detail, with the paused note pinned to the right on the same line.
    /// </summary>
    private (FrameworkElement Element, FontIcon Icon, TextBlock Title, TextBlock Detail) BuildHeadline(
        SpawnTree tree)
    {
        // Three columns: icon, title stack taking the remaining width, and the paused pill pinned
        // right.
        var grid = new Grid { ColumnSpacing = 12, Padding = new Thickness(0, 2, 0, 2) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var icon = new FontIcon
        {
            Glyph = BranchGlyph,
            FontSize = 24,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = tree.Active > 0
                ? Kit.Brush("AccentTextFillColorPrimaryBrush")
                : Kit.Brush("TextFillColorSecondaryBrush"),
        };
        grid.Children.Add(icon);

        var stack = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        var title = Kit.Text(tree.Headline, 18, false, true, true);
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level2);
        // Shares its automation id with the list header. Only one layout is in Body at a time.
        AutomationProperties.SetAutomationId(title, "spawn-tree.header");
        stack.Children.Add(title);
        var detail = Kit.Text(tree.HeadlineDetail, 12, true, false, true);
        stack.Children.Add(detail);
        // As in the list, this note comes and goes only through a rebuild, because RefreshFailed
        // is part of the key.
        if (_loader.RefreshFailed)
        {
            var failed = Kit.Text("Couldn’t refresh. Showing the last list.", 11.5, false, false, true);
            failed.Foreground = new SolidColorBrush(Kit.Orange);
            AutomationProperties.SetAutomationId(failed, "spawn-tree.refresh-failed");
            stack.Children.Add(failed);
        }
        Put(grid, stack, 1);
        if (tree.Paused) Put(grid, PausedLine(true), 2);

        // Returns the grid plus the parts SyncDashboard patches later.
        return (grid, icon, title, detail);
    }

    private (FrameworkElement Element, List<(StackPanel Host, TextBlock Value, TextBlock Delta)> Tiles)
        BuildTiles(SpawnTree tree)
    {
        // One equal star column per tile.
        var grid = new Grid { ColumnSpacing = 12 };
        var handles = new List<(StackPanel, TextBlock, TextBlock)>();

        // Column index for the next tile card, increased as each card is placed.
        var i = 0;
        foreach (var (label, value, delta, bad) in tree.Tiles(_loader.Now))
        {
            // Each tile adds one equal star column, so three tiles share the width in thirds.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var valueText = Kit.Text(value, 22, false, true, false);
            var deltaText = Kit.Text(delta, 11, true, false, false);
            // Red is applied only at build time here. SyncDashboard later sets the colour either
            // way.
            if (bad) deltaText.Foreground = new SolidColorBrush(Kit.Red);

            var stack = new StackPanel { Spacing = 2 };
            // The caption is shown in upper case, but the spoken name below uses the label as
            // given.
            stack.Children.Add(Kit.Text(label.ToUpperInvariant(), 10.5, true, true, false));
            stack.Children.Add(valueText);
            stack.Children.Add(deltaText);
            AutomationProperties.SetName(stack, $"{label}, {value}, {delta}");
            handles.Add((stack, valueText, deltaText));

            Put(grid, DashCard(stack, new Thickness(12, 9, 12, 9)), i++);
        }
        return (grid, handles);
    }

    /// <summary>
    /// One surface per bot: band, column headings, then every chat and every row under it.
    /// Chat titles and task rows sit flush, so the whole lineage reads as one grouped table.
    /// </summary>
    private FrameworkElement BotCard(SpawnTree.BotGroup bot,
        Dictionary<string, (Grid Header, TextBlock Summary, string Title)> botHeaders,
        Dictionary<string, DashRowHandle> rowHandles)
    {
        // The bottom padding gives the last row some room above the card's edge.
        var card = new StackPanel { Padding = new Thickness(0, 0, 0, 4) };

        // Bot head, name, and the bot's summary pinned to the right.
        var band = new Grid
        {
            Padding = new Thickness(14, 9, 14, 9),
            ColumnSpacing = 8,
        };
        band.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        band.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        band.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        band.Children.Add(Head(bot.Id, 24));
        var botName = BotName(bot.Id);
        var bandText = Kit.Text(botName, 14, false, true, false);
        bandText.VerticalAlignment = VerticalAlignment.Center;
        Put(band, bandText, 1);
        var summary = Kit.Text(SpawnTree.BotSummary(bot), 11.5, true, false, false);
        summary.VerticalAlignment = VerticalAlignment.Center;
        Put(band, summary, 2);
        AutomationProperties.SetName(band, $"{botName}, {SpawnTree.BotSummary(bot)}");
        AutomationProperties.SetAutomationId(band, $"spawn-tree.bot.{bot.Id}");
        AutomationProperties.SetHeadingLevel(band, AutomationHeadingLevel.Level2);
        // Recorded so a patch can update this bot's summary without rebuilding the card.
        botHeaders[bot.Id] = (band, summary, botName);
        card.Children.Add(band);

        // One caption row per card, aligned with TableGrid's columns.
        card.Children.Add(Headings());
        foreach (var chat in bot.Chats)
        {
            // A full-width divider above each chat band, and an indented one above each task row,
            // keeps rows visibly grouped under their chat.
            card.Children.Add(Hairline(0));
            card.Children.Add(ChatBand(chat, bot.Id));
            foreach (var row in chat.Rows)
            {
                card.Children.Add(Hairline(14));
                var handle = TaskRow(row, chat, bot.Id);
                // Stored by row id for in place patching, the same way as in the list.
                rowHandles[row.Id] = handle;
                card.Children.Add(handle.Root);
            }
        }
        return DashCard(card, new Thickness(0));
    }

    /// <summary>
    /// The card's ordinary surface, frame, and corner.
    /// </summary>
    /// <param name="padding">Which padding to use.</param>
    private static Border DashCard(UIElement child, Thickness padding) => new()
    {
        Child = child,
        Padding = padding,
        CornerRadius = new CornerRadius(12),
        Background = Kit.Brush("CardBackgroundFillColorDefaultBrush"),
        BorderBrush = Kit.Brush("CardStrokeColorDefaultBrush"),
        BorderThickness = new Thickness(1),
    };

    /// <summary>
    /// A one pixel divider, optionally indented from the left.
    /// </summary>
    private static Border Hairline(double left) => new()
    {
        Height = 1,
        Margin = new Thickness(left, 0, 0, 0),
        Background = Kit.Brush("DividerStrokeColorDefaultBrush"),
    };

    /// <summary>
    /// Five columns shared by the captions and every task row: goal takes the rest, then model 144,
    /// tools 62, status 106, time 78.
    /// </summary>
    private static Grid TableGrid(Thickness padding)
    {
        var g = new Grid { ColumnSpacing = ColGap, Padding = padding };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ColModel) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ColTools) });
        // The status column is ColGap wider because its caption and pill both carry a left margin
        // of ColGap.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ColStatus + ColGap) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ColTime) });
        return g;
    }

    // Sets the column and adds the child in one step.
    private static void Put(Grid g, FrameworkElement e, int col)
    {
        // Setting the column before adding keeps the call sites to one line.
        Grid.SetColumn(e, col);
        g.Children.Add(e);
    }

    private static FrameworkElement Headings()
    {
        var grid = TableGrid(new Thickness(14, 0, 14, 6));
        // Captions are placed by index, so index 0 to 4 line up with goal, model, tools, status
        // and time in TaskRow.
        var headings = SpawnTreeCopy.Headings;
        for (var i = 0; i < headings.Length; i++)
        {
            // The caption font size is ColGap, which is 10.
            var t = Kit.Text(headings[i], ColGap, true, true, false);
            // Columns 2 and 4 are right aligned, matching TaskRow's tools count and time cells.
            if (i is 2 or 4) t.HorizontalAlignment = HorizontalAlignment.Right;
            // The status caption is offset by the same ColGap margin as the status pill host.
            if (i == 3) t.Margin = new Thickness(ColGap, 0, 0, 0);
            Put(grid, t, i);
        }
        // Grid alignment only. Without this a screen reader would read the column
        // captions out as if they were one row's cells.
        AutomationProperties.SetAccessibilityView(grid, AccessibilityView.Raw);
        return grid;
    }

    /// <summary>
    /// A chat's title, how many subagents it holds, and a button to open it when it can be opened.
    /// </summary>
    private static FrameworkElement ChatBand(SpawnTree.Chat chat, string profile)
    {
        // Five columns: icon, title and count sized to content, then a star spacer that pushes the
        // Open Chat button to the right edge.
        var grid = new Grid
        {
            ColumnSpacing = 8,
            Padding = new Thickness(14, 5, 14, 5),
            MinHeight = 32,
            Background = Kit.Brush("SubtleFillColorSecondaryBrush"),
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var bubble = new FontIcon
        {
            Glyph = "\uE8BD",
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Kit.Brush("TextFillColorSecondaryBrush"),
        };
        Put(grid, bubble, 0);

        var title = Kit.Text(chat.Title, 12.5, false, true, false);
        title.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level3);
        Put(grid, title, 1);

        // Count the rows the page shows.
        var count = Kit.Text(chat.Rows.Count.ToString(), 11.5, true, false, false);
        count.VerticalAlignment = VerticalAlignment.Center;
        // The count is announced with its noun, "1 subagent" or "3 subagents", rather than as a
        // bare number.
        AutomationProperties.SetName(count, $"{chat.Rows.Count} {(chat.Rows.Count == 1 ? "subagent" : "subagents")}");
        Put(grid, count, 2);

        if (chat.SessionId is not null)
        {
            var open = new Button { Content = "Open Chat", FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(8, 2, 8, 3) };
            // The value is always a session id; what it names is this chat.
            AutomationProperties.SetAutomationId(open, $"spawn-tree.chat.{chat.SessionId}");
            open.Click += (_, _) => Open(chat, profile);
            Put(grid, open, 4);
        }
        return grid;
    }

    /// <summary>
    /// The Goal column carries the tree's branch; the band already names the bot.
    /// </summary>
    private DashRowHandle TaskRow(SpawnTree.Row row, SpawnTree.Chat chat, string profile)
    {
        var r = row.Record;
        var grid = TableGrid(new Thickness(14, 5, 14, 5));
        grid.MinHeight = 34;
        // A transparent brush, unlike no brush, makes the empty parts of the row hit-testable, so
        // a right-click anywhere on it opens the menu.
        grid.Background = new SolidColorBrush(Colors.Transparent);

        var goalCell = new Grid { ColumnSpacing = 6, VerticalAlignment = VerticalAlignment.Center };
        goalCell.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        goalCell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Only child rows get the branch mark. Its left margin grows by 18 per level beyond the
        // first: Indent 1 gives 0, Indent 3 gives 36.
        if (row.Indent > 0)
        {
            goalCell.Children.Add(new FontIcon
            {
                Glyph = "\uE7EB",
                FontSize = ColGap,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness((row.Indent - 1) * 18, 3, 0, 0),
                Foreground = Kit.Brush("TextFillColorTertiaryBrush"),
            });
        }
        var goal = Kit.Text(r.Goal ?? "Subagent", 12.5, false, false, true);
        goal.MaxLines = 2;
        goal.TextTrimming = TextTrimming.CharacterEllipsis;
        goal.VerticalAlignment = VerticalAlignment.Center;
        Put(goalCell, goal, 1);
        Put(grid, goalCell, 0);

        var model = Kit.Text(r.Model is null ? "—" : ModelNames.DisplayModelName(r.Model), 12,
            true, false, false);
        model.VerticalAlignment = VerticalAlignment.Center;
        Put(grid, model, 1);

        var tools = Kit.Text(r.ToolCount?.ToString() ?? "—", 12, true, false, false);
        tools.HorizontalAlignment = HorizontalAlignment.Right;
        tools.VerticalAlignment = VerticalAlignment.Center;
        Put(grid, tools, 2);

        // The pill sits in a Border kept by the handle, so a status change swaps only its child.
        var statusHost = new Border
        {
            Margin = new Thickness(ColGap, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = StatusPill(r.Status),
        };
        Put(grid, statusHost, 3);

        var time = r.Status == SpawnStatus.Running
            ? SpawnTree.Duration(_loader.Now - r.StartedAt) ?? "—" : "—";
        var durationText = Kit.Text(time, 12, true, false, false);
        durationText.HorizontalAlignment = HorizontalAlignment.Right;
        durationText.VerticalAlignment = VerticalAlignment.Center;
        Put(grid, durationText, 4);

        // The whole row gets one spoken summary instead of five separate cells.
        AutomationProperties.SetName(grid, SpawnTree.Spoken(row, _loader.Now));
        AutomationProperties.SetAutomationId(grid, $"spawn-tree.row.{r.Id}");
        AttachMenu(grid, r, chat, profile);
        // Keeps the cells a later poll can rewrite, plus the status just drawn.
        return new DashRowHandle(grid, goal, model, tools, statusHost, durationText, r.Status);
    }

    /// <summary>
    /// Status icon and word in the status colour, on a faint wash of the same colour.
    /// </summary>
    private static Border StatusPill(SpawnStatus s)
    {
        // The same status picks both the pill's text colour and, at low alpha, its background
        // wash.
        var colour = s switch
        {
            SpawnStatus.Running => Kit.Blue,
            SpawnStatus.Queued => Kit.Grey,
            SpawnStatus.Done => Kit.Green,
            _ => Kit.Red,
        };
        // One brush is shared by the icon or ring and the status word.
        var brush = new SolidColorBrush(colour);
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        // The last arm is cast to UIElement, giving the arms a common type despite the mix of
        // ProgressRing and FontIcon.
        content.Children.Add(s switch
        {
            SpawnStatus.Running => new ProgressRing
            {
                IsActive = true,
                Width = ColGap,
                Height = ColGap,
                Foreground = brush,
            },
            SpawnStatus.Queued => new FontIcon
            {
                Glyph = "\uE823",
                FontSize = ColGap,
                Foreground = brush,
            },
            SpawnStatus.Done => new FontIcon
            {
                Glyph = "\uE73E",
                FontSize = ColGap,
                Foreground = brush,
            },
            _ => (UIElement)new FontIcon
            {
                Glyph = "\uE7BA",
                FontSize = ColGap,
                Foreground = brush,
            },
        });
        // The status word comes from SpawnStatusWords and uses the same colour as the icon beside
        // it.
        content.Children.Add(new TextBlock
        {
            Text = SpawnStatusWords.Word(s),
            FontSize = 11,
            FontWeight = Microsoft.UI.Text.FontWeights.Medium,
            Foreground = brush,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // Left aligned, so the pill hugs its content instead of filling the status column.
        return new Border
        {
            Child = content,
            Padding = new Thickness(7, 2, 7, 2),
            CornerRadius = new CornerRadius(9),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(
                0x26, colour.R, colour.G, colour.B)),
        };
    }
}
