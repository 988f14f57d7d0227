/*
 * Builds a fixed index of settings entries and looks them up by free text. Each entry carries a
 * label, a context heading, keywords and a target string; the theme entry's keywords also include
 * every skin label from SkinCatalog, lowercased. Results folds the query and each entry's text the
 * same way through Normalize, then keeps entries whose text contains every query word. It returns
 * pages before other entries, with one entry per context and label pair, up to a limit. Category
 * maps a target string to the settings district that shows it, and ActionId strips the "action:"
 * prefix from action targets, which Category files under About.
 */
using System.Text;

namespace Taltedex.Core.Settings;

/// <summary>
/// Finds preferences from the few ideas someone still remembers. The index
/// comes from the districts that exist today, not from a translated outline.
/// </summary>
public static class SettingsSearch
{
    /// <summary>What's after this prefix is an action, rather than a place to
    /// go to: `action:export`, `action:reset`.</summary>
    public const string ActionPrefix = "action:";

    /// <summary>Skin names are part of searching by theme,
    /// and come from the catalogue rather than a list kept beside it.</summary>
    public static readonly string[] ThemeKeywords =
        ["theme", "skin", "colours", "colors", "desktop themes", "accent", "accent color", "rose pine", "high contrast"];

    /// <summary>The districts, and the preferences that live there, for as long
    /// as those districts do.</summary>
    public static IReadOnlyList<SettingsSearchEntry> Index { get; } =
    [
        // Pages.
        new("page:gateway", "Gateway", "", ["gateways", "connection", "address"], "gateway", IsPage: true),
        new("page:notifications", "Notifications", "", ["alerts", "push", "notify"], "notifications", IsPage: true),
        new("page:sessions", "Archiving & Project Folder", "",
            ["sessions", "archive", "chats", "project folder", "chat folder", "retention"], "sessions", IsPage: true),
        new("page:voice", "Voice", "Taltedex", ["talk", "read aloud", "voice memo", "speech"], "voice", IsPage: true),
        new("page:about", "About", "", ["version", "support", "privacy", "build", "app version"], "about", IsPage: true),

        // About / diagnostics.
        new("app:diagnostics", "Diagnostics", "About",
            ["errors", "bug report", "debug", "logs", "connection details", "copy"], "diagnostics", IsPage: false),
        new("app:detailed-log", "Detailed Logging", "About", ["logs", "debug", "diagnostics", "verbose"], "about:detailed-log", IsPage: false),
        new("app:share-logs", "Share Logs", "Diagnostics", ["crash", "logs", "zip"], "diagnostics", IsPage: false),

        // Appearance and skins.
        new("app:theme", "Theme", "Appearance", [.. ThemeKeywords, .. SkinCatalog.All.Select(s => s.Label.ToLowerInvariant())], "theme", IsPage: false),
        new("app:desktop-look", "Desktop Look", "Appearance", ["square corners", "desktop app", "flat"], "row:desktop-look", IsPage: false),
        new("app:high-contrast", "High Contrast", "Theme", ["contrast", "accessibility", "flat themes"], "theme", IsPage: false),
        new("app:working-ring", "Working Ring", "Appearance",
            ["working animation", "ring", "arc", "outline", "glow", "spinner", "busy", "running", "motion"], "row:working-ring", IsPage: false),
        new("app:density", "Density", "Appearance",
            ["compact", "dense", "smaller rows", "fit more", "ui scale", "zoom", "smaller text"], "row:density", IsPage: false),
        new("app:ui-scale", "UI Scale", "Theme",
            ["text size", "bigger text", "smaller text", "larger", "zoom", "make text bigger",
             "font", "font size", "type size"],
            "row:ui-scale", IsPage: false),
        new("app:chat-bubbles", "Chat Bubbles", "Appearance",
            ["bubble corners", "rounded corners", "message corners", "glass bubbles", "tinted bubbles"], "chat-bubbles", IsPage: false),
        new("app:appearance", "Light or Dark", "Appearance", ["appearance", "dark", "light", "theme", "mode"], "row:appearance", IsPage: false),
        new("app:tab-order", "Sidebar", "Appearance",
            ["tabs", "tab bar", "tab order", "reorder", "rearrange", "organize", "move tabs", "sessions first",
             "sidebar", "hide tabs", "hide bots", "custom tabs", "add a tab", "files tab"], "sidebar", IsPage: false),
        new("app:backgrounds", "Backgrounds", "Appearance",
            ["wallpaper", "background", "chat background", "app background", "solid", "photo", "dim", "blur", "studio matte"], "backgrounds", IsPage: false),
        new("app:thinking-bar", "Thinking Bar", "Appearance", ["thinking", "reasoning", "thought", "progress", "bar"], "row:thinking-bar", IsPage: false),
        new("app:chats-under-bots", "Chats Under Bots", "Appearance",
            ["sidebar", "recent chats", "bots", "nested", "limit"], "row:chats-under-bots", IsPage: false),

        // Gateway connection.
        new("app:gateways", "Gateways", "Gateway",
            ["switch gateway", "add gateway", "another gateway", "accounts", "servers", "connection"], "gateway", IsPage: false),
        new("app:sign-out", "Sign Out", "Gateway",
            ["log out", "logout", "signout", "account", "disconnect", "connection"], "gateway", IsPage: false),

        // Bot notifications.
        new("app:enable-notifications", "Enable Notifications", "Notifications",
            ["notifications", "alerts", "push", "turn off", "notify"], "notifications", IsPage: false),
        new("app:previews", "Show Previews", "Notifications",
            ["previews", "alerts", "message text", "lock screen"], "notifications", IsPage: false),
        new("app:banners", "Bot Activity Banners", "Notifications", ["banners", "alerts", "peek", "in-app"], "notifications", IsPage: false),

        // Chat.
        new("app:fewer-timestamps", "Fewer Timestamps", "Chat", ["timestamps", "times", "dates", "day line", "clock",
            "Shows a day line only when the date changes, and a time only under the bot’s replies."], "row:fewer-timestamps", IsPage: false),
        new("app:tool-call-style", "Tool Call Style", "Chat", ["tool calls", "steps", "bubbles", "rows", "telegram", "commands"], "tool-calls", IsPage: false),
        new("app:tool-calls", "Tool Calls After Reply", "Chat", ["tool calls", "steps", "hide steps", "keep"], "tool-calls", IsPage: false),
        new("app:attachment-limit", "Largest Attachment", "Chat", ["megabytes", "size", "file size", "limit", "mb", "upload"], "row:attachment-limit", IsPage: false),
        new("app:intro-splash", "Greeting on Empty Chats", "Chat", ["intro splash", "intro", "greeting", "empty chat", "face", "welcome"], "row:intro-splash", IsPage: false),
        new("app:file-browser", "Files Button in Chats", "Chat", ["file browser", "files", "folder", "project folder", "workspace"], "row:file-browser", IsPage: false),
        new("app:message-reactions", "Message Reactions", "Chat", ["reactions", "tapback", "tapbacks", "emoji", "react", "like",
            "Adds Tapbacks to a message’s menu, and lets the bot react to yours."], "row:message-reactions", IsPage: false),

        // Sounds.
        new("app:completion-sound", "Completion Sound", "Sounds", ["sound", "chime", "cue", "reply finished"], "row:completion-sound", IsPage: false),
        new("app:sound", "Sound", "Sounds", ["chime", "preset", "preview", "tone"], "row:sound", IsPage: false),
        new("app:licenses", "Open-Source Licenses", "About", ["licence", "license", "open source"], "licenses", IsPage: false),

        // Sessions.
        new("app:default-folder", "Default Project Folder", "Archiving & Project Folder",
            ["folder", "directory", "project", "workspace", "cwd", "new chat"], "sessions", IsPage: false),
        new("app:working-directory", "Working Directory", "Taltedex",
            ["default project", "folder", "directory", "cwd", "terminal", "workspace"], "sessions", IsPage: false),
        new("app:new-chat-project", "Ctrl+N Project", "Chat",
            ["ctrl n", "shortcut", "default project", "folder", "workspace"], "sessions", IsPage: false),
        new("app:auto-archive", "Auto-Archive Stale Chats", "Archiving & Project Folder",
            ["archive", "old chats", "retention", "inactive"], "sessions", IsPage: false),
        new("app:read-replies", "Read Replies Aloud", "Voice", ["read aloud", "speak replies", "auto speak", "voice", "tts"], "voice", IsPage: false),
        new("app:send-on-release", "Send Memo on Release", "Voice", ["voice memo", "hold to record", "review", "mic"], "voice", IsPage: false),
        new("app:browser-cloud", "Browser Use Cloud", "Taltedex",
            ["browser", "cloud", "chrome", "watch browser", "api key"], "browser-cloud", IsPage: false),

        // Actions: things that do something rather than something to set.
        new("action:export", "Export Settings…", "About", ["export", "backup", "save settings", "download"], "action:export", IsPage: false),
        new("action:import", "Import Settings…", "About", ["import", "restore", "load settings", "upload"], "action:import", IsPage: false),
        new("action:clear-models", "Clear Model Favorites…", "About",
            ["favorites", "favourites", "starred models", "recent models", "unstar", "clear"], "action:clear-models", IsPage: false),
        new("action:reset", "Reset to Defaults…", "About", ["reset", "defaults", "factory", "restore defaults"], "action:reset", IsPage: false),
    ];

    /// <summary>
    /// Case- and accent-insensitive, with runs of white space collapsed to one
    /// space, so searching "cafe" finds "Café".
    /// </summary>
    public static string Normalize(string text)
    {
        // Decomposing to FormD splits a precomposed letter into its base letter plus combining
        // marks, so "é" becomes "e" followed by a combining acute accent that the loop below can
        // drop.
        var formD = text.Normalize(NormalizationForm.FormD);
        // The decomposed length is an upper bound for the output, since the loop only removes
        // characters.
        var sb = new StringBuilder(formD.Length);
        // Only characters in the NonSpacingMark category are dropped, checked one UTF-16 char at a
        // time. Spacing and enclosing marks stay, and each surrogate half reports Surrogate, so
        // characters outside the basic plane pass through unchanged.
        foreach (var c in formD)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        // Recomposing to FormC rejoins whatever decomposed sequences survive the filter. The
        // invariant lowercase then folds case the same way whatever the current culture is.
        var folded = sb.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();
        // Splitting with a null separator breaks on any white-space character, and
        // RemoveEmptyEntries drops the empty pieces from leading, trailing or repeated spaces. For
        // example, "  Café\tAu  Lait " becomes "cafe au lait", and an all-blank string becomes "".
        return string.Join(' ', folded.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Every word of the query has to appear somewhere on the entry, in its
    /// label, its page or its keywords, in any order. That lets "high
    /// contrast theme" find "High Contrast" and "blue theme" find the skin,
    /// while an unrelated keyword of one word no longer smears in on its own.
    /// </summary>
    public static IReadOnlyList<SettingsSearchEntry> Results(string query,
        IEnumerable<SettingsSearchEntry> entries, int limit = 60)
    {
        // Normalize has already collapsed white space to single spaces, so splitting on ' ' gives
        // the words. "High  Contrast" yields ["high", "contrast"], and an empty or blank query
        // yields no terms.
        var terms = Normalize(query).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        bool Matches(SettingsSearchEntry e) =>
            terms.All(Normalize(string.Join(' ', [e.Label, e.Context, .. e.Keywords])).Contains);
        // With no terms, All would be true for every entry, so a blank query would list the whole
        // index. Returning an empty list here avoids that.
        if (terms.Length == 0) return Array.Empty<SettingsSearchEntry>();
        // The entries are copied into a list once because they are walked twice below, once for
        // pages and once for the rest.
        var all = entries.ToList();
        // Pages first, then anything else, and only one route to a place.
        var seen = new HashSet<string>();
        // The seen set holds one key per context and label pair, so the first entry with a given
        // pair wins and later ones with the same pair are skipped.
        var results = new List<SettingsSearchEntry>();
        // Where keeps the input order inside each group. Results therefore list every matching
        // page in index order, then every other match in index order, with no ranking by
        // closeness.
        foreach (var e in all.Where(e => e.IsPage).Concat(all.Where(e => !e.IsPage)))
        {
            // Each term only has to be a substring of the entry's label, context and keywords
            // joined by spaces and normalized. Matching is not by whole words, so "con" matches
            // "contrast". For "high contrast theme", the High Contrast entry's text "high contrast
            // theme contrast accessibility flat themes" contains all three terms, so it matches.
            // Entry text is normalized again on each call.
            if (!Matches(e)) continue;
            // The NUL character keeps the two parts apart, so context "ab" with label "c" and
            // context "a" with label "bc" give different keys. Because pages come first, a page
            // beats any later entry with the same pair. The target is not part of the key, so two
            // entries that differ only by target collapse into one.
            if (!seen.Add(Normalize(e.Context) + "\0" + Normalize(e.Label))) continue;
            results.Add(e);
            // The count is checked after adding, so a limit of 60 returns at most 60 entries. A
            // limit of zero or below never equals the count once it is at least one, so it leaves
            // the list uncapped.
            if (results.Count == limit) break;
        }
        // The list can be empty when nothing matches, and it never holds two entries with the same
        // normalized context and label.
        return results;
    }

    /// <summary>Which district answers to a search target. Null when it names none.</summary>
    public static SettingsCategory? Category(string target) => target switch
    {
        "theme" or "chat-bubbles" or "row:ui-scale" or "backgrounds" or "row:density" or "row:appearance"
            or "row:desktop-look" or "row:working-ring" or "row:thinking-bar" or "row:high-contrast"
            or "row:chats-under-bots" or "sidebar" => SettingsCategory.Appearance,
        "notifications" => SettingsCategory.General,
        "row:file-browser" or "row:intro-splash" or "row:fewer-timestamps" or "row:attachment-limit"
            or "tool-calls" or "row:message-reactions" => SettingsCategory.Chat,
        "row:completion-sound" or "row:sound" => SettingsCategory.Sounds,
        "voice" or "gateway" or "browser-cloud" or "sessions" => SettingsCategory.Gateway,
        "about" or "diagnostics" or "licenses" or "about:detailed-log" => SettingsCategory.About,
        _ when ActionId(target) is not null => SettingsCategory.About,
        _ => null,
    };

    /// <summary>The action behind a search target, without its prefix.</summary>
    public static string? ActionId(string target) =>
        target.StartsWith(ActionPrefix, StringComparison.Ordinal) && target.Length > ActionPrefix.Length
            ? target[ActionPrefix.Length..] : null;
}
