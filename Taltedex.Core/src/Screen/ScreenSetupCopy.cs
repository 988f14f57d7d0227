/*
 * Holds the fixed wording of the screen-setup card and chooses the heading and button labels from
 * a few flags. Heading and Primary branch on controlOnly, requested and working. Points lists
 * three notes, each led by a symbol. ScreenSetupCardLook bundles the resolved strings with
 * visibility flags for a view to render.
 */
namespace Taltedex.Core.Screen;

/// <summary>The words of the setup card.</summary>
public static class ScreenSetupCopy
{
    public static string Heading(bool controlOnly) =>
        controlOnly ? "Enable Screen Control" : "Set Up Viewing and Control";

    /// <summary>
    /// Working takes precedence over every other flag, then requested, then controlOnly. For
    /// example, working false, requested true and controlOnly true gives "Continue with Taltedex".
    /// </summary>
    public static string Primary(bool requested, bool controlOnly, bool working) =>
        working ? Opening :
        requested ? "Continue with Taltedex" :
        controlOnly ? "Enable Control with Taltedex" : "Set Up with Taltedex";

    public static string Check(bool working) => working ? "Checking…" : "Check Setup";

    public const string How =
        "Taltedex will install the helper, enable viewing and control, and check both permissions in one setup. Follow its progress in your bot’s chat.";
    public const string Shares =
        "This shares your Mac’s entire screen and enables pointer and keyboard control for people with Screen access on your gateway. Approve Screen Recording to view, and Accessibility to click and type, on the Mac when prompted.";
    public const string Update =
        "Taltedex will also check whether your gateway needs an update.";
    public const string Requested =
        "Setup was requested in your bot’s chat. Taltedex will report any permissions or requirements that still need attention.";
    public const string Windows =
        "Live screen sharing isn’t available on Windows yet. Your bot’s latest screenshots will appear here.";
    public const string Opening = "Opening setup…";

    /// <param name="Lead">The bold opening clause.</param>
    /// <param name="Rest">The rest of the point, which begins with a space.</param>
    public sealed record Point(string Symbol, string Lead, string Rest, bool Warning = false);

    /// <summary>
    /// Only the third point, which says the whole screen is shared, sets Warning. A view can
    /// therefore style it apart from the other two.
    /// </summary>
    public static readonly IReadOnlyList<Point> Points =
    [
        new("arrow.down.circle", "Taltedex installs a small helper", " on your Mac and reports its progress in your bot’s chat."),
        new("checkmark.circle", "Your Mac asks you to approve", " Screen Recording to view, and Accessibility to click and type."),
        new("exclamationmark.triangle.fill", "Your whole screen is shared,", " with pointer and keyboard control, with people who have Screen access on your gateway.", true),
    ];
}

/// <summary>
/// Each text field is paired with a Shown flag, so a part can be hidden while its string stays set.
/// </summary>
public sealed record ScreenSetupCardLook(
    string Heading, bool HeadingShown,
    bool WindowsNoteShown,
    bool PointsShown,
    bool ButtonsShown, bool UpdateShown,
    string Message, bool MessageShown,
    string Error, bool ErrorShown,
    string Primary, string Check, bool Enabled,
    string AutomationId);
