using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxdaZo.Services;
using IxdaZo.Shell;
using Taltedex.Core.Composer;
using Microsoft.UI.Xaml;

namespace IxdaZo.Features.QuickActions;

/// <summary>
/// The Quick Actions feature. It registers its own page in place of the
/// placeholder page and tracks open chats. That lets a send land in a bot
/// chat that is already open. Actions are kept in quick-actions.json under
/// the app's data root.
/// </summary>
public static class QuickActionsFeature
{
    public const string PlaceId = "quick-actions";

    public static void Register()
    {
        // Only a place still holding the placeholder page is taken over, so a second Register call
        // returns here and never adds another OnOpen handler.
        if (Places.Get(PlaceId).Page != typeof(Pages.PlaceholderPage)) return;
        Places.Register(PlaceId, typeof(QuickActionsPage));
        ChatExtensions.OnOpen.Add(ctx =>
        {
            OpenChats.Add(ctx);
            // Dropping the context on close keeps closed chats out of the lookup in
            // SendInOpenChat.
            ctx.Closed += () => OpenChats.Remove(ctx);
        });
    }

    static readonly List<ChatContext> OpenChats = new();

    /// <summary>
    /// The send button's in-place action: drive the ChatPage backing the most
    /// recent matching open chat. This only happens if that page is loaded and
    /// is the one on screen. A send must never land in a chat the user isn't
    /// looking at. If the composer is empty after the send, the text it held
    /// before is put back.
    /// </summary>
    internal static bool SendInOpenChat(string profile, string storedId, string words)
    {
        // OpenChats is in opening order, so LastOrDefault picks the most recently opened matching
        // chat.
        var ctx = OpenChats.LastOrDefault(c =>
            c.Session.Profile == profile && c.Session.StoredId == storedId);
        if (ctx?.Page is not Pages.ChatPage chat || !ctx.Page.IsLoaded ||
            Pages.ChatPage.Current != chat)
        {
            return false;
        }

        var keep = ctx.Composer.Text;
        chat.AutomationSend(words);
        if (ctx.Composer.Text.Length == 0) ctx.Composer.Text = keep;
        // Only the length of the words is logged, not their text.
        AppLog.Note(PlaceId, $"send in bot chat: sent ({words.Length} chars)");
        return true;
    }

    /// <summary>
    /// This feature's own file store. It is the one place QuickActions knows a
    /// path. The rest of the feature only sees an IKeyValueStore.
    /// </summary>
    public static IKeyValueStore Store { get; } =
        new JsonFileStore(Path.Combine(AppPaths.Root, "quick-actions.json"));
}
