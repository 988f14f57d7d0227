/*
 * Drives one screen viewer. It routes a ScreenSession's change, frame and notice callbacks into a
 * single Render pass, which rebuilds an immutable ScreenViewerState and hands it to the
 * IScreenViewerHost; the host only draws that state. Front-end events (lifecycle, network,
 * keyboard focus, visible size, gestures, bar and panel buttons) arrive as public methods. These
 * update private flags and then call Render, or the cheaper RenderBar and Emit, which patch one
 * part of the last state. Load must run before anything is drawn. Left marks the viewer gone,
 * which stops all rendering and frees the static Current slot. Timers from IScreenViewerTimers
 * hide pills and drive the fallback card's repeating refresh.
 */
using System.Globalization;

namespace Taltedex.Core.Screen;

/// The screen viewer's behaviour (Android contract §8.9). Owns nothing but itself,
/// the screen session's lifetime, the view's immediate state, and the two short timers;
/// every platform edge is an interface the front end implements.
public sealed class ScreenViewerController
{
    // One viewer per profile: reopening inside it resumes (contract §1.7). Weak, so the
    // OS taking the viewer away lets the next one through without a hard close.
    static System.WeakReference<ScreenViewerController>? _current;
    /// <summary>
    /// Null when no viewer was registered, when the registered one left, or when the weak
    /// reference's target was collected; Open reads this to refuse a second viewer.
    /// </summary>
    public static ScreenViewerController? Current =>
        _current != null && _current.TryGetTarget(out var c) ? c : null;

    readonly ScreenService _service;
    readonly IScreenViewerHost _host;
    readonly IScreenViewerTimers _timers;
    /// <summary>
    /// Clock used only for the paste deadline, so a test can supply its own time.
    /// </summary>
    readonly Func<DateTimeOffset> _now;

    // Public so the front end can label its own controls and announcements.
    public string Profile { get; }
    public string BotName { get; }
    public ScreenSession Session { get; }
    public ScreenStageState Stage { get; }
    public ScreenKeyInput KeyInput { get; }

    // The two leftovers (contract §8.9.5): Windows draws Taltedex Cloud's card here, and
    // repr:setup/repr:check belong to a front end, so their completions arrive as events.
    public Func<bool, Task<ScreenSetupError?>>? RequestSetup { get; set; }
    public Func<bool>? SetupRequested { get; set; }     // was setup shown, before this viewer?
    public Action? OpenCloudAgent { get; set; }         // Taltedex Cloud shows its card
    public Func<string, bool>? OwnsSession { get; set; } // sandbox:<name> for profile <name>?

    // The fallback card's "Screen » Compute: More…" row exists only in Taltedex Cloud; the
    // Windows card already carries it as the Overview row (contract §7.3).
    public bool FallbackWindowsCard { get; set; }

    /// <summary>
    /// Together with Phone, this feeds only the rotate-hint check in OfferRotateHint.
    /// </summary>
    public bool Portrait { get; set; }
    public bool Phone { get; set; }

    /// Test hooks (contract §8.9.25). The debug title is what lets two viewers be told apart.
    public int PillsShown { get; private set; }
    /// What the last pill said, and how it was shown (contract §10.4): the gesture teaching
    /// names its own id so a test can insist it stays a pill on every front end.
    public string LastPill { get; private set; } = "-";

    // Immediate state: the front ends present the results, never decide them (§8.9.4).
    HashSet<ScreenKeys.Modifier> _armed = new();
    bool _appActive = true;
    /// <summary>
    /// Starts as reachable; only NetworkChanged moves it, and only its false-to-true edge has an
    /// effect.
    /// </summary>
    bool _pathSatisfied = true;
    ScreenView _stageView = ScreenView.Fit;
    /// <summary>
    /// The last visible size, kept so a keyboard focus change can re-run the compact-typing
    /// decision without the front end resending it.
    /// </summary>
    ScreenSize _visible = ScreenSize.Zero;
    /// <summary>
    /// The last state sent to the host; RenderBar and Emit send patched copies of it, and Render
    /// replaces it whole.
    /// </summary>
    ScreenViewerState _state = new();
    public IReadOnlySet<ScreenKeys.Modifier> Armed => _armed;

    /// Opens the one viewer for a profile (contract §1.7). `configure` installs the
    /// front end's edges before anything runs.
    public static ScreenViewerController? Open(
        string profile, string name, ScreenService service, IScreenViewerHost host,
        IScreenViewerTimers timers, IScreenFrameTicks ticks,
        Action<ScreenViewerController>? configure = null,
        Func<DateTimeOffset>? now = null)
    {
        // While another viewer is still registered, the caller gets null rather than a second
        // controller; the existing one stays reachable through Current.
        if (Current != null) return null;
        var viewer = new ScreenViewerController(profile, name, service, host, timers, ticks, now);
        // configure runs before the viewer becomes Current and before any Load, so hooks such as
        // OpenCloudAgent or RequestSetup are already set when the first render reads them.
        configure?.Invoke(viewer);
        _current = new System.WeakReference<ScreenViewerController>(viewer);
        // Swift fires .selection here; Android has no presented haptic (contract §8.9.26).
        host.Haptic(ScreenHaptic.Selection);
        return viewer;
    }

    /// <summary>
    /// Builds the session and stage but subscribes to nothing; Load attaches the callbacks. Calling
    /// this constructor directly skips Open's single-viewer check and the Current registration.
    /// </summary>
    public ScreenViewerController(
        string profile, string name, ScreenService service, IScreenViewerHost host,
        IScreenViewerTimers timers, IScreenFrameTicks ticks,
        Func<DateTimeOffset>? now = null)
    {
        Profile = profile;
        // An empty name becomes a generic label, which then flows into Title and the panel texts,
        // giving for example "This bot’s Screen".
        BotName = name.Length == 0 ? "This bot" : name;
        _service = service;
        _host = host;
        _timers = timers;
        _now = now ?? (() => DateTimeOffset.Now);
        Session = service.Session(profile, name);
        Stage = new ScreenStageState(ticks, timers);
        // Created last, so ScreenKeyInput.For receives a controller whose Session and Stage are
        // already assigned.
        KeyInput = ScreenKeyInput.For(this);
    }

    public bool IsInControl => Session.Holding;
    public bool Gone => _gone;
    public ScreenViewerState State => _state;
    public string Title => BotName + "’s Screen";

    // ---- Lifecycle edges (contract §8.9.4) ------------------------------------------

    public void Load()
    {
        // The guard makes Load run once; a second call would otherwise rewire the handlers and
        // open the session again.
        if (_loaded) return;
        _loaded = true;

        // The handlers are installed before Session.Open, so no change, frame or notice that the
        // open produces goes unseen.
        Session.OnChange = Render;
        Session.OnFrame = (image, w, h) =>
        {
            // The first picture is worth a second draw on its own: the desk toolbar shows
            // nothing until there is a frame to measure against, and the first frame can
            // land after the first render (contract §8.9.4).
            var first = !Stage.HasPicture;
            Stage.Show(image, w, h);
            if (first) Render();
        };
        Session.OnNotice = Noticed;
        Stage.OnPointer = (mask, x, y) => { Session.SendPointer(mask, x, y); /* may drop mid-drag; the Up resends */ };

        // The first render comes before the session opens, so the host draws the current phase's
        // panel straight away.
        Render();
        Session.Open();
    }

    public void Appeared()
    {
        // Appearing is one of the inputs that make OnView true. The session is told at once, and
        // hardware keys are grabbed unless the text field or a sheet holds them.
        _appeared = true;
        OnViewChanged(immediately: true);
        TakeKeys();
    }

    public void NetworkChanged(bool satisfied)
    {
        if (_gone) return;
        // Only a false-to-true edge counts. Going offline and then reporting satisfied sends one
        // ResumeSignal; repeated satisfied reports send none.
        var resumed = satisfied && !_pathSatisfied;
        _pathSatisfied = satisfied;
        if (resumed) Session.ResumeSignal();
    }

    // Rule 8.9.7: the viewer neither closed nor slept, so it knows it was covered.
    bool OnView => _appeared && _appActive && !_sheetUp && !_gone;
    /// <summary>
    /// _gone is set only in Left and is never cleared, so a viewer that has left stays inert for
    /// good.
    /// </summary>
    bool _appeared, _covered, _sheetUp, _gone;

    public void AppChanged(bool active, bool background)
    {
        // Becoming inactive covers the stage and drops touches in flight. The keyboard is lowered
        // only when the app has also gone to the background, not for a brief inactivity.
        _appActive = active;
        if (!active)
        {
            _covered = true;
            Stage.Covered = true;
            Stage.DropTouches();
            if (background) _host.LowerKeyboard();
        }
        else
        {
            _covered = false;
            Stage.Covered = false;
        }
        // The session hears at once when the app becomes active or goes to the background; a
        // merely inactive app is reported without urgency.
        OnViewChanged(active || background);
        // Swift resumes a view covered by a sheet as well: the sheet is a presentation
        // layer the foreground flag cannot see (contract §8.9.4).
        if (active) Session.ResumeSignal();
    }

    void OnViewChanged(bool immediately)
    {
        // Passes the combined OnView flag; immediately lets the session choose between acting now
        // and deferring.
        Session.SetOnView(OnView, immediately);
        Render();
    }

    // ---- Rendering the state (contracts §8.9.9, §8.9.10) ----------------------------

    bool _loaded;
    bool _couldSendInput;
    bool _typing;
    bool _typingWanted;
    void Render()
    {
        // Nothing is drawn before Load or after Left, so the host never gets a state from an
        // unwired or departed viewer.
        if (!_loaded || _gone) return;
        var phase = Session.CurrentPhase;
        var live = phase is ScreenSession.Phase.Live;
        // Non-null only in a FallbackTo phase. It carries the fallback kind into RenderFallback
        // and also suppresses the subtitle below.
        ScreenSession.Fallback? floorStays = phase is ScreenSession.Phase.FallbackTo f ? f.Kind : null;
        var label = Session.Label;

        Stage.Control = Session.CanSendInput;
        // Only a picture that is already shown is dimmed while attaching; with no picture there is
        // nothing to dim.
        Stage.Dimmed = phase is ScreenSession.Phase.Attaching && Stage.HasPicture;
        // Edge detection: gaining the right to send input sets _typingWanted once, so the keyboard
        // comes up when control starts. ControlEnded, ControlTaken and Keyboard clear that wish.
        if (Session.CanSendInput != _couldSendInput)
        {
            _couldSendInput = Session.CanSendInput;
            if (_couldSendInput) _typingWanted = true;
        }
        // Without input rights the keyboard must go down. With them, it is raised only while
        // wanted, with the app active and no sheet over the view.
        if (!Session.CanSendInput)
        {
            if (_host.KeyboardFocused) _host.LowerKeyboard();
        }
        else if (_typingWanted && _appActive && !_sheetUp && !_host.KeyboardFocused)
        {
            _host.RaiseKeyboard();
        }
        // A paste that was read while input was blocked is sent here once input returns, provided
        // its eight-second deadline has not passed.
        FlushPaste();
        // Checked again because the flush calls into the session and the host; a viewer that left
        // in the meantime stops here.
        if (_gone) return;

        // PanelModel runs before the state is built because the Ended case may hide the
        // taken-control pill, and that hidden pill has to be in the state assembled below.
        var panel = PanelModel(phase);
        RenderFallback(floorStays);

        // The screen is kept awake only while live, on view and showing a picture; KeepAwake
        // forwards only the changes.
        var keepAwake = live && OnView && Stage.HasPicture;
        KeepAwake(keepAwake);
        // The rotate hint may set _pill without emitting; the state built next picks that pill up.
        if (live && Stage.HasPicture) OfferRotateHint();

        // The state is rebuilt from scratch, so anything RenderBar or Emit patched earlier is
        // recomputed from current values here.
        _state = new ScreenViewerState
        {
            Title = Title,
            Subtitle = floorStays == null && !_inCompact && label.Length > 0 ? label : null,
            StageLabel = label,
            StageHidden = !live && !(phase is ScreenSession.Phase.Attaching),
            StageDimmed = Stage.Dimmed,
            StageControl = Stage.Control,
            StageCovered = _covered,
            BarHidden = !live,
            Bar = BarModel(),
            Notes = NotesModel(phase),
            Panel = panel,
            Fallback = _fallback,
            FallbackShown = _fallbackShown,
            KeepAwake = _awake,
            Zoomable = live && Stage.HasPicture,
            InCompact = _inCompact,
            Pill = _pill,
        };
        _host.Render(_state);
    }

    /// <summary>
    /// The cheap path for bar-only changes: it swaps the Bar in the last state and resends it,
    /// without recomputing the panel, notes or fallback.
    /// </summary>
    void RenderBar()
    {
        if (!_loaded || _gone) return;
        _state = _state with { Bar = BarModel() };
        _host.Render(_state);
    }

    /// <summary>
    /// Held means this viewer's earlier hold is remembered but not active, so Take gets the resume
    /// wording. Fit lights up only when zoom exceeds 1 by more than a small tolerance; for example,
    /// 1.0005 still counts as fitted. The armed set is copied so that later toggles cannot alter a
    /// state already sent.
    /// </summary>
    ScreenBarModel BarModel() => new()
    {
        Caption = Session.Caption,
        Held = Session.Held != null && !Session.Holding,
        Take = Session.Holding ? null : ControlWords.TakeLabel(Session.Held != null),
        TakeEnabled = Session.CanTake,
        Give = Session.Holding || Session.Held != null,
        Force = Session.OtherHolds,
        Busy = Session.BusyWith,
        Fit = _stageView.Zoom > 1.001,
        Keyboard = Session.CanSendInput,
        Typing = _typing,
        Mac = Session.IsMac,
        Armed = new HashSet<ScreenKeys.Modifier>(_armed),
    };

    /// <summary>
    /// Notes appear only while live or attaching. The three Mac status lines carry true and the
    /// rest false. The enable-control offer needs a live Mac screen whose input is not known to be
    /// ready (an absent Mac status counts too) and no compact typing.
    /// </summary>
    ScreenNotesModel NotesModel(ScreenSession.Phase phase)
    {
        var lines = new List<ScreenNoteLine>();
        var enableControl = false;
        if (phase is ScreenSession.Phase.Live or ScreenSession.Phase.Attaching)
        {
            if (Session.Held != null && !Session.Holding)
                lines.Add(new("You were in control of this screen. Resume Control, or give it back to the bot.", "screen.note.held", false));
            if (Session.OtherHolds)
                lines.Add(new("Another viewer has control. End Their Control gives it back to the bot.", "screen.note.other", false));
            if (Session.IsMac && !_inCompact)
                lines.Add(new("This is the Mac’s own screen, shared by all bots on this Mac.", "screen.note.mac", false));
            if (Session.Mac is { } m)
            {
                if (!m.Control) lines.Add(new("Control needs setup on this Mac before clicks and typing can work.", "screen.note.control", true));
                if (m.Locked) lines.Add(new("The Mac is locked: clicks and typing are ignored until it is unlocked at the Mac.", "screen.note.locked", true));
                if (m.SecureInput) lines.Add(new("A password field has focus on the Mac, so macOS blocks typed text.", "screen.note.secure", true));
            }
            if (phase is ScreenSession.Phase.Live && Session.IsMac && Session.Mac?.InputReady != true && !_inCompact)
                enableControl = true;
        }
        return new ScreenNotesModel
        {
            Error = Session.ErrorLine is { } e ? ScreenWire.Plain(e) : null,
            Lines = lines,
            EnableControl = enableControl,
        };
    }

    ScreenPanelModel PanelModel(ScreenSession.Phase phase)
    {
        // Maps each phase to one panel. Every phase without a case, Live included, yields a hidden
        // panel.
        switch (phase)
        {
            case ScreenSession.Phase.Connecting:
                return new ScreenPanelModel { Id = "screen.connecting", Spinner = true, Body = "Connecting to the screen…" };
            case ScreenSession.Phase.NoAnswer na:
                return new ScreenPanelModel
                {
                    Id = "screen.no-answer",
                    Title = "Couldn’t Reach " + BotName + "’s Screen",
                    Body = (na.Message is { } m ? ScreenWire.Sentence(ScreenWire.Plain(m)) : "The screen’s status never arrived.")
                           + " Check that the computer running Taltedex is on and reachable, then try again.",
                    Primary = "Try Again",
                    PrimaryId = "screen.retry",
                };
            case ScreenSession.Phase.Missing:
                // With the cloud-agent hook installed, the missing add-on becomes an agent-size
                // card, and PanelPrimary routes its button to that hook instead of reopening.
                if (OpenCloudAgent != null)
                {
                    return new ScreenPanelModel
                    {
                        Id = "screen.cloud-missing",
                        Title = "Screen Isn’t Included",
                        Body = "Taltedex Cloud includes Screen on agents with 8 GB of memory or more. " + BotName + "’s agent is smaller, so it can’t be added there.",
                        Primary = "Agent Size…",
                        PrimaryId = "screen.cloud-agent",
                    };
                }
                // An empty install command is treated like no command, which removes both the code
                // block and the Copy button.
                var install = Session.Status?.InstallCommand is { Length: > 0 } c ? c : null;
                return new ScreenPanelModel
                {
                    Id = "screen.missing",
                    Title = "Screen Add-on Missing",
                    Body = "The computer running Taltedex needs a desktop add-on before " + BotName + " can have a screen. Whoever looks after it can run this there:",
                    Code = install,
                    Primary = "Check Again",
                    PrimaryId = "screen.check-again",
                    Secondary = install == null ? null : "Copy",
                    SecondaryId = "screen.copy",
                };
            case ScreenSession.Phase.Off:
                string? footnote = null;
                // A placement such as "terminal:dev" produces a footnote naming the "dev" sandbox;
                // any other placement adds no footnote.
                if (Session.Status?.Placement is { } placement && placement.StartsWith("terminal:", StringComparison.Ordinal))
                    footnote = "Screen runs inside the " + placement["terminal:".Length..] + " sandbox, with the terminal.";
                return new ScreenPanelModel
                {
                    Id = "screen.off",
                    Title = "Screen Is Off",
                    Body = "Start this bot’s desktop to watch what it does and take over when it needs you.",
                    Footnote = footnote,
                    Primary = "Start Screen",
                    PrimaryId = "screen.start",
                    Working = Session.BusyWith == ScreenSession.Busy.Start,
                };
            case ScreenSession.Phase.Attaching:
                return new ScreenPanelModel { Id = "screen.attaching", Spinner = true, Body = "Connecting to the screen…", OverPicture = true };
            case ScreenSession.Phase.Ended e:
                // An ended session makes the "taken" pill redundant. It is hidden without
                // emitting, because the Render that called here sends the whole state anyway.
                if (_pill is { Id: "screen.pill.taken", Shown: true }) HidePill(emit: false);
                return new ScreenPanelModel
                {
                    Id = "screen.ended",
                    Title = ScreenWire.Plain(e.Title),
                    Body = e.Detail != null ? ScreenWire.Plain(e.Detail) : "",
                    Primary = "Reconnect",
                    PrimaryId = "screen.reconnect",
                };
            default:
                return new ScreenPanelModel { Hidden = true };
        }
    }

    ScreenFallbackModel? _fallback;
    bool _fallbackShown;
    IDisposable? _refreshTimer;
    void RenderFallback(ScreenSession.Fallback? reason)
    {
        // With no fallback, an existing card is kept but marked invisible rather than dropped, and
        // refresh polling stops.
        if (reason == null)
        {
            if (_fallback != null) _fallback = _fallback with { Visible = false };
            _fallbackShown = false;
            StopRefresh();
            return;
        }
        // The card is rebuilt on every render from the fallback kind, the status blocker, whether
        // the cloud hook exists and whether the view is on screen.
        _fallback = new ScreenFallbackModel(reason.Value, Session.Status?.Blocker,
            OpenCloudAgent != null, OnView);
        _fallbackShown = true;
        // Polling runs only while on view and when the Windows card is not being drawn. A single
        // repeating timer is created: every 10 seconds when the service reports slow, otherwise
        // every 5.
        var refresh = OnView && !FallbackWindowsCard;
        if (refresh && _refreshTimer == null)
        {
            var every = TimeSpan.FromSeconds(_service.Slow() ? 10 : 5);
            _refreshTimer = _timers.Schedule(every, repeats: true, () => Session.Refresh());
        }
        else if (!refresh) StopRefresh();
    }
    public bool Refreshing => _refreshTimer != null;
    void StopRefresh()
    {
        // Disposing and nulling the timer lets a later RenderFallback start a fresh one, and
        // repeated calls do nothing more.
        _refreshTimer?.Dispose();
        _refreshTimer = null;
    }

    // ---- Setup (contract §8.9.5) ----------------------------------------------------

    public bool SetupRequestedBefore => SetupRequested?.Invoke() == true;

    public async Task<ScreenSetupError?> RequestSetupAsync(bool cardRequested, bool controlOnly)
    {
        // Without a RequestSetup hook the result is NotConnected. Otherwise the two flags merge,
        // so either one being true requests the card.
        if (RequestSetup == null) return new ScreenSetupError(ScreenSetupFailure.NotConnected);
        return await RequestSetup(cardRequested || controlOnly);
    }

    public async Task<string> CheckSetupAsync()
    {
        // The session is refreshed after the check whatever it returns, and the text is passed
        // through ScreenWire.Plain before it goes back.
        var result = await _service.CheckSetupAsync(Profile);
        Session.Refresh();
        return ScreenWire.Plain(result);
    }

    /// Presents the control setup sheet; the view counts as covered until it closes.
    public void EnableControl()
    {
        // No presented haptic on Android (contract §8.9.26).
        _sheetUp = true;
        // Marking the sheet as up first makes OnView false, reported without urgency. The close
        // callback clears the flag and reports at once, after which a render can raise the
        // keyboard again.
        OnViewChanged(immediately: false);
        _host.PresentControlSetup(() => { _sheetUp = false; OnViewChanged(immediately: true); });
    }

    // ---- Intents (contract §8.9.19) -------------------------------------------------

    public void Take() => Session.TakeOver();
    public void Give() { _host.Haptic(ScreenHaptic.Selection); Session.HandBack(); }
    public void Force() => Session.ForceHandBack();
    public void DismissError() => Session.DismissError();
    public void Fit()
    {
        // Only a change to the one view Android defines counts as touching it (§8.9.12).
        if (_inCompact) _touchedView = true;
        // A Fit during compact typing counts as touching the view, so leaving compact typing will
        // not restore the saved view over the user's choice.
        _stageView = ScreenView.Fit;
        _host.SetStageView(ScreenView.Fit, animated: true);
        RenderBar();
    }
    public void Keyboard()
    {
        // Works as a toggle. With focus, lowering the keyboard also clears the wish so Render will
        // not raise it again; without focus, the keyboard is raised only if input can be sent.
        if (_host.KeyboardFocused)
        {
            _typingWanted = false;
            _host.LowerKeyboard();
        }
        else if (Session.CanSendInput)
        {
            _typingWanted = true;
            _host.RaiseKeyboard();
        }
    }
    public void Key(ScreenKeys.Named key) => Press(ScreenKeys.Keysym(key), Array.Empty<ScreenKeys.Modifier>());
    public void Modifier(ScreenKeys.Modifier which)
    {
        _host.Haptic(ScreenHaptic.Selection);
        // Toggles the modifier: Remove returns false when it was not armed, and then it is added.
        if (!_armed.Remove(which)) _armed.Add(which);
        RenderBar();
    }
    public void KeyText(string text)
    {
        // Text typed without input rights is dropped. Otherwise the armed modifiers go with it
        // once and are then cleared.
        if (!Session.CanSendInput) return;
        Session.Type(text, _armed);
        ClearArmed();
    }
    public void KeyPress(uint keysym, IReadOnlyCollection<ScreenKeys.Modifier> mods) => Press(keysym, mods);
    public void Chord(string character, IReadOnlyCollection<ScreenKeys.Modifier> mods)
    {
        // Empty input is ignored. ConvertToUtf32 reads only the first code point, surrogate pairs
        // included; anything after it is ignored.
        if (character.Length == 0) return;
        // The desktop feeds shifted punctuation here rather than a pre-shifted digit, so
        // the named key stands in for the character (contract §8.9.15).
        Press(ScreenKeys.KeysymFor((uint)char.ConvertToUtf32(character, 0)), mods);
    }
    public void KeyboardFocusChanged(bool on)
    {
        _typing = on;
        // Focus decides compact typing, which can move the view, so it is re-evaluated with the
        // last visible size and tapped row before rendering.
        UpdateCompactTyping(_visible, _tappedRow);
        Render();
        if (!on)
        {
            // On the original KeyCapture the field surrendered first responder with the
            // keyboard (contract §7.1). The lost bridge has not resubscribed yet, so the
            // grab is deferred to a fresh turn.
            var sync = SynchronizationContext.Current;
            if (sync != null) sync.Post(_ => TakeKeys(), null);
            else TakeKeys();
        }
    }
    public void StageViewChanged(ScreenView view, bool committed)
    {
        _stageView = view;
        if (_inCompact) _touchedView = true; // Android's onZoom arm (contract §8.9.12)
        // A committed change always rerenders the bar. During a pinch, only crossing the fit
        // threshold does: zoom 1.2 to 1.4 sends nothing, while 1.0 to 1.2 moves the Fit highlight.
        if (committed) RenderBar();
        else if (_state.Bar.Fit != view.Zoom > 1.001) RenderBar(); // Android's Fit highlight moves with the pinch
    }

    // The three fallback cards' buttons (contract §8.9.10).
    public void PanelPrimary()
    {
        // Case order matters: the Missing case with the cloud hook must come before the plain
        // Missing case. Phases without a case, such as Live or Connecting, do nothing.
        switch (Session.CurrentPhase)
        {
            case ScreenSession.Phase.Missing when OpenCloudAgent != null:
                OpenCloudAgent();
                break;
            case ScreenSession.Phase.Missing:
            case ScreenSession.Phase.NoAnswer:
                Session.Open();
                break;
            case ScreenSession.Phase.Off:
                Session.Start();
                break;
            case ScreenSession.Phase.Ended:
                Session.Reconnect();
                break;
        }
    }
    public void PanelSecondary()
    {
        // Copies only under the same condition that makes the missing panel offer Copy: a Missing
        // phase with a non-empty install command.
        if (Session.CurrentPhase is ScreenSession.Phase.Missing && Session.Status?.InstallCommand is { Length: > 0 } command)
        {
            _host.CopyText(command);
            _host.Haptic(ScreenHaptic.Success);
            ShowPill("Copied", "screen.pill.copied", 2);
        }
    }

    // ---- Typing (contract §8.9.13) --------------------------------------------------

    void Press(uint keysym, IReadOnlyCollection<ScreenKeys.Modifier> extra)
    {
        // Armed modifiers and the extra ones merge into one set, so duplicates collapse. Arming is
        // cleared after sending, which makes modifiers one-shot.
        if (!Session.CanSendInput) return;
        Session.SendKeys(ScreenKeys.Chord(keysym, _armed.Union(extra).ToHashSet()));
        ClearArmed();
    }
    void ClearArmed()
    {
        // The set is replaced rather than cleared, so a set handed out earlier through Armed keeps
        // its contents. Returning early when it is already empty avoids a needless bar render.
        if (_armed.Count == 0) return;
        _armed = new HashSet<ScreenKeys.Modifier>();
        RenderBar();
    }

    bool _pasting;
    (string Text, DateTimeOffset Until)? _pendingPaste;
    /// The bar's Paste.
    public async Task Paste()
    {
        // _pasting blocks a second Paste while the clipboard read is outstanding; a read that
        // throws is treated as empty.
        if (!Session.CanSendInput || _pasting) return;
        _pasting = true;
        string? text;
        try { text = await _host.ReadClipboard(); }
        catch (Exception) { text = null; }
        _pasting = false;
        // The viewer may have left while the clipboard read was awaited.
        if (_gone) return;
        if (string.IsNullOrEmpty(text))
        {
            _host.Haptic(ScreenHaptic.Warning);
            ShowPill("There’s no text to paste.", "screen.pill.clipboard", 3);
            ClearArmed();
            return;
        }
        // The text waits for at most 8 seconds: if it is read at time t, any flush after t plus 8
        // seconds discards it instead of sending it.
        _pendingPaste = (text, _now().AddSeconds(8));
        FlushPaste();
    }
    void FlushPaste()
    {
        if (_pendingPaste is not { } pending) return;
        var (text, until) = pending;
        // Expiry is checked before input rights, so an expired paste is dropped even while input
        // is still blocked.
        if (_now() > until) { _pendingPaste = null; return; }
        // Input is still blocked, so the paste is kept for a later Render to try again.
        if (!Session.CanSendInput) return;
        _pendingPaste = null;
        Session.Paste(text);
        _host.Haptic(ScreenHaptic.Selection);
        ClearArmed();
    }
    public bool PastePending => _pendingPaste != null;

    // ---- Notices (contract §8.9.6) --------------------------------------------------

    void Noticed(ScreenSession.Notice notice)
    {
        // Every notice ends in a full Render, so the host sees its effects together.
        switch (notice)
        {
            case ScreenSession.Notice.ControlStarted:
                // The old counting toasts are gone (contract §7.4): one teaching nudge.
                _host.Haptic(ScreenHaptic.Light);
                _host.Announce("You are in control");
                ShowPill("Drag anywhere to move · A click clicks at the cursor · Hold the button then move to drag · Hold it to right-click",
                    "screen.hint.gestures", 8, announce: true); // a pill everywhere, Android included (contract §10.4)
                break;
            // Losing control clears the typing wish and any waiting paste, so neither acts when
            // control later returns, and removes the gesture hint if it is up.
            case ScreenSession.Notice.ControlEnded:
                _typingWanted = false;
                _pendingPaste = null;
                _host.LowerKeyboard();
                Stage.DropTouches();
                if (_pill?.Id == "screen.hint.gestures") HidePill();
                _host.Announce(Session.Caption);
                break;
            // A takeover resets input the same way as an ordinary end, and then explains the
            // change with a pill that is also announced.
            case ScreenSession.Notice.ControlTaken:
                _host.Haptic(ScreenHaptic.Warning);
                _typingWanted = false;
                _pendingPaste = null;
                _host.LowerKeyboard();
                Stage.DropTouches();
                ShowPill("Another viewer took control. Watching only.", "screen.pill.taken", 5, announce: true);
                break;
        }
        Render();
    }

    void OfferRotateHint()
    {
        // The seen flag is set on the first qualifying offer even when another pill blocks the
        // hint, so the hint is offered at most once for as long as the saved flag lasts.
        if (!ScreenViewMath.WantsRotateHint(_service.Holds.RotateHintSeen, Portrait, Phone)) return;
        _service.Holds.RotateHintSeen = true;
        if (_pill is { Shown: true }) return;
        // Shown without emitting, because the Render that called here builds the state with this
        // pill right afterwards.
        ShowPill("Turn your PC sideways for a larger screen", "screen.hint.rotate", 6, announce: true, emit: false);
    }

    // ---- Compact typing (contract §8.9.11) -------------------------------------------

    bool _inCompact;
    ScreenView? _savedView;
    bool _touchedView;
    double? _tappedRow;
    public void UpdateCompactTyping(ScreenSize visible, double? tappedRow = null)
    {
        _visible = visible;
        _tappedRow = tappedRow;
        // Before Load the inputs are only stored, so the first real decision uses the latest size
        // and row.
        if (!_loaded) return;
        var should = ScreenViewMath.CompactTyping(_typing, visible) && Session.CurrentPhase is ScreenSession.Phase.Live;
        // Acts only on entering or leaving compact typing; repeated calls in the same mode just
        // store the inputs.
        if (should == _inCompact) return;
        _inCompact = should;
        if (should)
        {
            // Entering saves the current view and resets the touched flag. A fill-width view, when
            // one can be computed from the visible size, the stage aspect and the tapped row,
            // replaces the current view.
            _savedView = _stageView;
            _touchedView = false;
            if (ScreenViewMath.FillWidthView(visible.Width, visible.Height, Stage.Aspect, tappedRow) is { } fill)
            {
                _stageView = fill;
                _host.SetStageView(fill, animated: true);
            }
        }
        else
        {
            // Leaving restores the saved view only if nothing touched the view in the meantime;
            // either way the saved view is dropped.
            if (!_touchedView && _savedView is { } saved)
            {
                _stageView = saved;
                _host.SetStageView(saved, animated: true);
            }
            _savedView = null;
        }
        Render();
    }

    // ---- Pills (contract §7.4) ------------------------------------------------------

    ScreenPill? _pill;
    IDisposable? _pillTimer;
    void ShowPill(string text, string id, double seconds, bool announce = false, bool emit = true)
    {
        PillsShown++;
        // Records the id and the text with spaces turned into underscores; for example,
        // "screen.pill.copied:Copied".
        LastPill = id + ":" + text.Replace(" ", "_", StringComparison.Ordinal);
        // A new pill replaces the old one together with its timer, so there is at most one pill
        // and one hide timer at a time.
        _pillTimer?.Dispose();
        _pill = new ScreenPill(text, id, true);
        if (announce) _host.Announce(text);
        _pillTimer = _timers.Schedule(TimeSpan.FromSeconds(seconds), repeats: false, () => HidePill());
        if (emit) Emit();
    }
    void HidePill(bool emit = true)
    {
        _pillTimer?.Dispose();
        _pillTimer = null;
        // Hiding keeps the pill but sets Shown to false, which lets checks on the last pill's id
        // still match.
        if (_pill is { } p) _pill = p with { Shown = false };
        if (emit) Emit();
    }
    void Emit()
    {
        // Like Render, this sends nothing before Load or after Left; it patches only the pill into
        // the last state.
        if (!_loaded || _gone) return;
        _state = _state with { Pill = _pill };
        _host.Render(_state);
    }

    // ---- Keep awake (contract §7.5) -------------------------------------------------

    bool _awake;
    void KeepAwake(bool on)
    {
        // Only changes reach the host, so repeated renders do not re-request the same wake state.
        if (on == _awake) return;
        _awake = on;
        _host.KeepAwake(on);
    }

    // ---- Zoom keys (contract §8.9.18) -----------------------------------------------

    public bool ZoomKeysActive => !_host.KeyboardFocused && Stage.HasPicture && Session.CurrentPhase is ScreenSession.Phase.Live;
    /// Reached from the activity's dispatch only while this viewer is the foreground
    /// screen, so the global keyboard window never swallows the keys (contract §7.5).
    public bool ZoomKey(string input)
    {
        // Returns false for an unknown key or while zoom keys are inactive, leaving the key for
        // the caller to handle.
        if (!ZoomKeysActive || ScreenZoomSteps.ForKey(input) is not { } step) return false;
        Zoom(step);
        return true;
    }
    public void Zoom(ScreenZoomStep step)
    {
        if (!Stage.HasPicture) return;
        if (_inCompact) _touchedView = true;
        // A step that has a factor zooms by that factor; a step without one fits the stage.
        if (ScreenZoomSteps.Factor(step) is { } f) _host.ZoomStage(f);
        else _host.FitStage();
    }

    void TakeKeys()
    {
        // Hardware key capture is skipped while the text field has focus or the sheet is up, and
        // after the viewer is gone.
        if (_gone || _host.KeyboardFocused || _sheetUp) return;
        _host.TakeKeys();
    }

    /// False while the sheet is up or the viewer is gone.
    public bool CanClose => !_sheetUp && !_gone;
    /// Android's Back, which the activity sends here before it finishes (contract §1.7).
    public void Escape()
    {
        // With the keyboard up, Back sends Escape to the remote screen instead of closing the
        // viewer.
        if (_host.KeyboardFocused) { Press(ScreenKeys.Keysym(ScreenKeys.Named.Escape), Array.Empty<ScreenKeys.Modifier>()); return; }
        Close();
    }
    public void Close()
    {
        _typingWanted = false;
        _pendingPaste = null;
        _host.LowerKeyboard();
        // Left does the teardown; Close adds lowering the keyboard beforehand and dismissing the
        // host view afterwards.
        Left();
        _host.Dismiss();
    }

    public void Left()
    {
        // Runs only on the first call; later calls return at once.
        if (_gone) return;
        _gone = true;
        _typingWanted = false;
        _pendingPaste = null;
        Stage.DropTouches(); // Stage.BackgroundDropsTouches has no change handler to lean on
        Session.Leave();
        _pillTimer?.Dispose(); _pillTimer = null;
        StopRefresh();
        // Render is disabled once the viewer is gone, so the hidden fallback card is pushed to the
        // host directly.
        if (_fallback != null) { _fallback = _fallback with { Visible = false }; _state = _state with { Fallback = _fallback }; _host.Render(_state); }
        KeepAwake(false);
        // Frees the single-viewer slot only when this controller is the one registered in it.
        if (ReferenceEquals(Current, this)) _current = null;
    }

    /// The two-line on-screen title (contract §8.9.25), built on every platform so its
    /// only reader, ui_test, finds it whichever app is under test.
    public string DebugSummary(bool landscape = false, double shotZoom = 0)
    {
        // Zoom, pan and shotZoom are formatted with the invariant culture; for example, zoom 1.5
        // reads zoom=1.50 in any locale.
        var p = Session.Pacing;
        return p.Summary
             + string.Create(CultureInfo.InvariantCulture, $" zoom={_stageView.Zoom:0.00} pan={_stageView.X:0},{_stageView.Y:0}"
             + $" pointer={Stage.PointerPixel.Item1},{Stage.PointerPixel.Item2}")
             + $" control={(Session.CanSendInput ? 1 : 0)} typing={(_typing ? 1 : 0)}"
             + $" compact={(_inCompact ? 1 : 0)} landscape={(landscape ? 1 : 0)}"
             + $" idle={(_awake ? 1 : 0)} backlog={Session.TypingBacklog} covered={(_covered ? 1 : 0)}"
             + $" shotZoom={shotZoom.ToString("0.00", CultureInfo.InvariantCulture)}"
             + $" pills={PillsShown} lastPill={LastPill}";
    }
}
