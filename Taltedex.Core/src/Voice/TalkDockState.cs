using System.Collections.Generic;

namespace Taltedex.Core.Voice;

/// <summary>
/// Pure derivation of the talk dock / away pill presentation from talk state.
/// </summary>
public static class TalkDockState
{
    public static TalkDockVisual Visual(TalkStatus status) => status switch
    {
        TalkStatus.Listening or TalkStatus.Speaking => TalkDockVisual.Bars,
        TalkStatus.Starting or TalkStatus.Thinking or TalkStatus.Waiting => TalkDockVisual.Dots,
        TalkStatus.Transcribing => TalkDockVisual.Spinner,
        TalkStatus.Muted or TalkStatus.Paused or TalkStatus.Stopped => TalkDockVisual.Muted,
        TalkStatus.Idle => TalkDockVisual.Bars,
        _ => TalkDockVisual.Bars,
    };

    /// <summary>
    /// One-line status the dock and away pill show for a conversational state.
    /// </summary>
    public static string StatusLine(TalkStatus status, bool silenceHint = false, bool heardSpeech = false, TalkEngine engine = TalkEngine.Classic)
    {
        switch (status)
        {
            case TalkStatus.Starting:
                return TalkEngineInfo.IsLive(engine)
                    ? $"Connecting {TalkEngineInfo.Label(engine)}…"
                    : "Starting voice chat…";
            case TalkStatus.Listening:
                // Heard speech takes precedence over the silence hint.
                if (heardSpeech) return "Hearing you…";
                return silenceHint
                    ? "Still listening — click End when done"
                    : "Listening…";
            case TalkStatus.Transcribing:
                return "Transcribing…";
            case TalkStatus.Thinking:
                return "Thinking…";
            case TalkStatus.Waiting:
                return "Waiting for your reply…";
            case TalkStatus.Speaking:
                return "Speaking…";
            case TalkStatus.Muted:
                return "Muted";
            case TalkStatus.Paused:
                return "Paused";
            case TalkStatus.Stopped:
                return "Voice chat stopped";
            default:
                return "";
        }
    }

    /// <summary>
    /// Derive the Voice-engine control state for the active dock phase. Pure —
    /// the shell only renders it and forwards clicks.
    /// </summary>
    public static TalkBarControls Controls(TalkStatus status, bool speakReplies, bool heardSpeech,
        bool hasOutputRoutes = true)
    {
        bool muted = status == TalkStatus.Muted;
        TalkDockCenter center = status switch
        {
            TalkStatus.Listening when heardSpeech => TalkDockCenter.SendNow,
            TalkStatus.Speaking => TalkDockCenter.Interrupt,
            TalkStatus.Transcribing or TalkStatus.Thinking => TalkDockCenter.Stop,
            TalkStatus.Muted => TalkDockCenter.Unmute,
            _ => TalkDockCenter.None,
        };
        // Muted stays in this set so the mute toggle can undo itself; Starting, Transcribing,
        // Paused and Stopped cannot mute.
        bool canMute = status is TalkStatus.Listening or TalkStatus.Thinking or TalkStatus.Waiting
            or TalkStatus.Speaking or TalkStatus.Muted;
        return new TalkBarControls(hasOutputRoutes, speakReplies, canMute, muted,
            center, center != TalkDockCenter.None, status != TalkStatus.Idle);
    }

    /// <summary>
    /// Build the dock snapshot for the current state. <paramref name="notice"/> is
    /// the shell's in-dock notice; it takes over the bar when paused, stopped or idle.
    /// <paramref name="activeRoute"/> is the output route actually in use.
    /// </summary>
    public static TalkDockSnapshot Build(TalkStatus status, string botName, TalkEngine engine,
        double elapsedSeconds, LiveWordsText liveWords,
        bool speakReplies, bool heardSpeech, bool silenceHint, TalkNotice notice,
        TalkAudioRoute activeRoute)
    {
        // Idle with no notice yields an empty snapshot with phase None and every control off, so
        // nothing is rendered.
        if (status == TalkStatus.Idle && notice == null)
            return new TalkDockSnapshot(TalkDockPhase.None, TalkStatus.Idle, TalkDockVisual.Bars, "", "", "", false,
                LiveWordsText.Empty, new TalkBarControls(false, false, false, false, TalkDockCenter.None, false, false),
                null, null, activeRoute);

        // Paused and Stopped always take over the bar, and Idle does so only when a notice exists;
        // any other status keeps the active bar and shows the notice inline.
        bool takeover = status is TalkStatus.Paused or TalkStatus.Stopped
            || (status == TalkStatus.Idle && notice != null);
        TalkDockPhase phase = takeover ? TalkDockPhase.Notice : TalkDockPhase.Live;

        var visual = Visual(status);
        string line = StatusLine(status, silenceHint, heardSpeech, engine);
        string time = TalkClock.Elapsed(elapsedSeconds);
        string bot = TalkEngineInfo.IsLive(engine)
            ? $"{botName} · {TalkEngineInfo.Label(engine)}"
            : botName;
        var controls = Controls(status, speakReplies, heardSpeech, hasOutputRoutes: true);
        // The timer ticks in every status except Idle and Starting.
        bool tickParked = status != TalkStatus.Idle && status != TalkStatus.Starting;

        // A notice fills exactly one slot: the takeover slot in takeover phase, otherwise the
        // inline slot, and the other slot is null.
        return new TalkDockSnapshot(phase, status, visual, line, bot, time, tickParked, liveWords,
            controls,
            takeover ? notice : null, takeover ? null : notice, activeRoute);
    }

    /// <summary>
    /// Away pill content: "Botname · Listening" while a session is active,
    /// "Botname · Paused" when muted or paused, and a terminal stop line when the
    /// session has stopped or the notice is fatal. <paramref name="chatScope"/> is
    /// passed through to the pill unchanged.
    /// </summary>
    public static TalkAwayPillContent AwayPill(bool visible, TalkStatus status, string chatScope,
        string botName, double elapsedSeconds, TalkNotice notice)
    {
        if (!visible || (status == TalkStatus.Idle && notice == null))
            return new TalkAwayPillContent(false, "", "", "", TalkDockVisual.Bars, false, false, chatScope, botName);

        bool paused = status is TalkStatus.Muted or TalkStatus.Paused;
        // A fatal notice makes the pill terminal even while the status is active, and terminal
        // wins over paused for the headline.
        bool terminal = status == TalkStatus.Stopped || (notice?.Fatal ?? false);
        string headline = terminal
            ? (notice?.Title ?? "Voice chat stopped")
            : $"{botName} · {(paused ? "Paused" : StatusLine(status))}";
        string detail = terminal
            ? (notice?.Message ?? "Click to return")
            : "Click to return to voice chat";
        return new TalkAwayPillContent(true, headline, detail, TalkClock.Elapsed(elapsedSeconds),
            Visual(status), paused, terminal, chatScope, botName);
    }

    /// <summary>
    /// The notice's copyable text: title, message, optional detail, and the
    /// recent event summary when available.
    /// </summary>
    public static string CopyText(TalkNotice notice, VoiceEvents events = null)
    {
        if (notice == null) return "";
        // Title and message are always the first two lines, while detail and events are added only
        // when not blank, e.g. "Title\nMessage\nDetail".
        var parts = new List<string> { notice.Title, notice.Message };
        if (!string.IsNullOrWhiteSpace(notice.Detail)) parts.Add(notice.Detail);
        if (!string.IsNullOrWhiteSpace(events?.Text)) parts.Add(events.Text);
        return string.Join("\n", parts);
    }

    /// <summary>Short route name for the caption/toast copy ("Speaker", "MacBook Air").</summary>
    public static string RouteLabel(TalkAudioRoute route) =>
        route != null ? route.Name : "Speaker";
}
