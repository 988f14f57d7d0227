/*
 * Checks a plugin's git address and optional pinned commit before they are sent. CheckRepo trims
 * the input and accepts https URLs with a host, git@host:path addresses or owner/name shorthand;
 * RefValid accepts a blank ref or a full commit hash.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Capabilities;

/// <summary>Client-side checks on a plugin's git address and pinned commit.</summary>
public static class PluginRepo
{
    public enum Check { Empty, Ok, Insecure, Invalid }

    public static Check CheckRepo(string raw)
    {
        var repo = raw.Trim();
        if (repo.Length == 0) return Check.Empty;
        if (repo.Length > 500 || repo.StartsWith('-') || repo.Any(c => char.IsWhiteSpace(c) || c < ' ' || c == 0x7F))
            return Check.Invalid;
        if (repo.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return Uri.TryCreate(repo, UriKind.Absolute, out var uri) && uri.Host.Length > 0 ? Check.Ok : Check.Invalid;
        if (Regex.IsMatch(repo, @"^git@[A-Za-z0-9.-]+:[\w.~/-]+$", RegexOptions.ECMAScript)) return Check.Ok;
        if (Regex.IsMatch(repo, @"^[A-Za-z0-9_.-]+/[A-Za-z0-9_.-]+$")) return Check.Ok;
        return Regex.IsMatch(repo, @"^[a-z][a-z0-9+.-]*:", RegexOptions.IgnoreCase) ? Check.Insecure : Check.Invalid;
    }

    public static bool RefValid(string raw)
    {
        var value = raw.Trim();
        // A blank ref passes; otherwise exactly 40 hex digits, so abbreviated hashes fail.
        return value.Length == 0 || Regex.IsMatch(value, @"^[0-9a-fA-F]{40}$");
    }
}
