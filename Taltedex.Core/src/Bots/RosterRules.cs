using System.Text.RegularExpressions;

namespace Taltedex.Core.Bots;

/// <summary>
/// Pure rules for deriving a bot roster from profiles + keyed local metadata.
/// </summary>
public static class RosterRules
{
    public const string BotChatTitle = "Bot Chat";
    public const string PinnedSectionId = "ixdazo-pinned";
    public const string PinnedSectionName = "Pinned";
    /// <summary>The tile face holds at most six bots - seven makes it unreachable.</summary>
    public const int MaxTiles = 6;

    /// <summary>Lowercased trimmed name, or <c>taltedex</c> when blank/default.</summary>
    public static string Handle(string name)
    {
        // " Default " gives "taltedex", and " Ada " gives "ada".
        string trimmed = name.Trim().ToLowerInvariant();
        if (trimmed.Length == 0 || trimmed == "default") return "taltedex";
        return trimmed;
    }

    /// <summary>
    /// Splits on whitespace, underscores, and hyphens and capitalises - useful when
    /// synthesising titles from slugs.
    /// </summary>
    public static string TitleCase(string raw)
    {
        // Only runs of '-' and '_' become one space. Whitespace is kept as it is.
        string spaced = SeparatorRun
            .Replace(raw, " ")
            .Trim();

        System.Text.StringBuilder result = new();
        bool prevSep = false;
        foreach (char ch in spaced)
        {
            // A letter or digit after any other character is uppercased, and the rest keep their
            // case. For example, "research_bot-two" becomes "Research Bot Two".
            bool sep = char.IsLetterOrDigit(ch) || ch == '_';
            result.Append(sep && !prevSep ? char.ToUpperInvariant(ch) : ch);
            prevSep = sep;
        }
        return result.ToString();
    }

    private static readonly Regex SeparatorRun = new(@"[-_]+");

    /// <summary>Meta title &gt; SOUL title &gt; capsule name &gt; title-cased slug / title.</summary>
    public static string DisplayName(RosterProfile profile, BotMeta meta)
    {
        if (meta.Title is { } metaTitle) return metaTitle;
        if (profile.DisplayName is { } headline) return headline;
        // This applies only when neither meta nor the profile supplies a name. A display name on
        // the default profile still wins.
        if (profile.Name == "default" && profile.Title is null) return "Taltedex";

        return TitleCase(profile.Title ?? profile.Name);
    }

    /// <summary>Meta description, else capsule description, else the SOUL title when it differs from the row name.</summary>
    public static string? RoleLine(RosterProfile profile, BotMeta meta, string name)
        => meta.Description
            ?? profile.Description
            ?? (profile.Title is { } title && title != name ? title : null);

    /// <summary>
    /// True when a session holds recorded messages - per the local session metadata,
    /// or else on the gateway's message-bearing <c>last_activity</c> + preview pair
    /// (<c>Taltedex.sessionHoldsMessages</c>).
    /// </summary>
    public static bool HoldsMessages(RosterSessionRef? session)
        => session is not null
            ? session.MessageCount is { } messages ? messages > 0 : RosterText.NonBlank(session.Preview) is not null
            : false;

    /// <summary>
    /// The last message a session records + its time, regardless of group - what a
    /// bot row shows (<c>SessionMessagePreview.rowPreviewSource</c>).
    /// </summary>
    public static PreviewSource RosterPreviewOf(RosterProfile profile)
        => profile.CanonicalSession is { } session && HoldsMessages(session)
            ? new(session, session.LastActive.GetValueOrDefault(),
                RosterPreview.RowPreview(session.Preview, null))
            : new(null, 0, "");

    /// <summary>
    /// The roster row's own latest activity - what the list sorts by, always the
    /// canonical session the row was built from (<c>BotRosterProfile.rosterTime</c>).
    /// </summary>
    public static double RosterTime(RosterProfile profile)
        => profile.CanonicalSession is { } session && HoldsMessages(session) ? session.LastActive.GetValueOrDefault() : 0;

    /// <summary>
    /// Newest message first, epoch ms; a row with no message yet sorts by when the
    /// bot was made (<c>BotRosterProfile.listSortTime</c>).
    /// </summary>
    public static double SortTime(RosterProfile profile, BotMeta meta)
    {
        // Roster time is in epoch seconds, and the result is in milliseconds. For example, 12.5 s
        // becomes 12500.
        double roster = RosterTime(profile) * 1000;
        // A row with messages but no recorded time also reads 0 here, and so sorts by its creation
        // time.
        return roster == 0 ? meta.Created ?? 0 : roster;
    }

    /// <summary>
    /// The row's latest message text + its time, epoch seconds - one pair, never
    /// mixed across sessions (<c>BotRosterProfile.messagePreviewSource</c>).
    /// </summary>
    public sealed record PreviewSource(RosterSessionRef? Session, double Time, string Preview);

    /// <summary>What a failed call means about the gateway, parsed from its exception
    /// message.</summary>
    private static readonly Regex Busy = new(@"timed?\s*out|timeout|overloaded|too many requests|\b429\b|\b503\b|pool (?:is )?(?:full|exhausted)|busy", RegexOptions.IgnoreCase);
    /// <summary>
    /// The "\b" around 429 and 503 keeps those codes from matching inside a longer number.
    /// </summary>
    private static readonly Regex NotConnected = new(@"gateway unavailable|not connected|connection closed|connection reset|ECONNRESET", RegexOptions.IgnoreCase);

    /// <summary>
    /// The typed status or code is checked first. Any exception whose message matches Busy counts
    /// too, and it may also match NotConnected.
    /// </summary>
    public static bool IsGatewayBusy(Exception e) =>
        e is Net.GatewayException { Status: 429 or 503 }
            or Net.GatewayException { Code: "timeout" }
            or Net.GatewayException { NotSentBecause: "timeout" }
        || Busy.IsMatch(e.Message);

    public static bool IsGatewayNotConnected(Exception e) => NotConnected.IsMatch(e.Message);
}
