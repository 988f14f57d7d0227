/*
 * Keeps the Jobs sidebar badge in step with the current client's jobs store. Register builds a
 * one-shot timer on the UI thread and follows client changes. Each new client gets its store and a
 * seen history for its account. Every store change, client switch and timer tick then ends in
 * Update on the UI thread. Update counts the jobs needing attention, re-arms the timer for the
 * next change a schedule will cause, and redraws only when a count moves. All state is static, and
 * StopTimerForQuit undoes the subscriptions and the timer.
 */
using IxdaZo.Pages;
using IxdaZo.Services;
using IxdaZo.Shell;
using Taltedex.Core.Jobs;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using IxdaZo.Features.Transcript;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Taltedex.Core;
using IxdaZo.Features.Settings;

namespace IxdaZo.Features.Jobs;

/// <summary>
/// The badge on the Jobs sidebar row: the number of jobs under Needs Attention.
///
/// It follows the jobs store rather than polling, and arms a single timer for the next
/// moment a schedule changes the count.
/// </summary>
internal static class JobsSidebarBadge
{
    /// <summary>
    /// Where the badge's clear mode is kept in the preferences.
    /// </summary>
    private const string PreferenceKey = "hqn.jobsBadgeClear";
    /// <summary>
    /// Captured by Register and cleared at quit; while it is null, Changed and ClientChanged
    /// enqueue nothing.
    /// </summary>
    private static DispatcherQueue? _ui;
    private static DispatcherQueueTimer? _timer;
    private static JobsStore? _store;
    private static TaltedexClient? _client;
    /// <summary>
    /// Starts without a disk cache and is replaced on every Attach, so seen marks never carry over
    /// from another account.
    /// </summary>
    private static JobsBadgeHistory _history = new(null);
    /// <summary>
    /// The counts last drawn; Update compares new counts against these to decide whether the badges
    /// need a redraw.
    /// </summary>
    private static int _attention;
    private static int _running;

    private static void RegisterAppearance()
    {
        Place place = Places.Get("jobs");
        place.Badge = Draw;
        place.BadgeAccessibility = () => JobsBadge.Accessibility(_running, _attention);
        // Puts the clear-mode picker built by Settings into the sidebar section of the settings
        // page.
        SettingsHooks.Sidebar.Add(Settings);
    }

    /// <summary>
    /// A dot on the folded rail, the count's title on the open one; nothing when no job
    /// needs attention.
    /// </summary>
    private static FrameworkElement? Draw(bool folded)
    {
        string? title = JobsBadge.Title(_attention);
        if (title is null)
        {
            return null;
        }
        // On the folded rail a 7 by 7 accent dot is pulled up and right by negative margins to sit
        // on the icon's top-right corner.
        return folded
            ? new Microsoft.UI.Xaml.Shapes.Ellipse
            {
                Width = 7,
                Height = 7,
                Fill = JobsUi.Brush("AccentFillColorDefaultBrush"),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, -2, -3, 0),
            }
            : JobsUi.Text(title, 15, JobsUi.Secondary);
    }

    /// <summary>
    /// One control: a label on the left, the picker on the right, and a footer that says
    /// when each option clears the badge.
    /// </summary>
    private static FrameworkElement Settings()
    {
        var picker = new ComboBox { HorizontalAlignment = HorizontalAlignment.Right };
        picker.Items.Add("When Fixed");
        picker.Items.Add("When Seen");
        // Any stored value other than "whenSeen", including none, shows When Fixed at index 0.
        picker.SelectedIndex = Clear == JobsBadgeClear.WhenSeen ? 1 : 0;
        AutomationProperties.SetName(picker, "Jobs Badge");
        AutomationProperties.SetAutomationId(picker, "settings.jobs-badge");
        var footer = JobsUi.Text("", 12, JobsUi.Secondary, false, true);
        // The wording is built from Clear, the stored preference, so it is called again after
        // every save.
        void Wording() => footer.Text = "The red number on Jobs counts the jobs under Needs Attention: a failed run, a late run or an error. Paused jobs never count." + (Clear == JobsBadgeClear.WhenFixed
            ? " When Fixed: a job counts until it runs without a problem, or you pause or delete it."
            : " When Seen: the number clears once you open Jobs, and a job counts again if it" +
            " fails or runs late again.");
        Wording();
        picker.SelectionChanged += (_, _) =>
        {
            // When Fixed writes null rather than a name; Clear reads any value other than
            // "whenSeen" as When Fixed.
            FilePreferences.Shared.Set(PreferenceKey,
                picker.SelectedIndex == 1 ? "whenSeen" : null);
            Wording();
            // Recounts at once, so switching modes changes the badge without waiting for the store
            // to change.
            Update();
        };
        var block = new Grid { ColumnSpacing = 12 };
        block.ColumnDefinitions.Add(new ColumnDefinition());
        block.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        block.Children.Add(JobsUi.Text("Jobs Badge", 14, null, false, true));
        Grid.SetColumn(picker, 1);
        block.Children.Add(picker);
        return new StackPanel { Spacing = 8, Children = { JobsUi.Card(block), footer } };
    }

    private static JobsBadgeClear Clear =>
        FilePreferences.Shared.Get(PreferenceKey) == "whenSeen"
            ? JobsBadgeClear.WhenSeen
            : JobsBadgeClear.WhenFixed;

    /// <summary>
    /// Called when the app stops: unsubscribes from the client and the store and stops the
    /// timer.
    /// </summary>
    internal static void StopTimerForQuit()
    {
        AppState.ClientChanged -= ClientChanged;
        if (_store is not null)
        {
            _store.Changed -= Changed;
        }
        _store = null;
        _client = null;
        DispatcherQueueTimer? t = _timer;
        _timer = null;
        _ui = null;
        if (t is null)
        {
            return;
        }
        // Stop() cancels only a queued tick; removing the handler keeps a tick that has
        // already left the queue from doing anything.
        try { t.Tick -= OnTick; } finally { t.Stop(); }
    }

    /// <summary>
    /// Called once from the main window; later calls do nothing.
    /// </summary>
    public static void Register()
    {
        // The timer doubles as the registered flag: it is set only here and cleared only at quit.
        if (AppShutdown.Stopping || _timer is not null)
        {
            return;
        }
        // Must run on the UI thread, because the timer and every later enqueue use this thread's
        // queue.
        _ui = DispatcherQueue.GetForCurrentThread();
        _timer = _ui.CreateTimer();
        // One-shot: each Update stops it and arms it again for the next schedule change.
        _timer.IsRepeating = false;
        _timer.Tick += OnTick;
        RegisterAppearance();
        // Follow the client rather than the store: the client may not be set yet, and it
        // changes on every account switch.
        AppState.ClientChanged += ClientChanged;
        if (AppState.Client is { } client)
        {
            Attach(client);
        }
    }

    private static void OnTick(DispatcherQueueTimer sender, object args) => Update();

    private static void ClientChanged(TaltedexClient? client)
    {
        // Raised on any thread; the store is attached on the UI thread.
        if (!AppShutdown.Stopping)
        {
            _ui?.TryEnqueue(() => Attach(client));
        }
    }

    private static void Attach(TaltedexClient? client)
    {
        // An Attach queued for a client that was replaced before it ran is dropped, so only the
        // latest client is attached.
        if (AppShutdown.Stopping || _timer is null || !ReferenceEquals(client, AppState.Client))
        {
            return;
        }
        if (_store is not null)
        {
            _store.Changed -= Changed;
        }
        // Cancels a tick armed for the previous store's schedule; the Update call below arms a new
        // one.
        _timer.Stop();
        _client = client;
        _store = client is null ? null : JobsServices.For(client);
        _history = new JobsBadgeHistory(client is null
            ? null
            : new JobsDiskCache(JobsServices.CacheDirectory(client.AccountId)));
        if (_store is not null)
        {
            // Kept subscribed for the life of the window: the badge counts jobs whether or
            // not the Jobs page is open.
            _store.Changed += Changed;
            // Not awaited; the refreshed jobs arrive through the store's Changed event.
            _store.RefreshAsync();
        }
        // Draws at once from the new store; with no client the counts fall to zero and the badge
        // clears.
        Update();
    }

    private static void Changed()
    {
        if (!AppShutdown.Stopping)
        {
            _ui?.TryEnqueue(Update);
        }
    }

    /// <summary>
    /// Recounts, and arms the timer for the next moment a schedule changes the count.
    /// </summary>
    private static void Update()
    {
        if (AppShutdown.Stopping || _timer is null)
        {
            return;
        }
        // Covers the gap after a client switch and before its queued Attach runs: nothing is
        // counted for the old client.
        if (!ReferenceEquals(_client, AppState.Client))
        {
            _timer.Stop();
            return;
        }
        DateTimeOffset now = DateTimeOffset.Now;
        IReadOnlyList<CronJob> jobs = _store?.Jobs ?? [];
        if (_store?.IsShowing ?? false)
        {
            // Only Jobs clears "when seen" - noted here on the one path every change goes
            // through, rather than in each place the store's showing flag can flip.
            _history.MarkSeen(jobs, now);
        }
        // Seen marks apply only to the When Seen mode; the set is built fresh from the history on
        // every count.
        int attention = JobsBadge.Count(jobs, now, Clear, _history.Seen.ToHashSet());
        int working = _store?.WorkingCount ?? 0;
        _timer.Stop();
        if (JobsBadge.NextChange(jobs, now) is { } next)
        {
            // A change due in 3 minutes arms 180 s; one already past gives a negative span, raised
            // to 0.05 s; one weeks away is capped at a day, and that tick just recounts and
            // re-arms.
            _timer.Interval = TimeSpan.FromSeconds(Math.Clamp((next - now).TotalSeconds, 0.05, 86_400));
            _timer.Start();
        }

        // Only when a number actually changes: redrawing the badges for a tick that changed
        // nothing would be wasted work on every refresh.
        if (attention == _attention && working == _running)
        {
            return;
        }
        _attention = attention;
        _running = working;
        Places.InvalidateBadges();
    }
}
