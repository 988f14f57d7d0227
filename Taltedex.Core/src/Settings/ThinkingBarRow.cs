using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Settings;

/// The Theme settings view’s thinking-bar row. While a bot reasons
/// through a reply, the chat view shows a live summary. On by
/// default; turning it off stores "false".
public static class ThinkingBarRow
{
    public const string Key = "fensatec.thinkingBar";
    public const string Label = "Thinking Bar";
    public const string RowTarget = "row:thinking-bar";
    public const string AutomationId = "theme.thinkingBar";
    public const string Note =
        "Shows a live summary while the bot is reasoning through a reply.";

    public static IPreferences? Store { get; set; }

    public static event Action? Changed;

    public static bool IsOn
    {
        // A missing store, or any stored value but "false", reads as on.
        get => Store?.Get(Key) != "false";
        set
        {
            // On is written as null, so only off is stored as a value. Changed fires even with no
            // store or no change.
            Store?.Set(Key, value ? null : "false");
            Changed?.Invoke();
        }
    }
}
