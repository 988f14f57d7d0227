using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using IxdaZo.Services;

namespace IxdaZo.Features.Onboarding;

/// <summary>
/// What an introduction's buttons do to the machine. Every member is a seam: a test swaps in a
/// recording double, and Live is the only one that touches the clipboard or the default browser.
/// </summary>
public sealed class GuideActions
{
    /// <summary>
    /// The one instance whose members are the defaults below; a test builds its own with init to
    /// replace Copy or Open.
    /// </summary>
    public static readonly GuideActions Live = new();

    /// <summary>Puts text on the clipboard, where a terminal is waiting to be pasted into.</summary>
    public Func<string, bool> Copy { get; init; } = text =>
    {
        try
        {
            DataPackage package = new();
            package.SetText(text);
            Clipboard.SetContent(package);
            // Flush lets the copied text stay on the clipboard after the app exits, so a terminal
            // can still paste it.
            Clipboard.Flush();
            return true;
        }
        catch (Exception ex)                    // clipboard is briefly exclusive, or withheld
        {
            AppLog.Error("guide", ex);
            return false;
        }
    };

    /// <summary>
    /// Opens a web address in the default browser. Returns false when nothing answered the
    /// request, which is a fact a button can report rather than one it can swallow.
    /// </summary>
    public Func<Uri, Task<bool>> Open { get; init; } = async url =>
    {
        // A failing address returns false before the launcher is reached, so callers report it
        // like any other failed open.
        if (!Opens(url))
            return false;
        try
        {
            return await Launcher.LaunchUriAsync(url);
        }
        catch (Exception ex)
        {
            AppLog.Error("guide", ex);
            return false;
        }
    };

    /// <summary>
    /// Only web pages open from a guide: nothing here may launch a program (<c>file:</c>), hand
    /// off an installer (<c>ms-</c>), or slip a password into the address bar (<c>user@host</c>).
    /// </summary>
    public static bool Opens(Uri url) =>
        url.Scheme == Uri.UriSchemeHttps && url.UserInfo.Length == 0 && url.Host.Length > 0;
}
