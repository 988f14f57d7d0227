using System.Text.Json.Nodes;

namespace Taltedex.Core.Tasks
{
    /// <summary>A staged task idea: a title and one line of why, with the bot,
    /// due date, section, origin and creation time when the server sends them.
    /// "reason" is read when "why" is missing.</summary>
    public sealed record TaskIdea(string Id, string Title, string Why, string? Bot = null,
                                  string? Due = null, string? Section = null,
                                  TodoFrom? From = null, string? CreatedAt = null)
    {
        /// <summary>What the bot could do for it, and where the idea came from in words; null when
        /// not sent. A bot helps only with an idea it says how.</summary>
        public string? Help { get; init; }
        public string? Source { get; init; }
        public bool BotHelps => !string.IsNullOrWhiteSpace(Help);

        public static TaskIdea? FromJson(JsonNode n)
        {
            // Anything other than a JSON object yields no idea.
            if (n is not JsonObject) return null;
            var id = J.Text(n, "id");
            // An idea without an id is dropped. A missing title or why becomes an empty string,
            // while the optional fields stay null.
            return id is null ? null : new TaskIdea(
                id, J.Str(n, "title") ?? "", J.Str(n, "why") ?? J.Str(n, "reason") ?? "",
                J.Text(n, "bot"), J.Text(n, "due"), J.Text(n, "section"),
                TodoFrom.From(J.Get(n, "from")), J.Text(n, "created_at"))
            {
                Help = J.Text(n, "help"),
                Source = J.Text(n, "source"),
            };
        }
    }
}
