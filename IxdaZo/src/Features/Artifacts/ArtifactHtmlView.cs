using Taltedex.Core.Artifacts;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using Windows.System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace IxdaZo.Features.Artifacts;

// An HTML file as its web page, with its text behind a switch. A small spinner
// shows while the page sets itself up. The page's size follows the view and
// the shared zoom level, and zooming scales the drawn page.
// taltedex-rules: function-size-limit=136
internal sealed class ArtifactHtmlView : ArtifactViewer
	{
	// Mode 0 is the page; another mode is the file's own text.
	private readonly string _preview;
	private readonly PagePreviewLife _life = new();
	private readonly Grid _page = new();
	private readonly Canvas _room = new();
	private readonly ScrollViewer _source;
	private readonly TextBlock _sourceText;
	private readonly StackPanel _loading = new() { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
	private readonly ProgressRing _spinner = new() { IsActive = true, Width = 28, Height = 28 };
	private WebView2? _web;
	private StackPanel? _failure;
	private Stopwatch _since = new();
	private bool _sourceRead;
	private IDisposable? _zoomWatch;

	public override bool HasModes => true;
	public PagePreviewPhase Phase => _life.Phase;
	public string? FailureReason => _life.Reason;

	/// <summary>
	/// PlaceWeb removes the transform at scale 1, so no transform reads as 1.
	/// </summary>
	public double DrawnScale => (_web?.RenderTransform as ScaleTransform)?.ScaleX ?? 1;

	public ArtifactHtmlView(string previewFile, string sourceText)
		{
		_preview = previewFile;
		// An empty text counts as not yet read, so the first switch to the source reads the file
		// itself.
		_sourceRead = sourceText.Length > 0;
		_sourceText = new TextBlock
			{
			Text = sourceText,
			FontFamily = Look.Mono,
			FontSize = 13,
			TextWrapping = TextWrapping.Wrap,
			IsTextSelectionEnabled = true
			};
		AutomationProperties.SetAutomationId(_sourceText, "artifact.text.source");
		_source = new ScrollViewer
			{
			Padding = new Thickness(24, 16, 24, 24),
			Visibility = Visibility.Collapsed,
			Content = _sourceText
			};
		_loading.Children.Add(_spinner);
		_loading.Visibility = Visibility.Collapsed;
		AutomationProperties.SetAutomationId(_loading, "artifact.page.loading");
		Children.Add(_page);
		Children.Add(_source);
		Children.Add(_loading);
		Loaded += (_, _) =>
			{
			StartZoomWatch();
			Act(_life.OnScreen(_web?.CoreWebView2 is not null));
			};
		_page.Children.Add(_room);
		// taltedex-rules: io-resource-disposal — runs only when the artifact window resizes
		_page.SizeChanged += (_, _) => PlaceWeb();
		AddZoomKeys();
		Unloaded += (_, _) =>
			{
			StopZoomWatch();
			// The phase is taken before OffScreen, which may change it; the spinner is hidden only
			// if a load was under way.
			var was = Phase;
			_life.OffScreen();
			if (was == PagePreviewPhase.Loading)
				{
				ShowLoading(false);
				}
			};
		}

	/// <summary>Closes the web view and stops watching the zoom level.
	/// Safe to call more than once.</summary>
	public void Close()
		{
		StopZoomWatch();
		_life.Close();
		ShowLoading(false);
		var gone = _web;
		if (gone is not null)
			{
			// _web is cleared before closing, so PlaceWeb and later starts no longer touch this
			// view.
			_web = null;
			_room.Children.Remove(gone);
			try { gone.Close(); } catch (Exception exception) { ArtifactActions.Log("page preview: closing its web view failed (" + exception.GetType().Name + ")"); }
			}
		}

	/// <summary>The page's own rendered text, up to its first 400 characters;
	/// nothing when it hasn't drawn or can't be read.</summary>
	public async Task<string?> PageTextAsync()
		{
		if (!_life.IsReady)
			{
			return null;
			}
		var web = _web?.CoreWebView2;
		if (web is null)
			{
			return null;
			}
		var script = await web.ExecuteScriptAsync("document.body ? document.body.innerText.slice(0, 400) : ''");
		try
			{
			// ExecuteScriptAsync returns the result as JSON, so a page text of hello arrives as
			// "hello" with quotes and is decoded here.
			return System.Text.Json.JsonSerializer.Deserialize<string>(script);
			}
		catch (System.Text.Json.JsonException)
			{
			return null;
			}
		}

	// taltedex-rules: io-resource-disposal — paired with StopZoomWatch on leaving and Close when the window closes
	private void StartZoomWatch()
		{
		// Once closed, a later Loaded must not start watching the zoom again.
		if (_life.Phase == PagePreviewPhase.Closed)
			{
			return;
			}
		// Loaded can fire again without Unloaded between, and this keeps watches from piling up.
		_zoomWatch?.Dispose();
		_zoomWatch = PageZoomShared.Level.Watch(_ => PlaceWeb());
		PlaceWeb();
		}

	private void StopZoomWatch()
		{
		_zoomWatch?.Dispose();
		_zoomWatch = null;
		}

	// The view is clipped to the page area; the web view's size and scale come
	// from the page area and the shared zoom level, so a zoom step scales the
	// drawn page instead of laying it out again.
	private void PlaceWeb()
		{
		_page.Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry
			{
			Rect = new Windows.Foundation.Rect(
					0,
					0,
					Math.Max(0, _page.ActualWidth),
					Math.Max(0, _page.ActualHeight))
			};
		if (_web is not { } web)
			{
			return;
			}
		var (width, height, scale) = PageZoomSteps.Place(
				_page.ActualWidth,
				_page.ActualHeight,
				PageZoomShared.Level.Percent);
		web.Width = width;
		web.Height = height;
		// A picture scaled by 1 is identical and redoes none of the work.
		web.RenderTransform = scale == 1 ? null : new ScaleTransform { ScaleX = scale, ScaleY = scale };
		}

	private void AddZoomKeys()
		{
		foreach (var (key, step) in PageZoomKeys.All)
			{
			var accel = new KeyboardAccelerator
				{
				Key = (VirtualKey)key,
				Modifiers = VirtualKeyModifiers.Control,
				ScopeOwner = this
				};
			accel.Invoked += (_, e) =>
				{
				// In the source view the keys are left alone; here they belong
				// to the page itself.
				if (Mode != 0)
					{
					return;
					}
				e.Handled = true;
				PageZoomShared.Level.Change(step);
				};
			KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
			KeyboardAccelerators.Add(accel);
			}
		}

	private void Act(PagePreviewDecision d)
		{
		switch (d.Step)
			{
			case PagePreviewStep.Start:
				StartAsync(d.Attempt);
				break;
			case PagePreviewStep.ShowPage:
				ShowLoading(false);
				IsReady = true;
				ArtifactActions.Log($"page preview: drawn ({_since.ElapsedMilliseconds} ms)");
				Notify();
				break;
			case PagePreviewStep.ShowFailure:
				ShowFailure(d.Reason ?? "The page didn’t load here. Its text is under Source.");
				break;
			case PagePreviewStep.Ignore:
				// A watch or event that outlived its attempt.
				ArtifactActions.Log("page preview: late work dropped (" + d.Reason + ")");
				break;
			}
		}

	private async Task StartAsync(int attempt)
		{
		_since = Stopwatch.StartNew();
		RemoveFailure();
		IsReady = false;
		// A retry always brings the view back to the page.
		Mode = 0;
		_source.Visibility = Visibility.Collapsed;
		// The previous web view leaves the tree before it is closed.
		var previous = _web;
		if (previous is not null)
			{
			_room.Children.Remove(previous);
			try { previous.Close(); } catch (Exception) { /* Already gone. */ }
			}
		var web = new WebView2();
		AutomationProperties.SetAutomationId(web, "artifact.page");
		_web = web;
		_room.Children.Add(web);
		PlaceWeb();
		_page.Visibility = Visibility.Visible;
		ShowLoading(true);
		Notify();
		// This is not awaited, so the start limit runs alongside EnsureAsync and can fail a start
		// that hangs.
		WatchStartAsync(attempt);
		try
			{
			// Starting the web view can hang; the start watch above then fails
			// the page instead of leaving it here.
			await Look.EnsureAsync(web);
			}
		catch (Exception exception)
			{
			var dropped = _life.Threw(attempt, exception.GetType().Name);
			if (dropped.Step == PagePreviewStep.ShowFailure)
				{
				ArtifactActions.Log("page preview failed: " + exception.GetType().Name);
				}
			Act(dropped);
			return;
			}
		ArtifactActions.Log($"page preview: web view ready ({_since.ElapsedMilliseconds} ms)");
		// A later attempt may have replaced _web during the await; passing false then lets the
		// life drop this one instead of wiring up a stale view.
		var started = _life.WebReady(attempt, _web == web && web.CoreWebView2 is not null);
		if (started.Step != PagePreviewStep.Watch)
			{
			Act(started);
			return;
			}
		WatchAsync(attempt);
		try
			{
			var core = web.CoreWebView2;
			// With the page's own zoom off, the only zoom is the shared level applied in PlaceWeb.
			core.Settings.IsZoomControlEnabled = false;
			Look.Guard(web, _preview);
			// Each handler keeps its own attempt number, so the life can drop events from a web
			// view that a retry has replaced.
			core.NavigationCompleted += (_, e) => Act(_life.NavigationDone(attempt, e.IsSuccess, e.WebErrorStatus.ToString()));
			// A render process that died without the navigation being cancelled
			// would otherwise look like a page that never arrives.
			// taltedex-rules: async-void-awaiter-stored
			core.ProcessFailed += (_, e) =>
				{
				ArtifactActions.Log($"page preview: its process went ({e.ProcessFailedKind})");
				Act(_life.ProcessGone(attempt));
				};
			core.Navigate(new Uri(_preview).AbsoluteUri);
			}
		catch (Exception exception)
			{
			var dropped = _life.Threw(attempt, exception.GetType().Name);
			if (dropped.Step == PagePreviewStep.ShowFailure)
				{
				ArtifactActions.Log("page preview failed: " + exception.GetType().Name);
				}
			Act(dropped);
			}
		}

	// taltedex-rules: async-void-awaiter-stored
	private async Task WatchStartAsync(int attempt)
		{
		// This fires even after a good start; the life decides from the attempt and phase whether
		// it still matters.
		await Task.Delay(PagePreviewLife.StartLimit);
		var decision = _life.StartTimedOut(attempt);
		if (decision.Step == PagePreviewStep.ShowFailure)
			{
			ArtifactActions.Log("page preview: its web view didn't start in time");
			}
		Act(decision);
		}

	// taltedex-rules: async-void-awaiter-stored
	private async Task WatchAsync(int attempt)
		{
		await Task.Delay(PagePreviewLife.DrawLimit);
		var decision = _life.TimedOut(attempt);
		if (decision.Step == PagePreviewStep.ShowFailure)
			{
			ArtifactActions.Log("page preview: didn't draw in time");
			}
		Act(decision);
		}

	private void ShowLoading(bool on)
		{
		_loading.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
		_spinner.IsActive = on;
		// The name is cleared when hidden, so assistive tools don't read out an old loading
		// message.
		AutomationProperties.SetName(_loading, on ? ArtifactPageWords.Loading(Title) : "");
		}

	private void ShowFailure(string reason)
		{
		ShowLoading(false);
		IsReady = false;
		// The web view is left in place; the next attempt or Close closes it.
		_page.Visibility = Visibility.Collapsed;
		RemoveFailure();
		_failure = Look.State("\uE9CE", "Couldn’t Open This File", reason,
			new ValueTuple<string, Action>("Try Again", () => Act(_life.Retry())),
			new ValueTuple<string, Action>("Show Source", () =>
				{
				SetMode(1);
				Notify();
				}));
		AutomationProperties.SetAutomationId(_failure, "artifact.page.failure");
		AutomationProperties.SetName(_failure, "Couldn’t Open This File " + reason);
		// Assertive makes screen readers announce the failure right away.
		AutomationProperties.SetLiveSetting(_failure, Microsoft.UI.Xaml.Automation.Peers.AutomationLiveSetting.Assertive);
		// A failure that arrives while the source is showing stays hidden until the page mode
		// returns.
		_failure.Visibility = Mode == 0 ? Visibility.Visible : Visibility.Collapsed;
		Children.Add(_failure);
		Notify();
		}

	private void RemoveFailure()
		{
		if (_failure is not null)
			{
			Children.Remove(_failure);
			}
		_failure = null;
		}

	public override void SetMode(int mode)
		{
		Mode = mode;
		var failed = _life.Phase == PagePreviewPhase.Failed;
		// A failed page stays hidden even in mode 0, with the failure panel in its place.
		_page.Visibility = mode == 0 && !failed ? Visibility.Visible : Visibility.Collapsed;
		if (_failure is not null)
			{
			_failure.Visibility = mode == 0 ? Visibility.Visible : Visibility.Collapsed;
			}
		_loading.Visibility = mode == 0 && _life.Phase == PagePreviewPhase.Loading ? Visibility.Visible : Visibility.Collapsed;
		_source.Visibility = mode == 1 ? Visibility.Visible : Visibility.Collapsed;
		if (mode == 1 && !_sourceRead)
			{
			ReadSourceAsync();
			}
		}

	// taltedex-rules: async-void-awaiter-stored
	private async Task ReadSourceAsync()
		{
		// This is set before the await, so switching to the source again during the read doesn't
		// start a second read.
		_sourceRead = true;
		try
			{
			var bytes = await File.ReadAllBytesAsync(_preview);
			// The whole file is read, but only its first 2,097,152 bytes (2 MiB) are shown.
			_sourceText.Text = Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 2 * 1024 * 1024));
			}
		catch (Exception exception)
			{
			ArtifactActions.Log("page source failed: " + exception.GetType().Name);
			_sourceText.Text = ArtifactFiles.FailureText(exception, false);
			}
		}
	}
