using System.Text.Json.Nodes;

namespace Taltedex.Core.Shell;

/// <summary>
/// The shape runs.json must give the proofs batch (Axiom 3): one entry per suite, in order,
/// each {"tag":"..","url":"..","places":[],"walks":[..]} with exactly the suite's tag, url and walks.
/// </summary>
public static class AppProofPlan
{
    // Each suite's tag, the address it runs at, and the walks it runs.
    private static readonly (string tag, string url, string[] walks)[] Suites =
    {
        ("composer", "http://127.0.0.1:9750", ["open-quickly", "chat-find"]),
        ("settings", "http://127.0.0.1:9830", ["settings-file"]),
        ("groups", "http://127.0.0.1:9831", ["group-room"]),
        ("sessions", "http://127.0.0.1:9771", ["new-chat-here"]),
        ("keyboard-only", "http://127.0.0.1:9862", ["keyboard-only"]),
        ("a11y-audit", "http://127.0.0.1:9861", ["a11y-audit"])
    };

    public static bool Accepts(JsonNode? extras)
    {
        // Anything but an array, null included, fails, as does an array with more or fewer suites
        // than listed.
        if (extras is not JsonArray arr || arr.Count != Suites.Length) return false;
        for (var i = 0; i < arr.Count; i++)
        {
            var (tag, url, walks) = Suites[i];
            var e = arr[i];
            // Entries are matched by position, so suites out of order fail even if each one is
            // correct.
            if (J.Str(e, "tag") != tag || J.Str(e, "url") != url) return false;
            // places must be an array with nothing in it.
            if (J.Arr(e, "places") is not { Count: 0 }) return false;
            if (J.Arr(e, "walks") is not { } w) return false;
            // Walks must match in both content and order: ["chat-find","open-quickly"] fails for
            // composer.
            if (!w.Select(J.AsString).SequenceEqual(walks)) return false;
        }
        return true;
    }
}
