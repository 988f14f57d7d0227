using Taltedex.Core.Transcripts;
using System;

namespace Taltedex.Core.Settings;

/// <summary>Chat display preferences shared by every client with a Settings page.</summary>
public static class ChatPrefs
{
    /// <summary>
    /// The Files Button in Chats switch: one on-device key every client
    /// wires its own composer button to. Off by default -- only a stored
    /// "true" turns it on.
    /// </summary>
    public const string FileBrowserKey = "hqn.fileBrowser";

    /// <summary>Set once, at app start. Null in tests and previews.</summary>
    public static IPreferences Store { get; set; }

    /// <summary>
    /// Raised after the store has changed, so a running window can enable or
    /// hide the button without a restart.
    /// </summary>
    public static event Action Changed;

    /// <summary>
    /// Without a Store this reads off and writes are dropped, but Changed is still raised.
    /// </summary>
    public static bool FileBrowser
    {
        // Only the exact text "true" reads as on.
        get => Store?.Get(FileBrowserKey) == "true";
        set
        {
            // Off is written as null rather than "false". The getter treats both as off.
            Store?.Set(FileBrowserKey, value ? "true" : null);
            // Raised on every set, even when the value did not change.
            Changed?.Invoke();
        }
    }

    /// <summary>What Send does while a reply runs: "steer" adds the message to that reply, "queue" sends it
    /// when the reply finishes. Steer unless "queue" is stored.</summary>
    public const string SendWhileBusyKey = "hqn.sendWhileBusy";

    public static string SendWhileBusy
    {
        get => Store?.Get(SendWhileBusyKey) == "queue" ? "queue" : "steer";
        set
        {
            Store?.Set(SendWhileBusyKey, value == "queue" ? "queue" : null);
            Changed?.Invoke();
        }
    }

    /// <summary>Whether New Chat, with a bot already picked, asks for a project first. On unless "false" is stored.</summary>
    public const string NewChatAsksProjectKey = "hqn.newChatAsksProject";

    public static bool NewChatAsksProject
    {
        get => Store?.Get(NewChatAsksProjectKey) != "false";
        set
        {
            Store?.Set(NewChatAsksProjectKey, value ? null : "false");
            Changed?.Invoke();
        }
    }
}
