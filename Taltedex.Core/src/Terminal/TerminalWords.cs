using System;
using System.Collections.Generic;
using System.Linq;

namespace Taltedex.Core.Terminal;

/// <summary>How the Terminal reads on every surface — the consent, the quiet states, the pausing
/// cards, the paste confirmation — as plain decisions over plain values, so every surface shows the
/// same sentences from one copy.</summary>
public static class TerminalWords
{
    /// <summary>What the device's wake-check is named.</summary>
    public const string UnlockName = "Windows Hello";
    /// <summary>What the check accepts — the name plus its fallback to the device PIN.</summary>
    public const string UnlockMeans = "Windows Hello or your PIN";

    /// <summary>The one sentence said when the device can't be checked at all.</summary>
    public const string CantCheck =
        "This PC can’t check Windows Hello right now. You can turn off Require Windows Hello in the ⋯ menu.";

    /// <summary>The quiet line while the connection opens.</summary>
    public const string Connecting = "Connecting\u2026";
    /// <summary>The line under the spinner while the shell starts.</summary>
    public const string Opening = "Opening a shell\u2026";
    /// <summary>And the line after a drop, when the socket comes back by itself.</summary>
    public const string Reconnecting = "Reconnecting\u2026";

    /// <summary>What the Terminal calls the computer — the device's own name, or "This Computer" when
    /// there is none.</summary>
    public static string ComputerName(string? label) => string.IsNullOrEmpty(label) ? "This Computer" : label;

    /// <summary>The face of a session that still has to be unlocked.</summary>
    public static Card Unlock(string computer) => new(
        "lock.fill",
        "Unlock the Terminal",
        $"Use {UnlockMeans} to open a shell on {computer}.",
        null, null, false);

    /// <summary>The consent's points, in the order they are stacked; the first is the warning.</summary>
    public static List<Point> ConsentPoints(bool unlock)
    {
        // Each point's Lead and Rest are joined with no space between them, so a Rest that carries
        // on the lead's sentence starts with its own space. An empty Rest leaves just the lead.
        // Keep the warning first.
        var points = new List<Point>
        {
            new("exclamationmark.triangle.fill",
                "What you type runs on that computer,",
                " with the same access Taltedex has there, including its files.",
                Warning: true),
            new("checkmark.shield",
                "Turn it on only for a computer you trust.", ""),
        };
        // This point appears only when unlocking is required. The first letter is upper-cased so
        // the point opens in sentence case whatever UnlockMeans starts with.
        if (unlock)
            points.Add(new("lock",
                UnlockMeans.Substring(0, 1).ToUpperInvariant() + UnlockMeans[1..] + " is asked",
                " each time the Terminal opens.", false));
        return points;
    }

    /// <summary>The consent card — its points joined into one body.</summary>
    public static Card Consent(string computer, bool unlock) => new(
        "terminal",
        $"Open a Terminal on {computer}?",
        string.Join(" ", ConsentPoints(unlock).Select(p => p.Lead + p.Rest)),
        "Turn On",
        "Not Now");

    /// <summary>The confirmation asked before starting a new shell.</summary>
    public static readonly (string Title, string Body) NewShellAsk =
        ("Start a New Shell?", "The shell open now ends, with anything still running in it.");
    /// <summary>The confirmations for ending a shell, closing a tab, and renaming a tab.</summary>
    public static readonly (string Title, string Body) EndShellAsk =
        ("End This Shell?", "Anything still running in it stops.");
    public static readonly (string Title, string Body) CloseTabAsk =
        ("Close This Tab?", "Its shell ends, with anything still running in it.");
    public static readonly (string Title, string Body) RenameAsk =
        ("Rename Tab", "Leave it empty to name it after what runs in it.");

    /// <summary>The Terminal's off card, whose button turns it on.</summary>
    public static Card Off(string computer) => new(
        "terminal",
        "Terminal Is Off",
        $"Turn it on to type commands on {computer}. They run with the same access Taltedex has there.",
        "Turn On");

    /// <summary>The locked state. The host's own sentence is the body where there is one.</summary>
    public static Card Locked(string? why) => new(
        "lock.fill", "Terminal Locked",
        why ?? $"Unlock with {UnlockMeans} to open the shell.", "Unlock");

    /// <summary>The locked state when the shell was already open once.</summary>
    public static Card LockedAgain(string? why) => new(
        "lock.fill", "Terminal Locked", why ?? $"Unlock with {UnlockMeans} to see the shell again.", "Unlock");

    /// <summary>The host's add-on is too old for the Terminal — before and after the update was asked for.</summary>
    public static Card NeedsAddOn(string computer, bool asked) => new(
        "arrow.down.circle",
        "Update the Add-on",
        asked
            ? $"Once the IxdaZo add-on on {computer} is updated and Taltedex has restarted, try again."
            : $"The Terminal needs version 0.9.25 or later of the IxdaZo add-on on {computer}.",
        asked ? "Try Again" : "Update Add-on");

    /// <summary>The shell has ended — here, with an exit code, or without one.</summary>
    public static Card Ended(int? code, bool endedHere) => new(
        "checkmark.circle", "Shell Ended",
        endedHere ? "You ended this shell."
            : code is { } c ? $"It exited with code {c}." : "The shell has closed.",
        "New Shell", Dim: true);

    /// <summary>The card for each way a shell can stop.</summary>
    public static Card Stopped(TerminalWire.Ending ending, string computer) => ending.Kind switch
    {
        TerminalWire.EndingKind.Replaced => new Card(
            "rectangle.on.rectangle", "Open in Another Window", "This shell was opened somewhere else in the app.", "Open Here"),
        TerminalWire.EndingKind.Off => new Card(
            "terminal", $"Turned Off on {computer}",
            "The Terminal was turned off on that computer. To turn it back on, delete terminal.off from the IxdaZo add-on’s data folder there."),
        TerminalWire.EndingKind.Unsupported => new Card(
            "exclamationmark.triangle", "No Terminal Here",
            $"{computer} can’t open a terminal. On a Windows computer, run taltedex pm repair there, then restart Taltedex."),
        TerminalWire.EndingKind.Full => new Card(
            "square.stack.3d.up", "Too Many Shells Open",
            $"{computer} has {8} shells open. Close a tab or end one in another window, or wait a few minutes.", "Try Again"),
        TerminalWire.EndingKind.Refused => new Card(
            "exclamationmark.triangle", "Couldn’t Open a Shell",
            ending.Reason ?? "The computer refused the terminal.", "Try Again"),
        TerminalWire.EndingKind.Blocked => new Card(
            "shield.lefthalf.filled", "Terminal Blocked on the Way",
            $"Something between this PC and {computer} turned the Terminal away. "
                + $"If you set up the connection with the IxdaZo connect command, run that command again on {computer} to update it, then try again.",
            "Try Again"),
        TerminalWire.EndingKind.Unreachable => new Card(
            "exclamationmark.triangle", "Can’t Reach the Shell",
            $"{computer} didn’t open a shell after several tries. Check that Taltedex is running there, then try again.", "Try Again"),
        _ => new Card(
            "exclamationmark.triangle", "Disconnected", $"The link to {computer} closed.", "Try Again"),
    };

    /// <summary>The paste confirmation — the title, which counts the lines, and the warning body.</summary>
    public static (string Ask, string Body) PasteAsk(int lines) =>
        (lines == 1 ? "Paste and Run?" : $"Paste {lines} Lines?",
         "Each line runs as soon as it’s pasted, as if you typed it and pressed Return.");

    /// <summary>How many lines pasting this text will run as; a trailing line ending adds no line.</summary>
    public static int PasteLines(string text)
    {
        // Convert "\r\n" before a lone "\r", so a Windows line ending counts as one break and not
        // two.
        var lines = text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
        // A trailing empty piece means the text ended with a line ending, so it is dropped. For
        // example, "a\r\nb\n" splits to ["a","b",""], which is 2 lines. An empty string gives 0
        // and "\n" gives 1. PasteAsks still asks about "ls\n", whose title then reads "Paste and
        // Run?".
        return lines[^1].Length == 0 ? lines.Length - 1 : lines.Length;
    }

    /// <summary>Whether this paste is asked about at all — only outside bracketed paste, and only when
    /// the text holds a line ending.</summary>
    public static bool PasteAsks(string text, bool bracketed) =>
        !bracketed && text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n').Length > 1;

    /// <summary>One card's words: its glyph, title, body, buttons, and whether it is drawn dimmed.</summary>
    public sealed record Card(string Glyph, string Title, string Body, string? Button = null, string? Secondary = null, bool Dim = false);

    /// <summary>One consent point: its glyph, the bold lead, the rest, and whether it is the warning.</summary>
    public sealed record Point(string Glyph, string Lead, string Rest, bool Warning = false);
}
