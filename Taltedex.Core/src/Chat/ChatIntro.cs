using Taltedex.Core.Model;
using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Chat;

// What an empty transcript shows: the centered intro circle behind the messages
// (see ChatIntroMode for the cases and the pinned order the choice runs in).
// Also the settings toggle, on by default, kept in Store under Key.
public static class ChatIntroModeExtensions
{
    // Only the idle Empty card wears the circle.
    public static bool ShowsIntro(this ChatIntroMode mode) => mode == ChatIntroMode.Empty;
}

public static class ChatIntro
{
    public const string Key = "hqn.introSplash";                      // absent or anything but "false" => on
    public const string Fallback = "No messages yet. Say hello.";     // the body when the metadata has nothing to offer
    public const string OffLabel = "No messages yet";

    public static IPreferences Store { get; set; }

    public static event Action Changed;

    /// <summary>
    /// A null store also counts as on, since the lookup yields null rather than "false".
    /// </summary>
    public static bool IsOnIn(IPreferences store) => store?.Get(Key) != "false";

    public static bool SetIn(IPreferences store, bool on)
    {
        // No write and no Changed when there is no store or the value already matches, so
        // listeners hear only real changes.
        if (store is null || on == IsOnIn(store)) return false;
        // Turning on writes null rather than "true". Anything but "false" reads as on.
        store.Set(Key, on ? null : "false");
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// The setter drops SetIn's result, so a missing Store makes the set a silent no-op.
    /// </summary>
    public static bool IsOn { get => IsOnIn(Store); set => SetIn(Store, value); }

    // The decision itself, store and intro state passed in so the pinned order is testable.
    public static ChatIntroMode ModeFor(int rows, bool hiddenRows, bool room, ChatOpenPhase phase, bool splashOn)
    {
        // The order matters. Loading wins over hidden rows, hidden rows hide Failed, and room only
        // suppresses the idle cases.
        if (rows > 0) return ChatIntroMode.None;     // transcript content owns the area
        if (phase == ChatOpenPhase.Loading) return ChatIntroMode.Loading;
        if (hiddenRows) return ChatIntroMode.None;
        if (phase == ChatOpenPhase.Failed) return ChatIntroMode.Failed;
        if (room) return ChatIntroMode.None;
        return splashOn ? ChatIntroMode.Empty : ChatIntroMode.Blank;
    }

    // The two lines the circle body shows: the role as the head line unless it only repeats
    // the name, and the about text as the body unless it repeats the head line.
    public static (string Head, string Body) Lines(string name, string role, string about)
    {
        string r = (role ?? "").Trim();
        // Name must be non-null. Role "atlas" beside name "Atlas" gives no head line. The
        // body-to-head comparison is case-sensitive.
        string head = r.Length > 0 && !string.Equals(r, name.Trim(), StringComparison.OrdinalIgnoreCase) ? r : null;
        string a = (about ?? "").Trim();
        string body = a.Length > 0 && a != head ? a : null;
        return (head, body);
    }

    // The circle's one body line: metadata sentences when there are any, the fallback
    // when there aren't.
    public static string Body((string Head, string Body) lines) => lines.Body ?? Fallback;

    // The name the introduction opens with: the roster's name, else "Taltedex" for the default
    // and the empty profile, else the profile in Title Case.
    public static string BotName(string rosterName, string profile) =>
        !string.IsNullOrWhiteSpace(rosterName) ? rosterName.Trim()
        : profile is "" or "default" ? "Taltedex"
        : Bot.TitleCase(profile);

    // The conversation-title test: trimmed and case-insensitive.
    public static bool IsUnnamed(string title) =>
        (title ?? "").Trim().ToLowerInvariant() is "" or "new chat" or "untitled chat";

    public static bool CanName(string title) =>
        title != "Bot Chat" && IsUnnamed(title);
}
