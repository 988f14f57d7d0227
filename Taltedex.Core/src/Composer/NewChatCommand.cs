namespace Taltedex.Core.Composer;

/// <summary>The new blank window a chat opens: a pairing, a stored chat, a draft.</summary>
public sealed record NewChatOpening(string Profile, string StoredId, string Draft);

/// <summary>What a "new chat" sentence does before its window exists.</summary>
public static class NewChatCommand
{
    public const string Title = "New Chat";

    /// <summary>Creates a new stored chat for <paramref name="profile"/>
    /// and hands the window down. Returns null when the profile isn't one.
    /// A failed request goes to <paramref name="failed"/>, so the caller can
    /// answer it; silence reads as a press that did nothing.</summary>
    public static Task? Start(
        string profile, string arg,
        Func<string, bool> knowsBot,
        Func<string, Task<string>> create,
        Action<NewChatOpening> open,
        Action<Exception> failed)
    {
        // A profile that isn't known returns null before any request is made, so the caller can
        // tell it apart from a failed request.
        if (profile.Length == 0 || !knowsBot(profile)) return null;
        // The draft is trimmed now, so it holds the text as it was at the press.
        var draft = arg.Trim();
        return Run();
        async Task Run()
        {
            string storedId;
            try { storedId = await create(profile); }
            catch (Exception ex) { failed(ex); return; }
            // Only a failure from create reaches failed. An exception thrown by open faults the
            // returned task instead.
            open(new NewChatOpening(profile, storedId, draft));
        }
    }
}
