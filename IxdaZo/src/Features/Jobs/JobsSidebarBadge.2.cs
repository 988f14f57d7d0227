using Taltedex.Core;
using Taltedex.Core.Jobs;
using IxdaZo.Features.Settings;
using IxdaZo.Features.Transcript;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Linq;

namespace IxdaZo.Features.Jobs;

/// How the Jobs place earns its count: what it stops counting once the
/// person has seen it. The red number is for what still needs fixing; a
/// number that only climbs teaches nobody anything.
internal static class JobsSidebarBadge
{
	private const string PreferenceKey = "hqn.jobsBadgeClear";

	private static DispatcherQueue _ui;
	private static DispatcherQueueTimer _timer;
	private static JobsStore _store;
	private static TaltedexClient _client;

	/// What each job did the last time Jobs was opened here.
	private static JobsBadgeHistory _history = new(null);

	/// The count the badge shows.
	private static int _attention, _running;

	private sealed class BadgeSettings
	{
		public ComboBox picker;
		public TextBlock footer;

		internal void UpdateFooter()
		{
			footer.Text =
				"The red number on Jobs counts the jobs under Needs Attention: a failed run, a late run or an error. Paused jobs never count."
				+ (JobsSidebarBadge.Clear == JobsBadgeClear.WhenFixed
					? " When Fixed: a job counts until it runs without a problem, or you pause or delete it."
					: " When Seen: the number clears once you open Jobs, and a job counts again if it fails or runs late again.");
		}
		internal void OnPickerChanged(object sender, SelectionChangedEventArgs e)
		{
			// Only When Seen is stored. Clearing the key for When Fixed leaves it as the default,
			// because Clear reads anything other than "whenSeen" as When Fixed.
			FilePreferences.Shared.Set(PreferenceKey, picker.SelectedIndex == 1 ? "whenSeen" : null);
			UpdateFooter();
			JobsSidebarBadge.Update();
		}
	}

	private static void RegisterAppearance()
	{
		var place = Places.Get("jobs");
		place.Badge = Draw;
		place.BadgeAccessibility = () => JobsBadge.Accessibility(_running, _attention);
		SettingsHooks.Sidebar.Add(Settings);
	}

	/// The red number when a job needs attention, a small dot when the
	/// sidebar is folded, nothing when there is nothing to say.
	private static FrameworkElement Draw(bool folded)
	{
		var title = JobsBadge.Title(_attention);
		// A null title means nothing needs attention, so neither the number nor the folded dot is
		// drawn.
		if (title == null) return null;
		if (folded)
		{
			var dot = new Ellipse { Width = 7, Height = 7 };
			dot.Fill = JobsUi.Brush("AccentFillColorDefaultBrush");
			dot.HorizontalAlignment = HorizontalAlignment.Right;
			dot.VerticalAlignment = VerticalAlignment.Top;
			dot.Margin = new(0, -2, -3, 0);
			return dot;
		}
		return JobsUi.Text(title, 15, JobsUi.Secondary);
	}

	private static FrameworkElement Settings()
	{
		BadgeSettings cfg = new();
		cfg.picker = new ComboBox { HorizontalAlignment = HorizontalAlignment.Right };
		cfg.picker.Items.Add("When Fixed");
		cfg.picker.Items.Add("When Seen");
		cfg.picker.SelectedIndex = Clear == JobsBadgeClear.WhenSeen ? 1 : 0;
		AutomationProperties.SetName(cfg.picker, "Jobs Badge");
		AutomationProperties.SetAutomationId(cfg.picker, "settings.jobs-badge");
		cfg.footer = JobsUi.Text("", 12, JobsUi.Secondary, false, true);
		cfg.UpdateFooter();
		cfg.picker.SelectionChanged += cfg.OnPickerChanged;

		var row = new Grid { ColumnSpacing = 12 };
		row.ColumnDefinitions.Add(new ColumnDefinition());
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		row.Children.Add(JobsUi.Text("Jobs Badge", 14, null, false, true));
		Grid.SetColumn(cfg.picker, 1);
		row.Children.Add(cfg.picker);

		return new StackPanel { Spacing = 8, Children = { JobsUi.Card(row), cfg.footer } };
	}

	private static JobsBadgeClear Clear =>
		FilePreferences.Shared.Get(PreferenceKey) == "whenSeen" ? JobsBadgeClear.WhenSeen : JobsBadgeClear.WhenFixed;

	/// Unhooks the badge and stops its timer at quit. The store's own sink is
	/// released when the window that owns it closes; this one is ours and
	/// would keep counting jobs after the app had been told to shut down.
	internal static void StopTimerForQuit()
	{
		AppState.ClientChanged -= ClientChanged;
		if (_store != null) _store.Changed -= Changed;
		_store = null;
		_client = null;
		// Null the fields before stopping, so that a tick or a queued Attach or Update arriving
		// during quit finds _timer null and returns.
		var timer = _timer;
		_timer = null;
		_ui = null;
		if (timer == null) return;
		try
		{
			timer.Tick -= OnTick;
		}
		finally
		{
			// Stop runs even if unhooking throws; a timer left running would keep recomputing
			// after quit.
			timer.Stop();
		}
	}

	public static void Register()
	{
		// A second call is a no-op once the timer exists, so the badge is never hooked twice.
		if (AppShutdown.Stopping || _timer != null) return;
		_ui = DispatcherQueue.GetForCurrentThread();
		_timer = _ui.CreateTimer();
		// The timer fires once. Each Update re-arms it for the next moment the count can change.
		_timer.IsRepeating = false;
		_timer.Tick += OnTick;
		RegisterAppearance();
		AppState.ClientChanged += ClientChanged;
		if (AppState.Client is { } client) Attach(client);
	}

	private static void OnTick(DispatcherQueueTimer sender, object args) => Update();

	private static void ClientChanged(TaltedexClient client)
	{
		if (!AppShutdown.Stopping) _ui?.TryEnqueue(() => Attach(client));
	}

	private static void Attach(TaltedexClient client)
	{
		// The handler was posted before quit; running it after would rebuild
		// the store and its timer while the process is taking them down.
		if (AppShutdown.Stopping || _timer == null || client != AppState.Client) return;
		// Unhook the old store before swapping, or its changes would keep posting Updates.
		if (_store != null) _store.Changed -= Changed;
		// Any pending tick was armed for the previous client's jobs.
		_timer.Stop();
		_client = client;
		_store = client == null ? null : JobsServices.For(client);
		// Seen history is per account. With no client it has no disk cache behind it.
		_history = new(client == null ? null : new JobsDiskCache(JobsServices.CacheDirectory(client.AccountId)));
		if (_store != null)
		{
			_store.Changed += Changed;
			// The refresh is not awaited; its result arrives through Changed.
			_ = _store.RefreshAsync();
		}
		Update();
	}

	private static void Changed()
	{
		if (!AppShutdown.Stopping) _ui?.TryEnqueue(Update);
	}

	/// Recomputes the badge now, and once more at the soonest moment the
	/// answer can change on its own.
	private static void Update()
	{
		// A tick or a change that arrives after quit must not read the store
		// or arm the timer, both of which are being torn down.
		if (AppShutdown.Stopping || _timer == null) return;
		// The client switched but Attach has not run yet. Stop here and let Attach recompute
		// against the new store.
		if (_client != AppState.Client)
		{
			_timer.Stop();
			return;
		}
		var now = DateTimeOffset.Now;
		var jobs = _store?.Jobs ?? Array.Empty<CronJob>();
		// Jobs is on screen, so what it shows counts as seen.
		if (_store?.IsShowing == true) _history.MarkSeen(jobs, now);
		var seen = _history.Seen.ToHashSet();
		var attention = JobsBadge.Count(jobs, now, Clear, seen);
		var running = _store?.WorkingCount ?? 0;
		// Arm before the redraw: the draw is allowed to throw, and an unarmed
		// timer stays cancelled for the rest of the session.
		_timer.Stop();
		if (JobsBadge.NextChange(jobs, now) is { } wake)
		{
			// The interval is clamped to between 0.05 s and one day. A wake already past (for
			// example 2 s ago) ticks after 0.05 s instead of getting a zero or negative interval.
			// A wake three days out waits 86400 s, then recomputes.
			_timer.Interval = TimeSpan.FromSeconds(Math.Clamp((wake - now).TotalSeconds, 0.05, TimeSpan.FromDays(1).TotalSeconds));
			_timer.Start();
		}
		// Redraw only when a shown number changed.
		if (attention == _attention && running == _running) return;
		_attention = attention;
		_running = running;
		Places.InvalidateBadges();
	}
}
