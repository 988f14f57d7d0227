using System.Text.RegularExpressions;
using Taltedex.Core.Net;

namespace Taltedex.Core.Capabilities;

public static class ConnectorLogs
{
    static readonly Regex Marker = new(@"^=+ starting MCP server '(.+)' =+$");

    /// Everything written since the last start of <paramref name="name"/>, up to the next server's start.
    public static List<string>? Section(IReadOnlyList<string> lines, string name)
    {
        int? start = null;
        for (var i = 0; i < lines.Count; i++)
        {
            var m = Marker.Match(lines[i].Trim());
            // The loop goes on to the end, so the last start of this server wins and earlier runs
            // are skipped. The name match is exact and case-sensitive.
            if (m.Success && m.Groups[1].Value == name) start = i;
        }
        // Null means the server never started. An empty list means it started but wrote nothing.
        if (start is not { } from) return null;
        var section = new List<string>();
        foreach (var line in lines.Skip(from + 1))
        {
            // The next start of any server ends the section. Kept lines stay untrimmed.
            if (Marker.IsMatch(line.Trim())) break;
            section.Add(line);
        }
        return section;
    }

    /// The last 500 lines, each cut at 2000 characters and masked.
    public static List<string> Clean(IReadOnlyList<string> lines)
    {
        return lines.Skip(Math.Max(0, lines.Count - 500))
            .Select(line =>
            {
                // The line is cut before masking, so a 2500-character line becomes its first 2000
                // characters masked, plus "…".
                var shown = McpEntryMask.Phone.Text(line.Length > 2000 ? line[..2000] : line);
                return line.Length > 2000 ? shown + "…" : shown;
            }).ToList();
    }
}
