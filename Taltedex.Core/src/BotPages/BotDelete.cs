namespace Taltedex.Core.BotPages;

/// <summary>The delete, as the sentence a native alert asks before it happens.</summary>
public static class BotDelete
{
    public const string Action = "Delete Bot";

    public static string Title(string name) => $"Delete “{name}”?";

    /// The confirmation's message, naming the group chats the bot leaves.
    public static string Message(string name, IReadOnlyList<string>? groupChats = null)
    {
        // A null list counts as zero chats, which leaves the tail empty.
        var count = groupChats?.Count ?? 0;
        // One chat is named; from two up only the count is given.
        var tail = count switch
        {
            0 => "",
            1 => $" It leaves the group chat “{groupChats![0]}”.",
            _ => $" It leaves its {count} group chats.",
        };
        var where = "the computer running Taltedex";
        return $"{name}’s memory, skills, settings and chats are deleted from {where}.{tail} This can’t be undone.";
    }

    public static string FailTitle(string display) => "Couldn’t Delete " + display;

    /// The server's own `detail` or `error`, cut at 200 characters; without
    /// one, a 409 reads as the bot being busy.
    public static string RestReason(int status, string body)
    {
        // A null body is parsed as an empty string; `detail` wins over `error`.
        var node = J.Parse(body ?? "");
        var said = J.Text(node, "detail") ?? J.Text(node, "error");
        // A 350-character detail, for example, keeps its first 200 characters.
        if (said is not null) return said.Length <= 200 ? said : said[..200];
        return status == 409 ? "This bot is busy. Try again in a moment." : "Your gateway didn’t save the change.";
    }
}
