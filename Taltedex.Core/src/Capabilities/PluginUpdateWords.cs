/*
 * Builds the English text a desktop app shows and sends while updating an agent's plugins: fixed
 * status lines, singular-or-count titles for the Home reminder and the recovery center,
 * explanations for updates that add Python packages, and chat prompts asking a bot to update or
 * restart. Most builders take a list of plugin names and switch wording on whether it holds
 * exactly one. A blocked update result's message can be tested with IsForComputer and its package
 * list cut out with PackagesIn. PackageNames reduces dependency specs to distinct names that
 * NeedsBot lists. All methods are pure and share no state, so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Taltedex.Core.Notifications;

namespace Taltedex.Core.Capabilities;

/// <summary>
/// The words about updating plugins: the sentences the apps show and the messages they
/// send.
///
/// A capability's controls and reminders compile into the apps, so an edit to their words
/// needs a rebuild of all of them. Updating plugins
/// writes outside Taltedex, so it is a capability, and these words live with it: the Home
/// page's reminder, the banner, the updated line, and the messages a bot gets to update
/// one through retry.
/// </summary>
public static class PluginUpdateWords
{
    // Status lines for an update in progress or one that stopped.

    public const string ChangedSince = "The plugin changed after you approved it, so nothing changed. Try again to see what the new version asks for.";

    /// <summary>
    /// Names the command taltedex plugins update so the user can look at the scan's findings on
    /// Taltedex's own computer.
    /// </summary>
    public const string ScanBlocked = "Taltedex’s security scan stopped the update, and nothing changed. Look at what it found on Taltedex’s computer (taltedex plugins update).";

    /// <summary>
    /// Has no closing full stop, unlike the other status lines.
    /// </summary>
    public const string Checking = "Checking the plugins";

    public const string Paused = "Paused. Carries on when Taltedex is back in reach.";

    public const string AwayTooLong = "Taltedex stayed out of reach. Try again.";

    /// <summary>
    /// A status line saying that the other updates in the same batch went in.
    /// </summary>
    public const string OthersWentIn = "The other updates went in.";

    // For the Home page's reminder.

    /// <summary>What a sentence is about: "MyPlugin" or "4 plugins".</summary>
    public static string Subject(IReadOnlyList<string> names)
        => names.Count == 1 ? names[0] : $"{names.Count} plugins";

    /// <summary>The lead of a reminder: "Update MyPlugin?" or "Update 4 Plugins?", in title
    /// case.</summary>
    public static string Asking(IReadOnlyList<string> names)
        => names.Count == 1 ? $"Update {names[0]}?" : $"Update {names.Count} Plugins?";

    /// <summary>"A newer version of MyPlugin is out for Taltedex." or "Newer versions of 4 plugins
    /// are out for Taltedex.".</summary>
    public static string Why(IReadOnlyList<string> names)
        => names.Count == 1
            ? $"A newer version of {names[0]} is out for Taltedex."
            : $"Newer versions of {names.Count} plugins are out for Taltedex.";

    // For the recovery center. The titles follow what the problem is
    // for a plugin: one that could not be updated is a problem (so Resolved when someone
    // updates it), one that still needs an update is stale (Update All Now).

    /// <summary>The title when some plugins could not be updated: "Couldn't Update MyPlugin".</summary>
    public static string Couldnt(IReadOnlyList<string> names)
        => names.Count == 1 ? $"Couldn’t Update {DisplayName.Title(names[0])}" : $"Couldn’t Update {names.Count} Plugins";

    /// <summary>The title when some plugins still need their update for another reason:
    /// "MyPlugin Still Needs Its Update".</summary>
    public static string StillBehind(IReadOnlyList<string> names)
        => names.Count == 1 ? $"{DisplayName.Title(names[0])} Still Needs Its Update" : $"{names.Count} Plugins Still Need Their Update";

    /// <summary>The title when an update has to be made by the bot: "MyPlugin Adds Python
    /// Packages": an update that adds Python packages cannot go in from the capability's
    /// controls.</summary>
    public static string AddsPackages(IReadOnlyList<string> names)
        => names.Count == 1 ? $"{DisplayName.Title(names[0])} Adds Python Packages" : $"{names.Count} Plugins Add Python Packages";

    /// <summary>Whether a result says the update was blocked because the plugin declares new
    /// Python dependencies, which have to go in from the Taltedex computer.</summary>
    public static bool IsForComputer(string message)
        => message.Contains("declares new Python dependencies", StringComparison.Ordinal);

    /// <summary>
    /// The packages a blocked result could not install: the text between "dependencies (" and
    /// "); run", which is the list Taltedex put in the result. "" when the message carries no list.
    /// </summary>
    public static string PackagesIn(string message)
    {
        // For a message containing "declares new Python dependencies (numpy, requests); run taltedex
        // ...", start lands on the opening parenthesis of the list.
        var start = message.IndexOf("dependencies (", StringComparison.Ordinal);
        // Returns "" when the message has no list marker at all.
        if (start < 0) return "";
        // Moves past the marker so the slice begins at the first package name.
        start += "dependencies (".Length;
        // Searches only from start onward, so a "); run" that appears earlier in the message is
        // not taken as the end.
        var end = message.IndexOf("); run", start, StringComparison.Ordinal);
        // Without the closing marker nothing is returned; otherwise, in the example above, the
        // result is "numpy, requests".
        return end < 0 ? "" : message[start..end];
    }

    /// <summary>The distinct package names in comma-separated lists of dependency specs. Each
    /// spec is split on ", " and the name is read up to the first character that is not a
    /// letter, digit, '-', '.' or '_'.</summary>
    public static List<string> PackageNames(IEnumerable<string> specs)
    {
        // Ordinal comparison means "Requests" and "requests" count as two different names.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Kept apart from seen so the names come back in the order they were first met.
        var names = new List<string>();
        // Each spec may itself hold several entries, so one call can merge package lists from
        // several plugins.
        foreach (var spec in specs)
        {
            foreach (var part in spec.Split(", "))
            {
                // Trimming drops spaces left around an entry, such as a leading space when a list
                // was joined with ",".
                var s = part.Trim();
                // Scans the leading run of name characters; char.IsLetterOrDigit also accepts
                // non-Latin letters and digits.
                var i = 0;
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] is '-' or '.' or '_')) i++;
                // An entry that is empty or starts with another character, such as ">=1.0", yields
                // no name and is skipped.
                if (i == 0) continue;
                // For "requests>=2.31" the scan stops at '>' with i = 8, giving "requests";
                // version and marker text are dropped.
                var name = s[..i];
                // HashSet.Add returns false for a repeat, so only a name's first occurrence
                // reaches the list.
                if (seen.Add(name)) names.Add(name);
            }
        }
        return names;
    }

    /// <summary>The reason a plugins.update came back blocked, in words to show anyone:
    /// "Taltedex Dashboard and Your plugin add Python packages, which Taltedex only installs
    /// when asked on its own computer. IxdaZo can do that from its chat."</summary>
    public static string NeedsBot(IReadOnlyList<string> names, IEnumerable<string> packages, string bot)
    {
        // Only a count of exactly one takes the singular verb "adds"; any other count, zero
        // included, takes "add".
        var one = names.Count == 1;
        // Passes the raw specs through PackageNames, so versions and repeats never reach the
        // sentence.
        var list = PackageNames(packages);
        // When no names can be read, the sentence falls back to plain "Python packages" with no
        // list in parentheses.
        var pkgs = list.Count == 0 ? "Python packages" : $"Python packages ({AddOnReminder.Names(list)})";
        return $"{AddOnReminder.Names(names)} {(one ? "adds" : "add")} {pkgs}, "
             + $"which Taltedex only installs when asked on its own computer. {bot} can do that from its chat.";
    }

    /// <summary>
    /// A count of 1 gives "Ask &lt;bot&gt; to Update It", and any other count gives "Them".
    /// </summary>
    public static string AskBot(string bot, int count)
        => "Ask " + bot + " to Update " + (count == 1 ? "It" : "Them");

    /// <summary>Why a Python package update has to be approved on the Taltedex computer, and the
    /// command to run there.</summary>
    public static string NeedsComputer(IReadOnlyList<string> names)
    {
        // Only a single name takes the singular verb and leaves out the closing clause about the
        // other plugins.
        var one = names.Count == 1;
        // Names only the first plugin in the command, and an empty list leaves it blank. For ["A",
        // "B", "C"] the sentence ends "Run taltedex plugins update A there, and the same for the
        // others."
        var name = names.Count > 0 ? names[0] : "";
        return $"{AddOnReminder.Names(names)} {(one ? "adds" : "add")} Python packages, which Taltedex only lets you approve on its computer. "
             + $"Run taltedex plugins update {name} there{(one ? "" : ", and the same for the " + (names.Count == 2 ? "other" : "others"))}.";
    }

    /// <summary>The one-line title of the bot's update task: "Update &lt;plugins&gt; on this
    /// Taltedex."</summary>
    public static string BotUpdateTitle(IReadOnlyList<string> names)
        => "Update " + AddOnReminder.Names(names) + " on this Taltedex.";

    /// <summary>The message to a bot to update a plugin the controls refused: the plugin, the
    /// packages it adds, and which profiles hold it. A bot's own turn, so it doesn't start
    /// with /.</summary>
    public static string BotUpdatePrompt(IReadOnlyList<(string Plugin, string Packages, IReadOnlyList<string> Profiles)> rows, string appName = "IxdaZo")
    {
        // One line per row. ("Foo", "numpy, requests", ["default", "work"]) gives "- Foo (adds:
        // numpy, requests), for the profiles default, work"; an empty Packages drops the "(adds:
        // ...)" part.
        var lines = string.Join("\n", rows.Select(row => $"- {row.Plugin}{(string.IsNullOrEmpty(row.Packages) ? "" : $" (adds: {row.Packages})")}, for {(row.Profiles.Count == 1 ? "the profile" : "the profiles")} {string.Join(", ", row.Profiles)}"));
        // One row switches every number-dependent phrase to the singular: "this one", "version
        // adds" and "it".
        var one = rows.Count == 1;
        return $"This is from me, through {appName}, the PC app I'm chatting with you in; it connects to this Taltedex's web dashboard. "
             + $"I asked it to update my Taltedex plugins. Taltedex refused {(one ? "this one" : "these")} from the app, "
             + $"because the new {(one ? "version adds" : "versions add")} Python packages, "
             + $"which it only installs when asked in a terminal:\r\n\r\n{lines}\r\n\r\n"
             + $"I've seen those packages in {appName} and I approve them. Please update {(one ? "it" : "each one")} with your terminal tools: "
             + $"taltedex plugins update <name> for the default profile, taltedex -p <profile> plugins update <name> for another. "
             + $"If the command stops to ask about the Python packages, answer yes for me (for example: yes | taltedex plugins update <name>). "
             + $"If it still refuses without a terminal, tell me what it said and stop; don't "
             + $"get around it another way. Don't restart anything unless the command says a restart is needed, and then tell me first.\r\n\r\n"
             + $"When you're done, tell me in a sentence or two which ones updated.";
    }

    /// <summary>The restart message's one-line title:
    /// "Restart Taltedex so the updated plugins load."</summary>
    public static string RestartTitle(IReadOnlyList<string> names)
        => "Restart Taltedex so the updated " + (names.Count == 1 ? "plugin loads" : "plugins load") + ".";

    /// <summary>The message that asks a bot to restart Taltedex: the updated plugins are on disk,
    /// but Taltedex keeps the old code it loaded before the update until it restarts. A bot's own
    /// turn, so it doesn't start with /.</summary>
    public static string RestartPrompt(IReadOnlyList<string> names, IReadOnlyList<string> profiles, string appName = "IxdaZo")
    {
        // A single plugin is named inline; several are listed after "these plugins: " through
        // AddOnReminder.Names.
        var plugins = names.Count == 1 ? $"the plugin {names[0]}" : "these plugins: " + AddOnReminder.Names(names);
        // The profile note appears only when some profile is not "default". It then lists every
        // profile, default included, so ["default", "work"] gives " (for the profiles default,
        // work)".
        var where = profiles.Any(p => p != "default") ? " (for the profiles " + string.Join(", ", profiles) + ")" : "";
        return $"This is from me, through {appName}, the PC app I'm chatting with you in; it connects to this Taltedex's web dashboard. "
             + $"{appName} has just updated {plugins}{where} through Taltedex's own plugin manager (plugins.manage), the same update taltedex plugins update makes, "
             + $"so nothing is left to install.\r\n\r\n"
             + $"Please restart Taltedex (the dashboard / web server, and the gateway if it runs on its own) "
             + $"so the updated {(names.Count == 1 ? "plugin loads" : "plugins load")}.\r\n\r\n"
             + $"When you're done, tell me in a sentence what you did. {appName} checks the {(names.Count == 1 ? "plugin" : "plugins")} itself.";
    }

    /// <summary>The values repeats left out, first occurrences kept and in their order.</summary>
    public static List<string> Distinct(IEnumerable<string> values)
    {
        // Ordinal comparison, as in PackageNames, so values that differ only by case are both
        // kept.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var list = new List<string>();
        foreach (var value in values)
            if (seen.Add(value)) list.Add(value);
        // Returns a new list; the input sequence is read once and left unchanged.
        return list;
    }
}
