using Taltedex.Core.Voice;
using IxdaZo.Services;
using Windows.Media.Core;
using Windows.Media.Playback;

namespace IxdaZo.Features.Voice;

/// <summary>
/// Talk-mode replies: gateway TTS when wired, else the local read-aloud
/// voice; cooperative cancellation; per-chunk PCM through winMM waveOut.
/// </summary>
internal sealed class WindowsTalkSpeaker : ITalkSpeaker
{
    // Fallback read-aloud voice.
    private readonly WindowsReadAloudVoice _localVoice = new();

    // Gateway PCM chunks through winMM waveOut.
    private readonly WinMmWaveOutPlayer _pcmOut = new(24000, 1);

    /// <summary>
    /// Newest speak call's cancellation source: its token is raced by
    /// <see cref="PlayClipAsync"/>, so cancelling this — directly
    /// (stop/barge-in) or through the linked caller token — silences an
    /// in-flight playback.
    /// </summary>
    private CancellationTokenSource? _speakCts;

    /// <summary>
    /// The player behind the currently playing clip; <see cref="Stop"/>
    /// pauses it directly too.
    /// </summary>
    private MediaPlayer? _activePlayer;
    public bool IsSpeaking { get; private set; }

    public event Action<double>? LevelChanged;

    public async Task<TalkSpeechOutcome> SpeakAsync(
        string text,
        Func<string, CancellationToken, Task<SpeechClip>>? gatewaySpeak,
        CancellationToken ct = default)
    {
        // Stop cancels the previous call's token and pauses its player before this reply begins.
        Stop(); // interrupt semantics: a new reply replaces the old
        var clean = SpeechText.SanitizeForSpeech(text);
        // Empty speakable text returns Completed without setting IsSpeaking or raising levels.
        if (clean.Length == 0) return TalkSpeechOutcome.Completed;

        // Linked, so either the caller's token or Stop cancels this reply.
        _speakCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var mine = _speakCts;
        var token = mine.Token;

        IsSpeaking = true;
        try
        {
            // Gateway speech when the bridge is wired; any failure other
            // than cancellation falls through to the local voice below.
            if (gatewaySpeak is not null)
            {
                try
                {
                    // A cancellation during the gateway call returns Cancelled and does not fall
                    // back to the local voice.
                    var clip = await gatewaySpeak(clean, token);
                    await PlayClipAsync(clip, token);
                    return TalkSpeechOutcome.Completed;
                }
                catch (OperationCanceledException)
                {
                    return TalkSpeechOutcome.Cancelled;
                }
                catch (Exception ex)
                {
                    AppLog.Note("voice", "gateway TTS failed, falling back to local voice: " + ex.GetType().Name);
                    // Fall through to the local voice.
                }
            }

            var sentences = SpeechText.CutSentences(clean, true, 24).Sentences;
            // The local voice reports a fixed 0.65 level rather than a measured one.
            await _localVoice.SpeakAsync(sentences, () => LevelChanged?.Invoke(0.65), token);
            return TalkSpeechOutcome.Completed;
        }
        catch (OperationCanceledException)
        {
            return TalkSpeechOutcome.Cancelled;
        }
        catch (Exception ex)
        {
            AppLog.Note("voice", "talk speaker failed: " + ex.Message);
            return TalkSpeechOutcome.Failed;
        }
        finally
        {
            // Only the newest call clears the speaking state; a replaced call leaves it alone.
            if (ReferenceEquals(_speakCts, mine))
            {
                IsSpeaking = false;
                LevelChanged?.Invoke(0);
            }
        }
    }

    /// <summary>
    /// Whole-clip playback via WinRT MediaPlayer from a temporary file.
    /// </summary>
    private async Task PlayClipAsync(SpeechClip clip, CancellationToken ct)
    {
        // The extension comes from MIME substrings, checked in order. "audio/mp4" maps to m4a, and
        // anything unrecognised is treated as mp3.
        var ext = clip.Mime.Contains("wav", StringComparison.OrdinalIgnoreCase) ? "wav"
            : clip.Mime.Contains("ogg", StringComparison.OrdinalIgnoreCase) ? "ogg"
            : clip.Mime.Contains("mp4", StringComparison.OrdinalIgnoreCase) ||
              clip.Mime.Contains("m4a", StringComparison.OrdinalIgnoreCase) ? "m4a"
            : "mp3";
        var temp = Path.Combine(Path.GetTempPath(), $"taltedex-tts-{Guid.NewGuid():N}.{ext}");
        try
        {
            await File.WriteAllBytesAsync(temp, clip.Audio, ct);
        }
        catch
        {
            try { File.Delete(temp); }
            catch (Exception) { }
            throw;
        }

        var player = new MediaPlayer
        {
            AudioCategory = MediaPlayerAudioCategory.Speech,
            AutoPlay = false,
        };
        // Recorded so Stop can pause this player directly.
        _activePlayer = player;
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void ended(MediaPlayer p, object _) => done.TrySetResult();
        void failed(MediaPlayer p, MediaPlayerFailedEventArgs e) =>
            done.TrySetException(new InvalidOperationException(e.ErrorMessage));
        player.MediaEnded += ended;
        player.MediaFailed += failed;
        try
        {
            player.Source = MediaSource.CreateFromUri(new Uri(temp));
            player.Play();
            LevelChanged?.Invoke(0.7);
            // Cancellation completes the wait as cancelled, so the await throws
            // OperationCanceledException, which SpeakAsync maps to Cancelled.
            using (ct.Register(() => done.TrySetCanceled(ct)))
                await done.Task;
        }
        finally
        {
            player.MediaEnded -= ended;
            player.MediaFailed -= failed;
            player.Pause();
            player.Source = null;
            player.Dispose();
            // Cleared only if no newer clip has replaced it.
            if (ReferenceEquals(_activePlayer, player)) _activePlayer = null;
            // The temp file is deleted only after the player has released its source.
            try { File.Delete(temp); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Native TTS PCM16-LE mono 24 kHz segment — enqueues one gateway
    /// frame to the long-lived winMM waveOut output.
    /// </summary>
    public void PlayPcmChunk(ReadOnlySpan<byte> pcm24k)
    {
        if (pcm24k.IsEmpty) return;
        var bytes = pcm24k.ToArray();
        // An odd trailing byte is left out of the level: 4,801 bytes gives 2,400 samples. All
        // bytes are still written.
        var samples = new short[bytes.Length / 2];
        Buffer.BlockCopy(bytes, 0, samples, 0, samples.Length * 2);
        LevelChanged?.Invoke(TalkLevel.Level(TalkLevel.Rms(samples)));
        try
        {
            _pcmOut.Write(bytes);
        }
        catch (Exception) { /* best-effort per-chunk */ }
    }

    /// <summary>
    /// Flush submitted PCM once the final frame lands.
    /// </summary>
    public void FlushPcm()
    {
        _pcmOut.Flush();
        LevelChanged?.Invoke(0);
    }

    public void Stop()
    {
        // Cancel first so an in-flight PlayClipAsync is silenced right away.
        _speakCts?.Cancel();
        // A later SpeakAsync creates a fresh source, so the disposed one is never reused.
        _speakCts?.Dispose();
        _speakCts = null;

        var player = _activePlayer;
        if (player is not null)
        {
            try { player.Pause(); }
            catch (Exception) { /* already stopped */ }
        }

        // Stop also flushes the PCM output, so gateway chunks are covered as well as clips.
        _pcmOut.Flush();
        IsSpeaking = false;
        LevelChanged?.Invoke(0);
    }

    public void Dispose()
    {
        Stop();
        _pcmOut.Dispose();
    }
}
