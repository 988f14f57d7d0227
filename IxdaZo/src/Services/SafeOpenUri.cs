/*
 * Opening a web address in the default browser without its throws: an address that doesn't parse,
 * or a launch Windows refuses, becomes a log line naming where the request came from.
 */
using System;
using Windows.System;

namespace IxdaZo.Services;

public static class SafeOpenUri
{
    /// <summary>Opens an absolute http or https address; <paramref name="from"/> names the caller in the log.</summary>
    public static async void Try(string url, string from)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http"))
        {
            AppLog.Note("links", from + ": not a web address");
            return;
        }
        try
        {
            if (!await Launcher.LaunchUriAsync(uri)) AppLog.Note("links", from + ": Windows didn’t open it");
        }
        catch (Exception ex) { AppLog.Note("links", from + ": " + ex.GetType().Name); }
    }
}
