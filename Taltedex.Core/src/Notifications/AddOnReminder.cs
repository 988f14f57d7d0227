/*
 * Holds one process-wide update signal for the push add-on: a flag, a target version and a
 * summary, all guarded by one lock. Update trims its three inputs, decides whether the installed
 * copy is behind the best known target, and swaps all three fields together under the gate.
 * Changed fires only when one of them actually differs, so subscribers can refresh on every event.
 * Clear is Update with nothing known, which turns the signal off. Names is a separate helper that
 * formats add-on names for the notice line.
 */
namespace Taltedex.Core.Notifications;

/// <summary>App-level signal that the private push add-on has an update to offer. The
/// sidebar pip and account row read it so every desktop window shows the same signal;
/// the Add-on view owns the checking and flips this on (or off when an update applies).</summary>
public static class AddOnReminder
{
    /// <summary>
    /// Guards the three fields so a reader never sees a flag from one Update paired with a target
    /// or summary from another.
    /// </summary>
    static readonly object Gate = new();
    static bool _hasUpdate;
    static string _targetVersion;
    static string _summary;

    public static bool HasUpdate { get { lock (Gate) return _hasUpdate; } }
    public static string TargetVersion { get { lock (Gate) return _targetVersion; } }
    /// <summary>Human-readable source-range line for the update notice, or null before
    /// any check has supplied one.</summary>
    public static string Summary { get { lock (Gate) return _summary; } }
    public static event System.Action Changed;

    /// <summary>Reconcile the signal against two independently-sourced versions: the
    /// installed one and the best target known. A commit-sha target is folded through
    /// <see cref="AddOnChanges.BestTargetVersion"/> so the notice and the amber pips
    /// reason the same way the Add-on view displays state. <paramref name="summary"/> is
    /// the authoritative version range label; when absent, a fallback summary is
    /// derived.</summary>
    public static void Update(string installedVersion, string latestVersion = null, string summary = null)
    {
        // Blank or whitespace-only inputs collapse to null and the rest are trimmed, so " 1.2 "
        // and "1.2" compare the same and an empty string counts as unknown.
        var installed = string.IsNullOrWhiteSpace(installedVersion) ? null : installedVersion.Trim();
        var latest = string.IsNullOrWhiteSpace(latestVersion) ? null : latestVersion.Trim();
        var summaryText = string.IsNullOrWhiteSpace(summary) ? null : summary.Trim();
        bool hasUpdate;
        string target, resultingSummary;
        if (installed == null && latest == null && summaryText == null)
        {
            // Nothing known yet (no check has run): absence must not read as contradiction.
            hasUpdate = false;
            target = null;
            resultingSummary = null;
        }
        else
        {
            // A commit-sha build with no versioned baseline behind it compares as the
            // add-on's minimum release so the remote commit still reads as an update.
            var latestEffective = latest ?? "0.9.94";
            if (AddOnChanges.IsCommitSha(latestEffective))
            {
                latestEffective = AddOnChanges.BestTargetVersion(null, latestEffective, "ixdazo-push")
                    ?? "0.9.94";
            }
            // Only a valid target that the installed version meets or passes turns the signal off
            // here; a null installed version never takes this branch or the next one.
            if (installed != null && AddOnChanges.IsValidVersion(latestEffective) &&
                AddOnChanges.VersionAtLeast(installed, latestEffective))
            {
                hasUpdate = false;
                target = null;
                resultingSummary = null;
            }
            else if (installed != null && !AddOnChanges.IsValidVersion(latestEffective) &&
                     string.Equals(installed, latestEffective, System.StringComparison.OrdinalIgnoreCase))
            {
                // Installed sha vs remote sha equal — already what the target promises.
                hasUpdate = false;
                target = null;
                resultingSummary = null;
            }
            else
            {
                // Newer release, or any non-release target while installed is still
                // behind: recomputing "installed < latest" on every call is what flips
                // the pips off again once the add-on catches up.
                hasUpdate = true;
                target = latestEffective;
                // Example: installed null and latest "1.3.0" skip both earlier branches, giving
                // hasUpdate true and target "1.3.0", with a fallback summary built with the
                // not-installed flag set when the caller gave none.
                resultingSummary = summaryText ?? AddOnChanges.FallbackSummary(
                    "ixdazo-push",
                    installed,
                    latestEffective,
                    installed == null);
            }
        }
        var changed = false;
        lock (Gate)
        {
            if (_hasUpdate != hasUpdate ||
                !string.Equals(_targetVersion, target, System.StringComparison.Ordinal) ||
                !string.Equals(_summary, resultingSummary, System.StringComparison.Ordinal))
            {
                _hasUpdate = hasUpdate;
                _targetVersion = target;
                _summary = resultingSummary;
                changed = true;
            }
        }
        // Raised after the gate is released, so handlers that read the properties run without
        // holding it; an identical repeated call raises nothing.
        if (changed) Changed?.Invoke();
    }

    public static void Clear() => Update(null);

    /// <summary>Oxford-comma join for the notice line: "a", "a and b", "a, b and 2 more".
    /// Shared with the Add-on view so the notice and the Files section name add-ons
    /// identically.</summary>
    public static string Names(System.Collections.Generic.IReadOnlyList<string> names)
    {
        // The names a, b, c and d give "a, b and 2 more"; an empty list gives an empty string.
        if (names.Count == 0) return "";
        if (names.Count == 1) return names[0];
        if (names.Count == 2) return names[0] + " and " + names[1];
        return $"{names[0]}, {names[1]} and {names.Count - 2} more";
    }
}
