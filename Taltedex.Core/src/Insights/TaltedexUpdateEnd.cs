namespace Taltedex.Core.Insights;

/// <summary>How a Taltedex update that was just pressed ended — shared by every panel that shows it, so they can use
/// the same paragraph about it.</summary>
public abstract record TaltedexUpdateEnd
{
    /// <summary>The gateway now runs a different version than before.</summary>
    public sealed record Updated(string To) : TaltedexUpdateEnd;

    /// <summary>There was nothing newer to take.</summary>
    public sealed record UpToDate(string Version) : TaltedexUpdateEnd;

    /// <summary>The update couldn’t run from here.</summary>
    /// <param name="Method">The sentence for what was done about it.</param>
    /// <param name="Command">The command to run instead.</param>
    public sealed record CantUpdateHere(string Method, string Command) : TaltedexUpdateEnd;

    /// <summary>The update finished cleanly but the version is the same as before.</summary>
    public sealed record Unchanged(string Version) : TaltedexUpdateEnd;

    /// <summary>It finished cleanly but nothing could say whether it landed.</summary>
    public sealed record Unconfirmed : TaltedexUpdateEnd;

    /// <summary>It aborted or failed, for the given reason.</summary>
    public sealed record Failed(string Reason) : TaltedexUpdateEnd;

    /// <summary>What a Taltedex update that was just pressed ended as, from its exit code, its receipt, the versions
    /// before and after, and its log lines.</summary>
    public static TaltedexUpdateEnd Gateway(int? exitCode, TaltedexUpdateReceipt? receipt, string? before, string? after,
        IReadOnlyList<string> lines)
    {
        // A version that moved is proof enough on its own.
        if (after is not null && before is not null && !VersionsMatch(after, before))
        {
            // A moved version wins over everything else, even a failed receipt or a non-zero exit.
            return new Updated(after);
        }

        // Without a receipt, a clean exit counts as success.
        bool succeeded = receipt?.Succeeded ?? exitCode == 0;
        // A receipt's Succeeded overrides the exit code. A receipt marked Failed still fails, even
        // when Succeeded is set.
        if (succeeded && receipt?.Failed != true)
        {
            // With no version afterwards, success can't be confirmed.
            if (after is null) return new Unconfirmed();
            // With no earlier version, the receipt must show a changed commit and a post version
            // equal to the running one before this counts as updated.
            if (before is null &&
                receipt?.PreSha is { } pre && receipt?.PostSha is { } post && pre != post &&
                receipt?.PostVersion is { } postVersion && VersionsMatch(postVersion, after))
            {
                return new Updated(after);
            }
            // Reaching this point means both versions are known and match.
            if (before is not null) return new Unchanged(after);
            return new Unconfirmed();
        }

        // The receipt’s own reason first, then the log, then the exit code.
        string? failure = receipt?.Owed ?? TaltedexUpdateLog.Failure(lines)
            ?? (exitCode is { } code ? $"Taltedex stopped with an error (exit {code})." : null);
        // This is used when there is no receipt reason, no failure in the log and no exit code.
        return new Failed(failure ?? "The update didn’t finish.");
    }

    /// <summary>Whether to stop asking for the receipt and settle for what we have — after three attempts, and only
    /// when the update exited with an error.</summary>
    public static bool StopsReading(int attempt, int? exitCode) => exitCode is not null and not 0 && attempt >= 3;

    /// <summary>Whether two version strings mean the same one — with or without a leading "Taltedex ", with or without
    /// a leading <c>v</c>, in either case.</summary>
    public static bool VersionsMatch(string a, string b) => Normalized(a) == Normalized(b);

    /// <summary>The version with the "Taltedex " framing and a leading <c>v</c> stripped, lower-cased for the compare.</summary>
    public static string Normalized(string version)
    {
        string v = version.Trim().ToLowerInvariant();
        if (v.StartsWith("taltedex ", StringComparison.Ordinal))
        {
            // Cut by the prefix's own length, so "Taltedex v0.13.0" becomes "0.13.0".
            v = v["taltedex ".Length..];
        }
        if (v.StartsWith('v'))
        {
            // Only one leading 'v' is removed.
            v = v[1..];
        }
        return v;
    }
}
