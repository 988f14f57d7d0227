namespace Taltedex.Core.Transcripts;

public static class ToolCallStyleWords
{
    /// <summary>
    /// Header is the fallback for any other value.
    /// </summary>
    public static string Title(this ToolCallStyle s) => s switch
    {
        ToolCallStyle.Rows => "Rows",
        ToolCallStyle.Line => "One Line",
        ToolCallStyle.Bottom => "At the Bottom",
        ToolCallStyle.Bubbles => "Bubbles",
        _ => "In Header",
    };

    public static string Detail(this ToolCallStyle s) => s switch
    {
        ToolCallStyle.Rows => "Each run of steps is a quiet line you click to open.",
        ToolCallStyle.Line =>
            "A reply’s steps fold into one line above its words, such as " +
            "“Worked for 42s\u00A0· 5\u00A0steps”.",
        ToolCallStyle.Bottom =>
            "While the bot works, the line under the typing dots names each step " +
            "as it runs. Then they fold into one line.",
        ToolCallStyle.Bubbles =>
            "Each step in its own bubble, commands in a code block, as Taltedex " +
            "posts them in Telegram.",
        _ => "Steps stay out of the chat. The line under the bot’s name shows the step it’s on.",
    };

    /// <summary>
    /// Any value but Keep reads as "Hide".
    /// </summary>
    public static string Title(this ToolCallsAfterReply a) => a == ToolCallsAfterReply.Keep ? "Keep" : "Hide";

    public static bool Folds(this ToolCallStyle s) =>
        s is ToolCallStyle.Line or ToolCallStyle.Bottom;

    public static string Key(this ToolCallStyle s) => s switch
    {
        ToolCallStyle.Rows => "rows",
        ToolCallStyle.Line => "line",
        ToolCallStyle.Bottom => "bottom",
        ToolCallStyle.Bubbles => "bubbles",
        _ => "header",
    };

    /// <summary>
    /// Parse must accept every string Key writes, since the stored value is that key. It is exact
    /// and case-sensitive, and an unknown value gives null.
    /// </summary>
    public static ToolCallStyle? Parse(string? key) => key switch
    {
        "rows" => ToolCallStyle.Rows,
        "line" => ToolCallStyle.Line,
        "bottom" => ToolCallStyle.Bottom,
        "bubbles" => ToolCallStyle.Bubbles,
        "header" => ToolCallStyle.Header,
        _ => null,
    };
}

/// <summary>The chat-display choices (§8.2.1): how the steps an agent
/// takes to write a reply are drawn among its words, and whether a
/// reply's steps outlive it. Stored in the app's preferences.</summary>
public static class ChatDisplaySettings
{
    /// <summary>
    /// These strings name stored preferences. Changing one loses users' saved choices.
    /// </summary>
    public const string StyleKey = "hq.chat.toolCallStyle";
    public const string AfterReplyKey = "hq.chat.toolCallsAfterReply";

    /// <summary>Where the timestamps are: <c>true</c> for the first
    /// message in a run, hovering for the rest, <c>false</c> every
    /// message's own.</summary>
    public const string FewerTimestampsKey = "hq.chat.fewerTimestamps";

    /// <summary>Whether a reply's reactions show inside its bubble.
    /// Off, they sit outside it, the way a bubble that is only a
    /// picture has always held them.</summary>
    public const string ReactionsKey = "hqn.reactions";

    /// <summary>
    /// With no store, every getter gives its default and every setter only raises Changed.
    /// </summary>
    public static IPreferences? Store { get; set; }

    /// <summary>Fires when a display preference changes, so the open
    /// chat lays itself out again.</summary>
    public static event Action? Changed;

    public static ToolCallStyle Style
    {
        // Bottom is the default and is stored as null. Changing the default would move everyone
        // who picked Bottom.
        get => ToolCallStyleWords.Parse(Store?.Get(StyleKey)) ?? ToolCallStyle.Bottom;
        set
        {
            Store?.Set(StyleKey, value == ToolCallStyle.Bottom ? null : value.Key());
            // Changed fires even when the value did not change.
            Changed?.Invoke();
        }
    }

    public static ToolCallsAfterReply AfterReply
    {
        // Only the exact value "hide" hides.
        get => Store?.Get(AfterReplyKey) == "hide"
            ? ToolCallsAfterReply.Hide : ToolCallsAfterReply.Keep;
        set
        {
            Store?.Set(AfterReplyKey, value == ToolCallsAfterReply.Keep ? null : "hide");
            Changed?.Invoke();
        }
    }

    public static bool FewerTimestamps
    {
        // Anything but "false", including no value, reads as true.
        get => Store?.Get(FewerTimestampsKey) != "false";
        set
        {
            Store?.Set(FewerTimestampsKey, value ? null : "false");
            Changed?.Invoke();
        }
    }

    public static bool Reactions
    {
        // Only the exact value "true" turns this on, so the default is off.
        get => Store?.Get(ReactionsKey) == "true";
        set
        {
            Store?.Set(ReactionsKey, value ? "true" : null);
            Changed?.Invoke();
        }
    }

    /// <summary>Whether a reply's steps are hidden once its words come:
    /// the hide choice is set, and the style is not the header, which
    /// keeps no steps in the chat anyway.</summary>
    public static bool HidesSteps =>
        Style != ToolCallStyle.Header &&
        AfterReply == ToolCallsAfterReply.Hide;
}
