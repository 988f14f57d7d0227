using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage.Streams;
using Taltedex.Core.Settings;
using IxdaZo.Services;

namespace IxdaZo.Features.Settings;

/// <summary>
/// Plays the soft tone that tells the user a reply is ready.
/// One shared player, lazily created, and the WAV is synthesised off the UI
/// thread and reused while the same cue is asked for.
/// </summary>
internal static class CompletionCue
{
    /// <summary>The shared player, created on the first cue.</summary>
    static MediaPlayer? _player;
    /// <summary>The source the player reads the WAV through. Disposed only once the
    /// player has moved off it.</summary>
    static CueSource? _playing;
    /// <summary>The last synthesised tone, and the variant it was made for.</summary>
    static byte[]? _wav;
    /// <summary>
    /// Starts at -1 alongside a null _wav, so the first call always synthesises.
    /// </summary>
    static int _variant = -1;

    /// <summary>
    /// Sounds one cue so the user can try a tone by ear without a reply.
    /// </summary>
    /// <param name="id">Cue to sound.</param>
    public static void Preview(int id) => Play(id);

    /// <summary>Drops the shared player and its source when the app quits.</summary>
    internal static void StopForQuit()
    {
        // Both fields are cleared before anything is disposed, so later code never reaches a
        // disposed player or source through them.
        MediaPlayer? p = _player;
        CueSource? played = _playing;
        _player = null;
        _playing = null;
        _wav = null;
        try
        {
            // The player goes first so it has let go of the source before that source is disposed.
            p?.Dispose();
        }
        finally
        {
            // Inside finally so the source is still released if disposing the player throws.
            played?.Dispose();
        }
    }

    /// <summary>Sounds one cue on the shared player.</summary>
    /// <param name="id">Cue to sound.</param>
    public static void Play(int id) => _ = PlayAsync(id);

    internal static async Task PlayAsync(int id)
    {
        if (AppShutdown.Stopping)
        {
            return;
        }

        try
        {
            if (_wav is null || _variant != id)
            {
                _wav = await Task.Run(() => CompletionSoundSynth.Wav(id));
                // Quit may have begun during synthesis; returning here means no player is created
                // after StopForQuit has cleared it.
                if (AppShutdown.Stopping)
                {
                    return;
                }

                // Recorded only after the tone is in hand, so a throwing synth leaves the previous
                // tone and variant paired.
                _variant = id;
            }

            _player ??= new MediaPlayer
            {
                AudioCategory = MediaPlayerAudioCategory.SoundEffects,
            };
            CueSource source = new(_wav);
            try
            {
                _player.Source = source.Source;
            }
            catch
            {
                // This source never reached the player, so it is released here while the previous
                // one stays in use.
                source.Dispose();
                throw;
            }

            // The old source is disposed only after the player points at the new one.
            CueSource? gone = _playing;
            _playing = source;
            gone?.Dispose();
            _player.Play();
        }
        catch (Exception ex)
        {
            // Play does not await this task, so failures are logged here instead of thrown; only
            // the exception type is recorded.
            AppLog.Note("sound", "cue failed: " + ex.GetType().Name);
        }
    }

    /// <summary>A WAV the player reads through a stream, kept alive as long as
    /// the player is.</summary>
    sealed class CueSource : IDisposable
    {
        readonly IRandomAccessStream _stream;

        internal MediaSource Source { get; }

        internal CueSource(byte[] wav)
        {
            _stream = new MemoryStream(wav, writable: false).AsRandomAccessStream();
            try
            {
                Source = MediaSource.CreateFromStream(_stream, "audio/wav");
            }
            catch
            {
                _stream.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            try
            {
                Source.Dispose();
            }
            finally
            {
                _stream.Dispose();
            }
        }
    }
}
