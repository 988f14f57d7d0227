/*
 * Builds the chat request that asks the bot to install and verify Mac screen sharing. It also
 * defines the error raised when starting that setup fails. Message joins the fixed instruction
 * paragraphs with the installer source reference, its SHA-256 and, when given, the helper's path
 * inside the bundle. ScreenSetupError maps each ScreenSetupFailure to user-facing words. It
 * compares by failure and by the said text, so two errors with the same cause count as equal.
 */
namespace Taltedex.Core.Screen;

public static class ScreenSetupPrompt
{
    /// <summary>
    /// Message takes its hash as a parameter rather than reading this constant.
    /// </summary>
    public const string Sha256 = "fb7b7a4dc80eae6c0a0ca41068874f2e22e22d494d9345c3f59009aca11c6107";
    /// <summary>
    /// A one-line summary of the request, much shorter than Text.
    /// </summary>
    public const string QueueTitle = "Set up live screen sharing on my Mac and verify it.";

    /// <summary>
    /// Example: with refText "R", sha256 "S" and an empty helperAppPath, the result is Text, then a
    /// blank line, then "Installer source: R" and "SHA-256: S" on separate lines, with no helper
    /// line.
    /// </summary>
    public static string Message(string refText, string sha256, string helperAppPath)
    {
        string message = $"{Text}\n\nInstaller source: {refText}\nSHA-256: {sha256}";
        // A null or empty path leaves out the helper line entirely.
        if (!string.IsNullOrEmpty(helperAppPath))
            message += "\nSigned helper inside the bundle: " + helperAppPath;
        return message;
    }

    /// <summary>
    /// The paragraphs run in order: first the request itself, then how to verify and run the
    /// attached bundle, then the limits of what is authorized, then waiting on permissions, and
    /// last the live checks that must pass before success is reported.
    /// </summary>
    public static readonly IReadOnlyList<string> Paragraphs =
    [
        "Set up live Mac screen sharing for me in IxdaZo on the computer running Taltedex for this chat. Do the setup yourself and verify it; do not send me a list of terminal commands.",
        "The attached ixdazo-screen-setup source bundle came with IxdaZo. Verify its SHA-256 against the value below before extracting it to a fresh directory with /usr/bin/ditto -x -k so executable permissions are preserved. Read ixdazo-screen-setup/SETUP.md and scripts/setup-screen-helper.py, then run the installer by its absolute path with python3 and --control --wait-permissions 60 --json. Run it on the Mac hosting this gateway using an available host execution route; if your terminal runs in Docker or over SSH, verify the host route first and report a missing route as a blocker. If the bundle includes a signed IxdaZo Screen.app, prefer that app and pass its absolute extracted path with --app so no compiler or signing identity is required on this Mac. The working directory is not assumed to contain the IxdaZo repository. Use the attached bundle; do not invent a download URL or require a preexisting checkout. If the source attachment is unavailable, explain that exact blocker.",
        "Set up both viewing and remote control. This click authorizes installing the helper and plugin and enabling screen sharing and remote input with --control. Preserve the existing profile access and signing-team restrictions. The Mac's whole console will be visible to gateway users who have access to Screen. Keep its visible Stop sharing control. Ask me only for actions macOS requires me to take locally, such as approving Screen Recording, Accessibility, or an administrator password. Explain both permissions up front in one short checklist: Screen Recording lets me see the Mac; Accessibility lets me move its pointer, click, and type. Do not bypass macOS permissions, weaken signing checks, use ad hoc signing for the installed helper. If this Mac still has the older screen plugin or helper app from before the rename, the installer carries their settings over and removes them so only one helper runs (macOS keeps the existing permissions); if it reports it could not remove the old plugin, run the removal command it reports yourself. If Xcode, a suitable signing identity, or permission is missing, report the precise remaining requirement without claiming success.",
        "While I approve permissions, keep checking with the installer rather than asking me to send a new message after each approval. If macOS requires Quit & Reopen, relaunch only this helper using its existing launcher and check again. After a bounded wait, report the exact outstanding permission with a single next action; never claim it is ready early.",
        "Use the installer's check mode (--check --json --control) and ixdazo-screen doctor to verify the helper signature, plugin compatibility and Screen Recording. If Taltedex must restart to load the plugin, use its existing managed service or launcher, preserve its arguments and profile, and make the restart survive this chat's connection closing. Do not kill unmanaged processes or restart unrelated services. After any restart, reconnect and verify the actual gateway answering IxdaZo: /api/plugins/ixdazo-screen/health must report installed and enabled, no drift or blocker, and a live helper with ok and tcc.screen true; this bot's display.status must report supported, installed, no missing dependencies or blocker, and This Mac. Start the display normally if the helper is idle. Verify health.control is true and helper.tcc.events is true for Accessibility. Viewing alone does not complete this request. Local setup is verified only after these live checks succeed. A successful build or installer exit alone is insufficient; report a pending restart or permission honestly. Then tell me to open this bot's Screen. Confirm live sharing only after an actual screen frame appears; the health checks alone do not prove the stream works.",
    ];

    /// <summary>
    /// This must stay declared after Paragraphs. Static fields initialize in textual order, so
    /// joining before Paragraphs is assigned would pass null to string.Join and fail.
    /// </summary>
    public static readonly string Text = string.Join("\n\n", Paragraphs);
}

public sealed class ScreenSetupError : Exception, IEquatable<ScreenSetupError>
{
    /// <summary>
    /// A fixed heading that does not depend on Failure.
    /// </summary>
    public const string AlertTitle = "Couldn’t Start Screen Setup";

    public ScreenSetupFailure Failure { get; }
    public string? Said { get; }

    /// <summary>
    /// The base Message is computed from failure and said before the properties are assigned, which
    /// works because Words is static and needs no instance state.
    /// </summary>
    public ScreenSetupError(ScreenSetupFailure failure, string? said = null) : base(Words(failure, said))
    {
        Failure = failure;
        Said = said;
    }

    /// <summary>
    /// Only Installer uses said, falling back to a stock line when said is null or empty. Any
    /// failure not listed here, including values outside the named ones, gets the queue message.
    /// </summary>
    static string Words(ScreenSetupFailure failure, string? said) => failure switch
    {
        ScreenSetupFailure.NotConnected => "This bot’s gateway is no longer connected.",
        ScreenSetupFailure.ChatDidNotOpen => "Taltedex could not open this bot’s chat. Try again.",
        ScreenSetupFailure.ChatChanged => "The selected chat changed before setup could start.",
        ScreenSetupFailure.NotReady => "This bot’s chat did not become ready for setup. Try again.",
        ScreenSetupFailure.ChangedWhilePreparing => "The chat connection changed while preparing setup. Try again.",
        ScreenSetupFailure.Installer => string.IsNullOrEmpty(said) ? "Taltedex could not receive the Mac screen installer. Try again." : said,
        ScreenSetupFailure.ChangedBeforeStart => "The chat connection changed before setup could start. Try again.",
        _ => "Taltedex could not queue the setup request in this chat. Try again.",
    };

    /// <summary>
    /// Equality ignores Message and the stack trace. The same Failure and Said make two errors
    /// equal, for example two Installer errors that both have a null said.
    /// </summary>
    public bool Equals(ScreenSetupError? other) =>
        other is not null && other.Failure == Failure && other.Said == Said;

    public override bool Equals(object? obj) => Equals(obj as ScreenSetupError);

    /// <summary>
    /// Hashes the same two fields that Equals compares, so errors that are equal always produce the
    /// same hash.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Failure, Said);
}
