using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Taltedex.Core.Voice;

/// <summary>Where one message's reading is, so its button is the right one. A reading that has started
/// but has nothing to hear yet is preparing rather than speaking.</summary>
public sealed record ReadAloudState(ReadAloudPhase Phase, string? MessageId)
{
    public static readonly ReadAloudState Idle = new(ReadAloudPhase.Idle, null);

    public static ReadAloudState Preparing(string id) => new(ReadAloudPhase.Preparing, id);
    public static ReadAloudState Speaking(string id) => new(ReadAloudPhase.Speaking, id);
}

public static class ReadAloudButtonWords
{
    public static string Label(this ReadAloudButton button) => button switch
    {
        ReadAloudButton.Speaking => "Stop reading",
        ReadAloudButton.Preparing => "Preparing audio",
        _ => "Read Aloud",
    };
}

/// <summary>A failure the voice reports; its message is what the person is shown.</summary>
public sealed class ReadAloudVoiceException(string reason) : Exception(reason);

/// <summary>Reads assistant replies aloud: one reading at a time, which a newer reading replaces.</summary>
public sealed class ReadAloudCenter
{
    private readonly object _lock = new();
    private Reading? _reading;

    public ReadAloudCenter(IReadAloudVoice voice)
    {
        Voice = voice;
        AnswerTimeout = DefaultAnswerTimeout;
        // Until set, every reading counts as reachable.
        Reachable = () => true;
    }

    /// <summary>Shown when the computer running the agent can't be reached.</summary>
    public static readonly string Unreachable =
        "The computer running Taltedex isn’t reachable right now. Try again when it reconnects.";

    public const string FailureTitle = "Couldn’t Read Aloud";
    public const string NothingToRead = "There’s nothing to read in this reply.";
    public const string NoAnswer = "The voice didn’t answer in time. Try again.";
    public static readonly TimeSpan DefaultAnswerTimeout = TimeSpan.FromSeconds(30);

    public IReadAloudVoice Voice { get; set; }

    /// <summary>How long the voice may be silent before we say so and stop.</summary>
    public TimeSpan AnswerTimeout { get; set; }

    /// <summary>Asked before each reading; nothing is read while it returns false.</summary>
    public Func<bool> Reachable { get; set; }

    /// <summary>Called with the reading's scope and the reason it failed.</summary>
    public Action<string, string>? OnFailure { get; set; }

    public int Started { get; private set; }

    public ReadAloudState State
    {
        get
        {
            lock (_lock) return _reading is { } reading
                ? reading.Audible ? ReadAloudState.Speaking(reading.MessageId) : ReadAloudState.Preparing(reading.MessageId)
                : ReadAloudState.Idle;
        }
    }

    /// <summary>Where the reading that is happening now started. Null when nothing is being read.</summary>
    public string? Scope { get { lock (_lock) return _reading?.Scope; } }

    public ReadAloudButton ButtonFor(string messageId)
    {
        var state = State;
        if (state.MessageId != messageId) return ReadAloudButton.Idle;
        // Any phase other than speaking for this message shows as preparing.
        return state.Phase != ReadAloudPhase.Speaking ? ReadAloudButton.Preparing : ReadAloudButton.Speaking;
    }

    public bool IsReading(string messageId) => State.MessageId == messageId;

    /// <summary>The same reply again asks for silence, so one button is an honest toggle.</summary>
    public void Toggle(string messageId, string markdown, string scope)
    {
        // Matches a preparing reading too, so pressing during preparation stops it.
        if (State.MessageId == messageId)
        {
            Stop();
            return;
        }
        Read(messageId, markdown, scope, auto: false);
    }

    public event Action? Changed;

    /// <summary>Moves the current reading in this scope from one message id to another, as the message an
    /// automatic reading is anchored to may change on a session refresh.</summary>
    public void Rebind(string scope, string oldId, string newId)
    {
        bool moved;
        lock (_lock)
        {
            // Moves only a reading in this scope still bound to oldId. The same id changes nothing
            // and publishes nothing.
            moved = _reading is { } r && r.Scope == scope && r.MessageId == oldId && oldId != newId;
            if (moved) _reading!.MessageId = newId;
        }
        if (moved) Publish();
    }

    public bool Read(string messageId, string markdown, string scope, bool auto)
    {
        var spoken = SpeechText.SanitizeForSpeech(markdown);
        // Automatic readings fail silently; only a reading the person started reports why.
        if (spoken.Length == 0) { if (!auto) OnFailure?.Invoke(scope, NothingToRead); return false; }
        if (!Reachable()) { if (!auto) OnFailure?.Invoke(scope, Unreachable); return false; }
        // The old reading ends without publishing. The Publish below already shows the new one, so
        // the button never flickers to idle.
        End(announce: false);
        var reading = new Reading(messageId, scope, auto, new CancellationTokenSource());
        lock (_lock) { _reading = reading; Started++; }
        var sentences = SpeechText.CutSentences(spoken, true, 24).Sentences;
        Watchdog(reading);
        _ = Run(reading, sentences);
        Publish();
        return true;
    }

    private async Task Run(Reading reading, IReadOnlyList<string> sentences)
    {
        string? failure = null;
        try
        {
            // The voice calls back when sound starts, which turns preparing into speaking.
            await Voice.SpeakAsync(sentences, () => Began(reading), reading.Cancel.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            failure = ex.Message ?? "";
        }
        lock (_lock)
        {
            // A reading already stopped or replaced leaves the current one alone and reports no
            // failure.
            if (!ReferenceEquals(_reading, reading)) return;
            _reading = null;
        }
        // Also ends the watchdog's wait.
        reading.Cancel.Cancel();
        Publish();
        if (failure is not null) OnFailure?.Invoke(reading.Scope, failure);
    }

    private void Began(Reading reading)
    {
        lock (_lock)
        {
            if (!ReferenceEquals(_reading, reading) || reading.Audible) return;
            reading.Audible = true;
        }
        Publish();
    }

    /// <summary>Stops a reading that has not become audible within the answer timeout, so a reading never
    /// stays preparing forever.</summary>
    private async Task Watchdog(Reading reading)
    {
        try { await Task.Delay(AnswerTimeout, reading.Cancel.Token); }
        catch (OperationCanceledException) { return; }
        // A reading that became audible, or is no longer current, is not timed out. Ending the
        // reading cancels the voice too, rather than leaving it talking to no one.
        if (End(announce: true, r => ReferenceEquals(r, reading) && !r.Audible))
            OnFailure?.Invoke(reading.Scope, NoAnswer);
    }

    public bool ReadingReplies { get { lock (_lock) return _reading is { Auto: true }; } }

    /// <summary>Stops an automatic reading in this scope; returns whether there was one.</summary>
    public bool StopReplies(string scope)
    {
        // Only an automatic reading started in this scope is stopped.
        return End(announce: true, r => r.Auto && r.Scope == scope);
    }

    public void Stop() => End(announce: true);

    /// <summary>Stops the reading if it started in this scope.</summary>
    public void Stop(string scope) => End(announce: true, r => r.Scope == scope);

    /// <summary>Ends the current reading, or only one that <paramref name="which"/> picks; returns whether one ended.</summary>
    private bool End(bool announce, Func<Reading, bool>? which = null)
    {
        Reading? reading;
        // Checked, taken and cleared under the lock, so only one caller cancels a given reading.
        lock (_lock)
        {
            if ((reading = _reading) is null || which?.Invoke(reading) == false) return false;
            _reading = null;
        }
        reading.Cancel.Cancel();
        if (announce) Publish();
        return true;
    }

    private void Publish() => Changed?.Invoke();

    private sealed class Reading(string messageId, string scope, bool auto, CancellationTokenSource cancel)
    {
        public string MessageId = messageId;
        public readonly string Scope = scope;
        public readonly bool Auto = auto;
        public readonly CancellationTokenSource Cancel = cancel;
        public bool Audible;
    }
}
