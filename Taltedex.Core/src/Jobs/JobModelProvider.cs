using System.Text.Json.Nodes;
using Taltedex.Core.Net;

namespace Taltedex.Core.Jobs;

/// <summary>
/// A single provider entry out of the model options, trimmed to what the
/// picker draws: one <see cref="Slug" /> → many <see cref="Models" />.
/// </summary>
public sealed record JobModelProvider(string Slug, string Name, IReadOnlyList<string> Models)
{
    /// <summary>Provider rows out of a model options body, keeping order.</summary>
    /// <remarks>
    /// Entries without a slug, repeated slugs, entries whose <c>authenticated</c> is the
    /// boolean <c>false</c>, and entries left with no usable model are skipped; models that
    /// aren't non-blank strings are dropped.
    /// </remarks>
    public static List<JobModelProvider> List(JsonNode json)
    {
        var seen = new HashSet<string>();   // slugs already listed
        var rows = new List<JobModelProvider>();
        foreach (JsonNode entry in J.Arr(json, "providers") ?? new JsonArray())
        {
            string? slug = JobJson.PgString(J.Get(entry, "slug"))?.Trim();
            // The slug is claimed before the authenticated check, so a later entry repeating the
            // slug of a skipped one is skipped as well.
            if (slug is null || slug.Length == 0 || !seen.Add(slug)) { continue; }
            // Only an explicit false skips the entry; a null result keeps it.
            if (JobJson.StrictBool(J.Get(entry, "authenticated")) == false) { continue; }

            var models = new HashSet<string>();
            IReadOnlyList<string> list = (J.Arr(entry, "models") ?? new JsonArray())
                .Select(m => JobJson.StrictString(m)?.Trim()) // not ToString: numbers and objects aren't models
                .OfType<string>()
                .Where(m => m.Length > 0 && models.Add(m))
                .ToList();
            if (list.Count == 0) { continue; }   // a gated-only provider is filtered, never shown empty
            string name = JobJson.PgString(J.Get(entry, "name"))?.Trim() ?? "";
            // A blank name falls back to the slug.
            rows.Add(new JobModelProvider(slug, name.Length == 0 ? slug : name, list));
        }
        return rows;
    }
}
