/*
 * Speaks a list of sentences one at a time. Each sentence is synthesized to a stream, loaded into
 * one shared MediaPlayer and awaited until it ends, fails or is cancelled, and only then does the
 * next begin. The started callback fires once, right after the first sentence starts playing. Once
 * the player exists, it is paused, emptied and disposed on every exit, including errors and
 * cancellation.
 */
using IxdaZo.Services;
using Taltedex.Core.Voice;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Windows.Media.Playback;
using Windows.Media.SpeechSynthesis;

namespace IxdaZo.Features.Voice;

/// <summary>Reads sentences aloud with WinRT <see cref="SpeechSynthesizer"/> on the current voice. Plays the voice's own <see cref="SpeechSynthesisStream"/>, not a hand-written WAV container.</summary>
internal sealed class WindowsReadAloudVoice : IReadAloudVoice
{
    public async Task SpeakAsync(IReadOnlyList<string> sentences, Action started, CancellationToken cancel)
    {
        if (SpeechSynthesizer.AllVoices.Count == 0)
            throw new ReadAloudVoiceException("There’s no voice on this PC to read with.");

        using var synthesizer = new SpeechSynthesizer();
        var player = new MediaPlayer { AudioCategory = MediaPlayerAudioCategory.Speech, AutoPlay = false };
        try
        {
            var first = true;
            foreach (var sentence in sentences)
            {
                cancel.ThrowIfCancellationRequested();
                using var stream = await synthesizer.SynthesizeTextToStreamAsync(sentence).AsTask(cancel);

                // RunContinuationsAsynchronously stops the loop from resuming inline on the
                // MediaPlayer event thread that completes this source.
                var ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                void OnEnded(MediaPlayer _, object __) => ended.TrySetResult();
                void OnFailed(MediaPlayer _, MediaPlayerFailedEventArgs e) => ended.TrySetException(new ReadAloudVoiceException(e.ErrorMessage));
                // Handlers are attached per sentence and removed in the finally block. Otherwise
                // events from a later sentence would reach an earlier sentence's completed source.
                player.MediaEnded += OnEnded;
                player.MediaFailed += OnFailed;
                try
                {
                    player.Source = Windows.Media.Core.MediaSource.CreateFromStream(stream, stream.ContentType);
                    player.Play();
                    if (first)
                    {
                        first = false;
                        started();
                    }
                    // Cancelling completes the wait as cancelled, which throws out of the loop
                    // into the outer finally that silences the player.
                    using (cancel.Register(() => ended.TrySetCanceled(cancel))) await ended.Task;
                }
                finally
                {
                    player.MediaEnded -= OnEnded;
                    player.MediaFailed -= OnFailed;
                }
            }
        }
        finally
        {
            // Silence must be immediate: stop before releasing, or the in-flight sentence keeps talking.
            player.Pause();
            player.Source = null;
            player.Dispose();
        }
    }
}
