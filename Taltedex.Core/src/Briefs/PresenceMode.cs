/*
 * Holds the presence-mode switch as a static string preference and relays divider toggle requests
 * to any listener. IsEnabled reads false when no preference store is set.
 */
using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Briefs;

/// <summary>
/// Settings-owned reversible hide gate. The implicit behavior lives in
/// <see cref="TranscriptFilter"/> purely over persisted transcript facts;
/// nothing mutates, deletes, or rewrites visible text.
/// </summary>
public static class PresenceMode
{
    public const string PreferenceKey = "hq.chat.presenceMode";
    public const string DividerMessageId = "local-presence-divider";

    public static IPreferences? Store { get; set; }

    public static event Action? Changed;
    public static event Action<string>? DividerToggleRequested;

    public static bool IsEnabled
    {
        get => Store?.Get(PreferenceKey) == "true";
        set
        {
            // Setting the current value does nothing, so Changed fires only on a real flip.
            if (IsEnabled == value)
                return;
            Store?.Set(PreferenceKey, value ? "true" : null);
            Changed?.Invoke();
        }
    }

    public static void RequestToggleDivider(string scope) =>
        DividerToggleRequested?.Invoke(scope);
}
