using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Insights;

/// A gateway log reply turned into displayable lines (ADR 0032): lines end in a line ending, and the
/// listbox draws one item per embedded line break. A structurally malformed reply gives no lines to show.
public static class LogLines
{
    /// <summary>
    /// A missing lines array gives an empty list, entries that aren't strings are dropped, and
    /// trailing line endings are cut so each line draws as one item.
    /// </summary>
    public static List<string> Parse(JsonNode json) =>
        (J.Arr(json, "lines") ?? new JsonArray()).Select(v => v is JsonValue j && j.TryGetValue(out string s)
                ? s.TrimEnd('\n', '\r')
                : null).OfType<string>().ToList();


    /// The level one log line was written at, read at its start only (ADR 0032). A line taken from inside
    /// another level's message is not a match.
    public static LogLineLevel Level(string line)
    {
        // Only the first 60 characters and first four words are tested. A level word further in,
        // or in another case like "error", is never matched. An empty line gives None.
        foreach (string token in line[..Math.Min(60, line.Length)]
                     .Split(' ', 5, StringSplitOptions.RemoveEmptyEntries).Take(4))
        {
            switch (token)
            {
                // The earliest matching word decides.
                case "ERROR" or "CRITICAL" or "[ERROR]" or "[CRITICAL]":
                    return LogLineLevel.Error;
                case "WARNING" or "WARN" or "[WARNING]" or "[WARN]":
                    return LogLineLevel.Warning;
            }
        }

        return LogLineLevel.None;
    }


    /// The words for a failed log load, naming what is on screen now when that is not what was asked
    /// for (ADR 0032). Shared so the two platforms speak identical text.
    public static string RefreshFailedText(LogLevelFilter shown, LogLevelFilter asked) =>
        shown != asked
            ? $"Couldn’t load {asked.Title().ToLowerInvariant()}. Showing {(shown == LogLevelFilter.All ? "every level" : shown.Title().ToLowerInvariant() + " only")}."
            : "Couldn’t refresh. Showing the last lines.";


    /// The notice shown when a filter is on but the log holds none of that level (ADR 0032).
    public static string EmptyText(LogLevelFilter shown) =>
        shown == LogLevelFilter.All
            ? "The gateway’s log is empty."
            : $"The gateway’s recent log has no {shown.Title().ToLowerInvariant()}.";


    /// The title of that empty notice.
    public static string EmptyTitle(LogLevelFilter shown) =>
        shown == LogLevelFilter.All ? "No Logs" : $"No {shown.Title()}";
}
