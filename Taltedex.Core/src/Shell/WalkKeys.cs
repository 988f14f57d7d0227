namespace Taltedex.Core.Shell;

/// What the open pane is, for the walk and refresh keys.
public enum OpenPane
{
    Nothing,
    Chat,
    Place,
    Web,
    BotChat,
    /// The chat switcher, open over a chat.
    ChatSwitcher,
}

/// Which list ⌘[ / ⌘] walk.
public enum WalkList
{
    None,
    Bots,
    Sessions,
}

/// The recompute's whole input, every answer the walk reads, as the
/// app holds it: what is open, the field’s text, whether a sheet
/// covers the window. The walk keys below and the app’s menu read
/// the same record, so they cannot answer different questions.
public sealed record WalkFacts(
    OpenPane Pane,
    string? Profile,
    string? StoredId,
    string? PlaceId,
    bool FromSessions,
    IReadOnlyList<string> Bots,
    IReadOnlyList<string> Sessions,
    bool Covered = false,
    bool FieldHasText = false);

/// The walk the chat keys and the app’s menu share: what list a
/// pane moves by and whether a key takes, as one piece of logic
/// with two readers.
public static class WalkKeys
{
    /// The menu’s own names.
    public const string NextTitle = "Next Chat";
    public const string PreviousTitle = "Previous Chat";

    /// <summary>
    /// The FromSessions arm must come before the general Chat arm, or session chats would walk the
    /// bot list. Web and places other than "sessions" walk nothing.
    /// </summary>
    public static WalkList ListFor(WalkFacts f) => f.Pane switch
    {
        OpenPane.Chat when f.FromSessions => WalkList.Sessions,
        OpenPane.Chat or OpenPane.Nothing or OpenPane.BotChat => WalkList.Bots,
        OpenPane.Place when f.PlaceId == "sessions" => WalkList.Sessions,
        _ => WalkList.None,
    };

    /// The place the walk would land from; null when the open pane
    /// is not in the list’s order.
    public static string? Current(WalkFacts f) => ListFor(f) switch
    {
        WalkList.Bots when f.Pane == OpenPane.BotChat =>
            string.IsNullOrEmpty(f.Profile) ? "default" : f.Profile,
        WalkList.Sessions when f.Pane == OpenPane.Chat && f.Profile is not null && f.StoredId is not null =>
            ChatWalk.SessionKey(f.Profile, f.StoredId),
        _ => null,
    };

    /// The place the key would open, null when it would do
    /// nothing: under a sheet, in a field with text, or where the
    /// list has no place to go.
    public static string? Target(WalkFacts f, bool forward) =>
        f.Covered || f.FieldHasText ? null
        : ChatWalk.Target(
            ListFor(f) switch { WalkList.Bots => f.Bots, WalkList.Sessions => f.Sessions, _ => [] },
            Current(f),
            forward);

    /// <summary>
    /// The menu enables an item exactly when the key would land somewhere, because both read
    /// Target.
    /// </summary>
    public static bool Enabled(WalkFacts f, bool forward) => Target(f, forward) is not null;
}
