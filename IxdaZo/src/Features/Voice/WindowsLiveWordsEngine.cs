/*
 * Runs the Windows speech recognizer as a continuous session and keeps two strings: settled text
 * from final results and pending text from the latest hypothesis. Both are published through
 * Changed after each update. StartAsync resets the strings and starts the session, returning false
 * on any failure so the caller can use another source. FinishAsync stops the session and returns
 * the combined text, while Cancel discards it. The _running flag drops recognizer callbacks that
 * arrive once either teardown has begun.
 */
using Taltedex.Core.Voice;
using Windows.Foundation;
using Windows.Media.SpeechRecognition;

namespace IxdaZo.Features.Voice;

// Words Mode preview: Windows.Media.SpeechRecognition hears topic-style hypotheses
// while the user records. When it is unavailable, gateway STT is the fallback.
internal sealed class WindowsLiveWordsEngine : ILiveWordsListening
{
    SpeechRecognizer? _recognizer;
    string _settled = "";
    string _pending = "";
    bool _running;

    public LiveWordsSource Source => LiveWordsSource.Device;

    public bool IsAvailable
    {
        get
        {
            // Any exception from the platform query counts as unavailable.
            try { return SpeechRecognizer.SupportedTopicLanguages.Count > 0; }
            catch (Exception) { return false; }
        }
    }

    public event Action<LiveWordsText>? Changed;

    public async Task<bool> StartAsync(CancellationToken ct = default)
    {
        // Any earlier recognizer is released first, so a second start never leaves two sessions
        // writing to the same strings.
        Cancel();
        _settled = "";
        _pending = "";
        try
        {
            var rec = new SpeechRecognizer();
            await rec.CompileConstraintsAsync().AsTask(ct);
            rec.HypothesisGenerated += OnHypothesis;
            rec.ContinuousRecognitionSession.ResultGenerated += OnResult;
            await rec.ContinuousRecognitionSession.StartAsync().AsTask(ct);
            // The recognizer is stored only after its session has started.
            _recognizer = rec;
            _running = true;
            return true;
        }
        catch (Exception e)
        {
            IxdaZo.Services.AppLog.Note("voice", "Windows speech recognizer unavailable, using gateway STT fallback: " + e.GetType().Name);
            Cancel();
            return false;
        }
    }

    public void FeedPcm(ReadOnlySpan<short> pcm, int sampleRate)
    {
        // No-op: the native recognizer runs its own microphone pipeline.
    }

    public async Task<string> FinishAsync(CancellationToken ct = default)
    {
        // Results that arrive while the session stops are ignored, since the flag is cleared and
        // the handlers are removed before StopAsync.
        _running = false;
        var rec = _recognizer;
        if (rec != null)
        {
            _recognizer = null;
            rec.HypothesisGenerated -= OnHypothesis;
            rec.ContinuousRecognitionSession.ResultGenerated -= OnResult;
            try { await rec.ContinuousRecognitionSession.StopAsync().AsTask(ct); }
            catch (Exception) { }
            rec.Dispose();
        }
        // The returned text includes the pending hypothesis that no final result has confirmed.
        // Unlike Cancel, this leaves both strings as they were.
        return new LiveWordsText(_settled, _pending).Text;
    }

    public void Cancel()
    {
        _running = false;
        var rec = _recognizer;
        if (rec != null)
        {
            _recognizer = null;
            rec.HypothesisGenerated -= OnHypothesis;
            rec.ContinuousRecognitionSession.ResultGenerated -= OnResult;
            // The cancel call is started but not awaited, and the recognizer is disposed straight
            // after it.
            try { rec.ContinuousRecognitionSession.CancelAsync(); }
            catch (Exception) { }
            rec.Dispose();
        }
        _settled = "";
        _pending = "";
    }

    void OnHypothesis(SpeechRecognizer sender, SpeechRecognitionHypothesisGeneratedEventArgs args)
    {
        if (!_running) return;
        // Each hypothesis replaces the previous pending text instead of adding to it.
        _pending = args.Hypothesis?.Text ?? "";
        Changed?.Invoke(new LiveWordsText(_settled, _pending));
    }

    void OnResult(SpeechContinuousRecognitionSession sender, SpeechContinuousRecognitionResultGeneratedEventArgs args)
    {
        if (!_running) return;
        var text = args.Result?.Text?.Trim() ?? "";
        // Empty results leave both strings unchanged. A non-empty result is merged into the
        // settled text and clears the pending hypothesis.
        if (text.Length > 0)
        {
            _settled = GatewayWordsWire.Merge(_settled, text);
            _pending = "";
            Changed?.Invoke(new LiveWordsText(_settled, _pending));
        }
    }
}
