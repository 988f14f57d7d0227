/*
 * Registers the quick-actions page at its layout place and records every chat context opened
 * through the chat extension hook, removing each one when it closes. The find and send helpers
 * search that shared list from its end, so the latest matching context wins. They act only when
 * that context's ChatPage is loaded and is the current page. Nothing is found until Register has
 * run.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxdaZo.Services;
using IxdaZo.Shell;
using Taltedex.Core.Composer;

namespace IxdaZo.Features.QuickActions;

/// <summary>Quick Actions: placed via the layout editor; <see cref="Store"/> keeps its data in its own JSON file
/// (independent of settings.json).</summary>
public static class QuickActionsFeature
{
	public const string PlaceId = "quick-actions";

	public static void Register()
	{
		// Returns early once the place holds any page other than the placeholder, so a repeated
		// call neither re-registers nor adds a second OnOpen handler that would list each chat
		// twice.
		if (Places.Get(PlaceId).Page != typeof(Pages.PlaceholderPage)) return;
		Places.Register(PlaceId, typeof(QuickActionsPage));

		// Track open chat conversations so a command can answer into one of them while it is on screen.
		ChatExtensions.OnOpen.Add(ctx =>
		{
			OpenChats.Add(ctx);
			// Removing on Closed keeps the list to conversations that are still open.
			ctx.Closed += () => OpenChats.Remove(ctx);
		});
	}

	/// <summary>The most recently opened chat context for this profile/conversation, but only while that very
	/// conversation is on screen right now.</summary>
	internal static ChatContext FindOpenChat(string profile, string storedId) => OpenChats
		.LastOrDefault(c => c.Session.Profile == profile && c.Session.StoredId == storedId) is { Page: Pages.ChatPage page } c
		&& page.IsLoaded && Pages.ChatPage.Current == page ? c : null;

	/// <summary>The most recently opened chat context for this profile, but only while it is on screen
	/// right now.</summary>
	internal static ChatContext FindOpenBotChat(string profile) => OpenChats
		.LastOrDefault(c => c.Session.Profile == profile) is { Page: Pages.ChatPage page } c
		&& page.IsLoaded && Pages.ChatPage.Current == page ? c : null;

	/// <summary>Sends <paramref name="words"/> through the open chat's own composer, exactly as typing it
	/// there and pressing Enter would -- but only while that very conversation is on screen right now.
	/// False when it is not open or not current.</summary>
	internal static bool SendInOpenChat(string profile, string storedId, string words)
	{
		var ctx = OpenChats.LastOrDefault(c => c.Session.Profile == profile && c.Session.StoredId == storedId);
		if (ctx?.Page is not Pages.ChatPage page || !page.IsLoaded || Pages.ChatPage.Current != page) return false;
		var pre = ctx.Composer.Text; // whatever the user had typed (normally nothing)
		page.AutomationSend(words);
		// The draft comes back only if the composer ended up empty; any text left after the send
		// stays as it is.
		if (ctx.Composer.Text.Length == 0) ctx.Composer.Text = pre; // put their draft back exactly
		AppLog.Note(PlaceId, $"send in bot chat: sent ({words.Length} chars)");
		return true;
	}

	/// <summary>
	/// Created once and shared, with a fixed file name under AppPaths.Root.
	/// </summary>
	public static IKeyValueStore Store { get; } = new JsonFileStore(Path.Combine(AppPaths.Root, "quick-actions.json"));

	private static readonly List<ChatContext> OpenChats = [];
}
