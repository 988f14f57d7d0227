using System;
using Microsoft.UI.Xaml;
using Taltedex.Core.Transcripts;

namespace IxdaZo.Features.Transcript;

/// Where a tapped link is allowed to go, so the scheme gate lives in one place.
public static class ChatLinks
{
    public static void Open(Uri url)
    {
        // Uri.Scheme is lowercased, so "HTTPS" passes too. Any other scheme is dropped without
        // notice.
        if (url.Scheme is not ("http" or "https" or "mailto")) return;
        // Never hand the shell a link aimed at this machine itself or one the core refuses; the
        // core decides which targets those are.
        if (LinkTargets.Target(url).Kind is LinkTargetKind.Loopback or LinkTargetKind.Refused) return;
        // The launch is not awaited; its result is discarded.
        _ = Windows.System.Launcher.LaunchUriAsync(url);
    }
}
