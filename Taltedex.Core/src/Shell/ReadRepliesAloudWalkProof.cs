using Taltedex.Core.Shell;
using Taltedex.Core.Voice;

namespace Taltedex.Core.Shell;

/// <summary>
/// What the desktop shell walk’s Read Replies Aloud steps check off the window: the ⋯ menu’s switch
/// row, the notice its toggle leaves, the value the switch stores, the reply read aloud with the switch
/// on, silence with it off, and the speaker the header wears while it is on.
/// </summary>
public static class ReadRepliesAloudWalkProof
{
    public const string ReadLog = "read replies aloud: reading the newest reply";
    public const string Model = "Model";
    /// <summary>
    /// Rows are matched by this value, which is the Prompts label, and the messages below name
    /// Prompts literally.
    /// </summary>
    public const string Tools = "Prompts";

    /// <summary>
    /// The desktop ⋯ menu offering the switch as a row with a tick, wearing the switch’s value,
    /// between <c>Model</c> and <c>Prompts</c>.
    /// </summary>
    public static string? MenuRow(IReadOnlyList<(string Label, bool? Ticked)> entries, bool on)
    {
        var row = -1;
        // Only the first row with this label is used; later duplicates are ignored.
        for (var i = 0; i < entries.Count; i++)
        {
            if (entries[i].Label == "Read Replies Aloud")
            {
                row = i;
                break;
            }
        }

        if (row < 0)
            return "the ⋯ menu has no Read Replies Aloud";

        // A null tick means the entry is a plain row rather than a switch row.
        if (entries[row].Ticked is not { } ticked)
            return "Read Replies Aloud isn't a switch row with a tick";

        var model = -1;
        var tools = -1;
        // The first occurrence of each neighbour is kept, so a repeated label can't shift the
        // bound.
        for (var i = 0; i < entries.Count; i++)
        {
            if (entries[i].Label == Model && model < 0)
                model = i;

            if (entries[i].Label == Tools && tools < 0)
                tools = i;
        }

        // A neighbour that is missing sets no bound. With neither present, any position passes,
        // and when both bounds fail the message says "after Prompts".
        if ((model >= 0 && row < model) || (tools >= 0 && row > tools))
            return $"{"Read Replies Aloud"} sits {(tools >= 0 && row > tools ? "after Prompts" : "before Model")}, not between {Model} and {Tools}";

        return ticked == on ? null : $"{"Read Replies Aloud"} is {(ticked ? "ticked" : "unticked")} while the switch is {(on ? "on" : "off")}";
    }

    /// <summary>
    /// The chat’s one disclosure after the switch turned on or off.
    /// </summary>
    public static string? Notice(string? shown, bool on)
    {
        var expected = ReadRepliesAloud.Notice(on);
        // No notice at all is reported apart from a wrong one, and both name the text expected
        // from ReadRepliesAloud.Notice.
        return shown is null ? $"the chat says nothing after the switch turned {(on ? "on" : "off")} ({expected})"
            : shown != expected ? $"the chat says “{shown}”, not “{expected}”" : null;
    }

    public static string? Stored(string? value, bool on)
    {
        // The stored value must be the lowercase text "true" or "false"; "True" fails, and null
        // reads as "nothing".
        var expected = on ? "true" : "false";
        return value != expected ? $"hq.voice.readRepliesAloud holds {value ?? "nothing"}, not {expected}" : null;
    }

    /// <summary>
    /// The bot speaking with the switch on gives the voice one thing to say: the reply’s own words,
    /// with the app’s log line for it.
    /// </summary>
    public static string? Read(int handed, IReadOnlyList<string> voiceLog, string spoken, string replyWords)
    {
        // Exactly one reply: none and several both fail.
        if (handed != 1)
        {
            return $"the voice was handed {handed} replies, not 1";
        }

        // The log line must equal ReadLog as a whole entry, not just contain it.
        if (!voiceLog.Contains(ReadLog))
        {
            return $"the app's log has no “{ReadLog}”";
        }

        // The spoken text is compared exactly, with no trimming.
        return spoken == replyWords ? null : $"the voice was handed “{spoken}”, not the reply’s words “{replyWords}”";
    }

    /// <summary>
    /// The header shows the speaker while the switch is on, named and tipped for it, and its menu
    /// holds two items: the replies being read aloud, then the way of stopping them.
    /// </summary>
    public static string? Indicator(bool shown, string name, string tip, IReadOnlyList<string> menu)
    {
        if (shown is false)
        {
            return "the header shows no speaker while Read Replies Aloud is on";
        }

        if (name != "Read Replies Aloud is on")
        {
            return $"the header's speaker is named “{name}”, not “Read Replies Aloud is on”";
        }

        // The tip must hold the same text as the name.
        if (tip != "Read Replies Aloud is on")
        {
            return "the header's speaker has no tip “Read Replies Aloud is on”";
        }

        // Order counts: the status item comes before the stop item.
        string[] expected = ["Replies are read aloud", "Stop Reading Replies Aloud"];
        if (!menu.SequenceEqual(expected))
        {
            return $"the speaker's menu reads {string.Join(", ", menu)}, not {string.Join(", ", expected)}";
        }

        return null;
    }

    /// <summary>
    /// With the switch off a bot’s reply is silent: the voice wasn’t handed anything, the app’s log
    /// has nothing of it, and the header wears no speaker.
    /// </summary>
    public static string? NotRead(int handed, int logged, bool indicatorShown)
    {
        // Handed, logged and the header are checked in that order, so only the first fault is
        // reported.
        if (handed != 0)
        {
            return $"the voice was handed {handed} {(handed == 1 ? "reply" : "replies")} with Read Replies Aloud off";
        }

        if (logged != 0)
        {
            return $"the app's log says it read {logged} {(logged == 1 ? "reply" : "replies")} with Read Replies Aloud off";
        }

        return indicatorShown ? "the header still shows the speaker with Read Replies Aloud off" : null;
    }
}
