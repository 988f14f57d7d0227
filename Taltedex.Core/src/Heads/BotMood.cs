/*
 * Names the bot moods that the tray glyph reflects, from thinking through to done or failed. The
 * member names form a wire contract with the web and mobile clients, so renaming one changes what
 * those clients receive.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Heads;

/// <summary>
/// What the bot is doing -- drives the glyph the tray shows back. These values are a JSON
/// contract with the web UI's app.js, so they're spelled exactly as the wire format names
/// them (note "failed", not "error") -- Android and iOS mirror this set.
/// </summary>
public enum BotMood
{
    Thinking,
    Reading,
    Searching,
    Running,
    Writing,
    Browsing,
    Messaging,
    Making,
    Replying,
    Asking,
    Done,
    Failed,
    /// <summary>Nothing under way: the standing mood a run's moods start from.</summary>
    Idle
}
