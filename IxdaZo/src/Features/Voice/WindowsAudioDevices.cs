/*
 * Builds the playback and recording route lists from the WinMM device count and each device's
 * capability record. Devices whose query fails or whose name is blank are skipped. Outputs always
 * start with a synthetic "default" route that has both flags set, while inputs give those flags to
 * device 0. A route's kind is guessed from keywords in its name. Any exception during enumeration
 * is logged, and the routes collected so far are returned.
 */
using System.Runtime.InteropServices;
using Taltedex.Core.Voice;
using IxdaZo.Services;

namespace IxdaZo.Features.Voice;

internal static class WindowsAudioDevices
{
    public static IReadOnlyList<TalkAudioRoute> ListOutputs()
    {
        var routes = new List<TalkAudioRoute>
        {
            new("default", "System Default", TalkRouteKind.Default, true, true),
        };
        try
        {
            var count = WinMm.waveOutGetNumDevs();
            var size = (uint)Marshal.SizeOf<WinMm.WaveOutCapsW>();
            // Device ids run from 0 to count-1 and are reused in the route id, so device 2 becomes
            // "out-2".
            for (uint id = 0; id < count; id++)
            {
                if (WinMm.waveOutGetDevCapsW(id, out var caps, size) != WinMm.MmsysErrNoError) continue;
                var name = (caps.szPname ?? "").Trim();
                if (name.Length == 0) continue;
                routes.Add(new TalkAudioRoute($"out-{id}", name, GuessKind(name), false, false));
            }
        }
        catch (Exception ex)
        {
            AppLog.Note("voice", "waveOut enumeration failed: " + ex.GetType().Name);
        }

        return routes;
    }

    public static IReadOnlyList<TalkAudioRoute> ListInputs()
    {
        var routes = new List<TalkAudioRoute>();
        try
        {
            var count = WinMm.waveInGetNumDevs();
            var size = (uint)Marshal.SizeOf<WinMm.WaveInCapsW>();
            for (uint id = 0; id < count; id++)
            {
                if (WinMm.waveInGetDevCapsW(id, out var caps, size) != WinMm.MmsysErrNoError) continue;
                var name = (caps.szPname ?? "").Trim();
                if (name.Length == 0) continue;
                // Only input device 0 gets both flags set. With no input devices the list is
                // empty, unlike the output list.
                routes.Add(new TalkAudioRoute($"in-{id}", name, GuessKind(name), id == 0, id == 0));
            }
        }
        catch (Exception ex)
        {
            AppLog.Note("voice", "waveIn enumeration failed: " + ex.GetType().Name);
        }

        return routes;
    }

    /// <summary>
    /// The keyword groups are checked in a fixed order, so the first match wins. "USB Headset" is
    /// Headphones, not Usb, and a name matching nothing is Default.
    /// </summary>
    private static TalkRouteKind GuessKind(string name)
    {
        var n = name.ToLowerInvariant();
        if (n.Contains("bluetooth") || n.Contains("airpods") || n.Contains("buds") || n.Contains("hands-free")) return TalkRouteKind.Bluetooth;
        if (n.Contains("headphone") || n.Contains("headset") || n.Contains("earphone")) return TalkRouteKind.Headphones;
        if (n.Contains("usb")) return TalkRouteKind.Usb;
        return TalkRouteKind.Default;
    }
}
