using System.IO;
using System.Linq;
using Taltedex.Core.Briefs;
using IxdaZo.Services;

namespace IxdaZo.Features.Briefs;

/// <summary>The signed-in account's briefs: one <see cref="BriefsStore"/> per account, kept in a
/// file of its own under the app's root.</summary>
public static class BriefsHub
{
    /// <summary>The current account's store; null while nobody is signed in.</summary>
    public static BriefsStore? Current { get; private set; }

    static string? _account;

    public static string CachePath(string accountKey) => Path.Combine(AppPaths.Root, "briefs",
        new string(accountKey.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray()) + ".json");

    /// <summary>Points Current at this account's store, built from its file on first use.</summary>
    internal static void Use(string? accountKey)
    {
        if (accountKey == _account) return;
        _account = accountKey;
        if (accountKey is null) { Current = null; return; }
        Directory.CreateDirectory(Path.GetDirectoryName(CachePath(accountKey))!);
        Current = new BriefsStore(CachePath(accountKey));
    }
}
