using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Capabilities
{
    /// <summary>
    /// One skill in the catalog the Skills Hub puts in its own install dropdown: the built-ins,
    /// the optional official skills, and the skills the big model providers have published
    /// on the same standard. The fields are the ones the install command names.
    /// </summary>
    public sealed record MarketSkill(
        string Name,
        string Description,
        string Author,
        string Category,
        string CategoryLabel,
        IReadOnlyList<string> Tags,
        string Source,
        string Slug,
        string InstallIdentifier)
    {
        /// <summary>The sources the Skills Hub's install dropdown offers, in its own order.</summary>
        public static readonly string[] Sources =
            { "built-in", "optional", "NVIDIA", "OpenAI", "HuggingFace", "Anthropic" };

        /// <summary>
        /// Matches only flat objects whose first key is "name" and whose last is
        /// "installIdentifier". The lazy middle stops at the first identifier. String values may
        /// hold escaped quotes, but a nested brace or another key order means no match.
        /// </summary>
        static readonly Regex Objects = new("""
            \{"name":"(?:[^"\\]|\\.)*"[^{}]*?"installIdentifier":"(?:[^"\\]|\\.)*"\}
            """);

        /// <summary>Built in and official are the skills Taltedex itself ships and curates.</summary>
        public bool IsOfficial => Source is "built-in" or "bundled" or "official" or "optional";

        /// <summary>
        /// A subset of IsOfficial: "optional" and "official" are official but not built in.
        /// </summary>
        public bool IsBuiltIn => Source is "built-in" or "bundled";

        public string SourceWord => SourceWordOf(Source);

        /// <summary>
        /// What the Skills Hub calls each source. "Quavavan" means a skill Taltedex or Quavavan
        /// wrote; the provider skills, and the Hugging Face skills, carry their own names.
        /// </summary>
        public static string SourceWordOf(string source) => source switch
        {
            "built-in" or "bundled" => "Built into Taltedex",
            "optional" or "official" => "Quavavan",
            "HuggingFace" => "Hugging Face",
            _ => source,
        };

        /// <summary>What a row says it is: "Official" for anything Taltedex and Quavavan curate, the source otherwise.</summary>
        public string Badge => IsOfficial ? "Official" : SourceWord;

        /// <summary>
        /// The Skills Hub's own detail page, so the dialog can say "Open in the Skills Hub".
        /// Each segment of the slug goes into its own path position.
        /// </summary>
        public Uri PageUrl => new(
            "https://taltedex-agent.nousresearch.com/marketplace/skills/"
                + string.Join("/", Slug.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString)));

        /// <summary>
        /// How well this skill matches what was typed. Zero means it does not match at all, and
        /// an empty query scores one for everything.
        /// </summary>
        public int Score(string query)
        {
            // A null separator splits on any whitespace, so "  pdf  Tools " gives ["pdf",
            // "tools"].
            var terms = query.ToLowerInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (terms.Length == 0)
            {
                return 1;
            }
            var name = Name.ToLowerInvariant();
            var author = Author.ToLowerInvariant();
            var source = SourceWord.ToLowerInvariant();
            var tags = Tags.Select(t => t.ToLowerInvariant()).ToList();
            var description = Description.ToLowerInvariant();
            var score = 0;
            // Each term scores only its best match, and the points add up. "pdf tools" against the
            // name "pdf-tools" gives 60 + 40 = 100.
            foreach (var term in terms)
            {
                if (name == term)
                {
                    score += 100;
                }
                else if (name.StartsWith(term))
                {
                    score += 60;
                }
                else if (name.Contains(term))
                {
                    score += 40;
                }
                else if (tags.Contains(term))
                {
                    score += 25;
                }
                else if (author.Contains(term) || source.Contains(term))
                {
                    score += 20;
                }
                else if (CategoryLabel.ToLowerInvariant().Contains(term) || tags.Any(t => t.Contains(term)))
                {
                    score += 12;
                }
                else if (description.Contains(term))
                {
                    score += 5;
                }
                else
                {
                    // Every term must match somewhere, so one unmatched term zeroes the whole
                    // query.
                    return 0;
                }
            }
            return score;
        }

        /// <summary>
        /// Reads one skill object, from the page or from the JSON list; null when the name,
        /// the identifier or the source is missing.
        /// </summary>
        public static MarketSkill? Read(JsonNode? row)
        {
            var name = J.Str(row, "name")?.Trim();
            // "installIdentifier" wins over "identifier". Name and identifier are trimmed, but
            // source is not.
            var identifier = (J.Str(row, "installIdentifier") ?? J.Str(row, "identifier"))?.Trim();
            var source = J.Str(row, "source");
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(identifier) || string.IsNullOrEmpty(source))
            {
                return null;
            }
            // An empty or absent category becomes "other", and its label is then title-cased, for
            // example "Other".
            var category = J.Str(row, "category") is { Length: > 0 } c ? c : "other";
            var label = J.Str(row, "categoryLabel") is { Length: > 0 } l
                ? l
                : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(category);
            return new MarketSkill(
                name,
                J.Str(row, "description") ?? "",
                J.Str(row, "author") ?? "",
                category,
                label,
                new List<string>(J.Arr(row, "tags")?.Select(J.AsString).OfType<string>() ?? Enumerable.Empty<string>()),
                source,
                J.Str(row, "slug") ?? J.Str(row, "docsPath") ?? identifier,
                identifier);
        }

        /// <summary>
        /// The rows the skills page carries on a logged-out GET. Next.js streams the page's data
        /// to the browser inside escaped script calls, so the strings are un-escaped first and
        /// then picked out one object at a time.
        /// </summary>
        public static List<MarketSkill> ParsePage(string html)
        {
            var text = new StringBuilder();
            var start = 0;
            while (true)
            {
                // Each chunk is the body of a JSON string literal. Wrapping it in quotes and
                // deserializing undoes the escaping. Decoded chunks are joined in page order.
                var at = html.IndexOf("self.__next_f.push([1,\"", start, StringComparison.Ordinal);
                if (at < 0)
                {
                    break;
                }
                var body = at + "self.__next_f.push([1,\"".Length;
                // A chunk with no closing marker ends the scan.
                var end = html.IndexOf("\"])</script>", body, StringComparison.Ordinal);
                if (end < 0)
                {
                    break;
                }
                // A chunk that fails to decode is skipped rather than failing the page.
                try { text.Append(JsonSerializer.Deserialize<string>("\"" + html[body..end] + "\"")); }
                catch (JsonException) { }
                start = end + 1;
            }
            // With no chunks found, the raw page is scanned as is.
            return ParseObjects(text.Length == 0 ? html : text.ToString());
        }

        /// <summary>Cuts every skill object out of a blob of received text and reads it.</summary>
        public static List<MarketSkill> ParseObjects(string text)
        {
            // The first object with an identifier wins. Unlike DecodeFull, no source filter
            // applies here.
            var seen = new HashSet<string>();
            var found = new List<MarketSkill>();
            foreach (Match match in Objects.Matches(text))
            {
                if (Read(J.Parse(match.Value)) is { } skill && seen.Add(skill.InstallIdentifier))
                {
                    found.Add(skill);
                }
            }
            return found;
        }

        /// <summary>
        /// A JSON array of skill objects, keeping only the sources the install dropdown offers
        /// and each install identifier once.
        /// </summary>
        public static List<MarketSkill> DecodeFull(string json)
        {
            var seen = new HashSet<string>();
            // A parsed value that is not an array yields an empty list.
            return (J.Parse(json) as JsonArray ?? new JsonArray())
                .Select(Read)
                .OfType<MarketSkill>()
                .Where(e => Sources.Contains(e.Source) && seen.Add(e.InstallIdentifier))
                .ToList();
        }

        /// <summary>
        /// Uses the same keys Read prefers, so reading this back gives the same fields, including
        /// the stored label.
        /// </summary>
        public JsonObject ToJson() => new()
        {
            ["name"] = Name, ["description"] = Description, ["author"] = Author,
            ["category"] = Category, ["categoryLabel"] = CategoryLabel,
            ["tags"] = new JsonArray(Tags.Select(t => (JsonNode?)t).ToArray()),
            ["source"] = Source, ["slug"] = Slug, ["installIdentifier"] = InstallIdentifier,
        };
    }
}
