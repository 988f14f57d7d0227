/*
 * Packs key-value pairs into one semicolon-joined string and reads them back. Each key and value
 * is escaped, so separators inside it cannot split or merge pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Taltedex.Core.Notifications;

/// Encode and decode `key=value;key=value` request data, escaping `%`, `;`, and `=` so any value round-trips.
public static class NotificationArguments
{
    public static string Encode(IEnumerable<KeyValuePair<string, string>> pairs) =>
        string.Join(";", pairs.Select(kv => Escape(kv.Key) + "=" + Escape(kv.Value)));

    public static IReadOnlyList<KeyValuePair<string, string>> Decode(string raw)
    {
        var pairs = new List<KeyValuePair<string, string>>();
        if (string.IsNullOrEmpty(raw)) return pairs;
        foreach (var part in raw.Split(';'))
        {
            if (part.Length == 0) continue;
            // The first '=' splits, since an escaped key holds none. A part without one becomes a
            // key with an empty value.
            int eq = part.IndexOf('=');
            pairs.Add(eq >= 0
                ? new KeyValuePair<string, string>(Unescape(part[..eq]), Unescape(part[(eq + 1)..]))
                : new KeyValuePair<string, string>(Unescape(part), ""));
        }
        return pairs;
    }

    private static string Escape(string s) => s.Replace("%", "%25").Replace(";", "%3B").Replace("=", "%3D");
    /// <summary>
    /// %25 is undone last, so "%253B" becomes "%3B", not ";". Escape likewise replaces % first.
    /// </summary>
    private static string Unescape(string s) => s.Replace("%3B", ";").Replace("%3b", ";")
        .Replace("%3D", "=").Replace("%3d", "=").Replace("%25", "%");
}
