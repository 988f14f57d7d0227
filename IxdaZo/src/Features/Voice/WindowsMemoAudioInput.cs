using Taltedex.Core.Voice;
using IxdaZo.Services;
using Microsoft.UI;
using Microsoft.UI.Windowing;

namespace IxdaZo.Features.Voice;

/// <summary>
/// Memo microphone input that saves WAV takes. Permission reports whether any WinMM input
/// device is present; if the device count cannot be read, it is treated as granted.
/// </summary>
public sealed class WindowsMemoAudioInput : IMemoAudioInput, IMemoAudioFormat
{
    public string Mime => "audio/wav";

    public string Extension => "wav";

    public MemoMicPermission Permission
    {
        get
        {
            try
            {
                // Only whether an input device exists is checked.
                return WinMm.waveInGetNumDevs() > 0
                    ? MemoMicPermission.Granted
                    : MemoMicPermission.Denied;
            }
            catch (Exception)
            {
                // A failed count read is treated as granted, so recording is still attempted.
                return MemoMicPermission.Granted;
            }
        }
    }

    public Task<bool> RequestPermissionAsync()
    {
        // Nothing is prompted. The result only mirrors Permission.
        return Task.FromResult(Permission == MemoMicPermission.Granted);
    }

    public IMemoAudioTake Create(string file) => new WindowsMemoAudioTake(file);
}
