using System.Collections.Generic;
using System.Linq;

namespace Taltedex.Core.Capabilities;

/// <summary>Turns an internal id (a skin name) into text a person can read: <c>taltedex-ares</c> becomes
/// <c>Taltedex Ares</c>, <c>tron</c> becomes <c>Tron</c>. Acronyms keep their capitals. Pure, so the rule is obvious and
/// testable.</summary>
public static class DisplayName
{
    /// <summary>
    /// Keys must stay lowercase and whole words, because lookups only happen for all-lowercase ids
    /// after splitting, and the dictionary compares case-sensitively.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Words = new Dictionary<string, string>
    {
        ["ai"] = "AI", ["api"] = "API", ["aws"] = "AWS", ["cli"] = "CLI", ["css"] = "CSS", ["csv"] = "CSV",
        ["db"] = "DB", ["gcp"] = "GCP", ["hq"] = "HQ", ["html"] = "HTML", ["http"] = "HTTP", ["id"] = "ID",
        ["ios"] = "iOS", ["js"] = "JS", ["json"] = "JSON", ["llm"] = "LLM", ["macos"] = "macOS", ["mcp"] = "MCP",
        ["ocr"] = "OCR", ["pdf"] = "PDF", ["pr"] = "PR", ["prs"] = "PRs", ["rss"] = "RSS", ["sdk"] = "SDK",
        ["seo"] = "SEO", ["sms"] = "SMS", ["sql"] = "SQL", ["ssh"] = "SSH", ["stt"] = "STT", ["svg"] = "SVG",
        ["tts"] = "TTS", ["ts"] = "TS", ["ui"] = "UI", ["url"] = "URL", ["ux"] = "UX", ["xml"] = "XML",
        ["yaml"] = "YAML", ["github"] = "GitHub", ["gitlab"] = "GitLab", ["openai"] = "OpenAI",
        ["openrouter"] = "OpenRouter", ["youtube"] = "YouTube", ["linkedin"] = "LinkedIn", ["imessage"] = "iMessage",
        ["iphone"] = "iPhone", ["ipad"] = "iPad", ["whatsapp"] = "WhatsApp", ["elevenlabs"] = "ElevenLabs",
        ["deepseek"] = "DeepSeek", ["hubspot"] = "HubSpot", ["clickup"] = "ClickUp", ["posthog"] = "PostHog",
        ["pagerduty"] = "PagerDuty", ["tiktok"] = "TikTok", ["wordpress"] = "WordPress", ["xai"] = "xAI",
        ["arxiv"] = "arXiv", ["duckduckgo"] = "DuckDuckGo", ["searxng"] = "SearXNG", ["chatgpt"] = "ChatGPT",
        ["gpt"] = "GPT", ["mysql"] = "MySQL", ["postgresql"] = "PostgreSQL", ["sqlite"] = "SQLite",
        ["graphql"] = "GraphQL", ["javascript"] = "JavaScript", ["typescript"] = "TypeScript",
        ["icloud"] = "iCloud", ["applescript"] = "AppleScript", ["mongodb"] = "MongoDB",
        ["huggingface"] = "Hugging Face", ["lmstudio"] = "LM Studio", ["pypi"] = "PyPI", ["npm"] = "npm",
        ["fal"] = "FAL", ["macbook"] = "MacBook", ["imap"] = "IMAP", ["smtp"] = "SMTP", ["oauth"] = "OAuth",
        ["jira"] = "Jira", ["quavavan"] = "Quavavan",
    };

    /// <summary>A spaced-out title for a hyphenated or underscored id; mixed-case strings pass through untouched.</summary>
    public static string Title(string id)
    {
        // Surrounding spaces are trimmed first, so " tron " still counts as plain lowercase with
        // no inner space.
        var text = id.Trim();
        // Leave anything that is not plain words untouched: mixed case already reads as a name, and a space in the
        // string means it is already spaced out.
        if (text.Length == 0 || text != text.ToLowerInvariant() || text.Contains(' ')) return text;
        // Empty pieces are dropped, so p[0] always exists. For example "taltedex__ai-tts" gives
        // "Taltedex AI TTS". An id made only of separators, such as "--", has no words and comes
        // back unchanged.
        var words = text.Split(['-', '_'], System.StringSplitOptions.RemoveEmptyEntries);
        return words.Length == 0
            ? text
            : string.Join(" ", words.Select(p => Words.TryGetValue(p, out var word) ? word : char.ToUpperInvariant(p[0]) + p[1..]));
    }
}
