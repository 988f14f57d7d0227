using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Taltedex.Core.Models;

namespace Taltedex.Core.Composer
{
	// One selectable row's action: pick a model, open the full list, set a reasoning level or toggle fast.
	public abstract record ModelMenuAction
	{
		public sealed record Model(ModelChoice Choice) : ModelMenuAction;
		public sealed record MoreModels : ModelMenuAction;
		public sealed record Reasoning(string Level) : ModelMenuAction;
		public sealed record Fast(bool On) : ModelMenuAction;
	}

	// Title is display text; Subtitle secondary; On checked; Disabled can't tap; Action what tapping does.
	public sealed record ModelMenuItem(ModelMenuAction Action, string Title, string Subtitle = null, bool On = false, bool Disabled = false);

	// Title/QuickTitle submenu names; Subtitle in the header (current model and effort, else "Offline").
	public sealed record ModelMenuNode(
	    string Subtitle,
	    IReadOnlyList<ModelMenuItem> Quick,
	    (string Title, IReadOnlyList<ModelMenuItem> Items)? Reasoning,
	    ModelMenuItem Fast)
	{
		public string Title { get => "Model"; }
		public string QuickTitle { get => "Model for Next Reply"; }
	}

	public static class ModelMenuModel
	{
		public const int FavoritesShown = 5;
		public const int RecentsShown = 2;

		public static ModelMenuNode Build(ModelMenuInput input)
		{
			// Seeded with the current model so neither favourites nor recents repeat it; Take
			// shares this set, so a model in both lists shows once, as a favourite.
			var seen = new HashSet<string> { input.Current.Id };
			var favorites = Take(input.Favorites, FavoritesShown);
			var recents = Take(input.Recents, RecentsShown);

			var quick = new List<ModelMenuItem> { Disable(new ModelMenuItem(new ModelMenuAction.Model(input.Current), input.Current.Name, On: true)) };

			foreach (var model in favorites.Concat(recents))
			{
				// A provider is named only when it differs from the current model's, falling back
				// to the raw provider when no display name is set.
				string providerLabel = model.Provider == input.Current.Provider ? null : (model.ProviderName ?? model.Provider);
				quick.Add(Disable(new ModelMenuItem(new ModelMenuAction.Model(model), model.Name, providerLabel)));
			}

			quick.Add(Disable(new ModelMenuItem(new ModelMenuAction.MoreModels(), "More Models…")));

			(string Title, IReadOnlyList<ModelMenuItem> Items)? reasoning = null;
			if (input.ReasoningLevels.Count > 0)
			{
				// "none" is offered only when the model can turn reasoning off, and then always
				// first; otherwise it is dropped even if listed. Repeated levels keep their first
				// position.
				var levels = input.CanTurnOff ? new List<string> { "none" } : new List<string>();

				foreach (var level in input.ReasoningLevels)
				{
					if (level != "none" && !levels.Contains(level))
						levels.Add(level);
				}

				// If the current effort isn't among the levels, no row is checked.
				var items = levels.Select(l => Disable(new ModelMenuItem(new ModelMenuAction.Reasoning(l), ModelNames.EffortLabel(l), On: l == input.ReasoningCurrent))).ToList();

				// Offline, the title says so word for word — keeping the chosen session's effort above it would read as a rule that didn't apply.
				reasoning = (input.Offline ? "Offline" : ModelNames.EffortLabel(input.ReasoningCurrent), (IReadOnlyList<ModelMenuItem>)items);
			}

			// The action carries the opposite of the current state, so tapping flips it.
			ModelMenuItem fast = input.FastSupported ? Disable(new ModelMenuItem(new ModelMenuAction.Fast(!input.FastOn), "Fast", On: input.FastOn)) : null;

			// With no levels the effort is empty and filtered out below, so the subtitle is just
			// the model name rather than ending in " · ".
			string effort = input.ReasoningLevels.Count == 0 ? "" : ModelNames.EffortLabel(input.ReasoningCurrent);
			string subtitle = input.Offline ? "Offline" : string.Join(" · ", new[] { input.Current.Name, effort }.Where(s => s.Length > 0));

			return new ModelMenuNode(subtitle, quick, reasoning, fast);

			// Offline rows render greyed and decline taps.
			ModelMenuItem Disable(ModelMenuItem item) =>
				input.Offline ? item with { Disabled = true, Subtitle = "Offline" } : item;

			List<ModelChoice> Take(IEnumerable<ModelChoice> models, int most)
			{
				var taken = new List<ModelChoice>();

				foreach (var model in models)
				{
					// The cap counts only models actually added, so skipped duplicates don't use
					// up a slot: with five favourites where one is the current model, the next
					// distinct one fills the fifth place.
					if (taken.Count >= most)
						break;

					if (seen.Add(model.Id))
						taken.Add(model);
				}

				return taken;
			}
		}
	}

	// Words for a message that failed, in the wording the menus agreed on, so an error is one thing wherever it lands.
	public static class MenusText
	{
		public const string Offline = "You’re offline.";
		public const string Loading = "This chat is still loading. Try again when it is ready.";

		/// <summary>
		/// Order matters: an offline gateway error wins over its message, and only gateway and
		/// InvalidOperationException messages are shown; any other exception gets the generic text.
		/// </summary>
		public static string Of(Exception error) =>
			error is Net.GatewayException gateway && gateway.Code == "offline" ? Offline
			: error is Net.GatewayException rejected && rejected.Message.Trim().Length > 0 ? rejected.Message
			: error is OperationCanceledException ? "Cancelled."
			: error.Message.Trim().Length > 0 && error is InvalidOperationException ? error.Message
			: "Something went wrong. Try again.";

		// What Show Details opens on, so the alert a user taps on can read where the message above might not.
		public static string Details(Exception error) =>
			error is not Net.GatewayException gateway ? error.Message
			: gateway.Code == "rpc" ? $"{gateway.Message} ({gateway.RpcCode})"
			: gateway.Status > 0 is false ? gateway.Message
			: gateway.Body is { Length: > 0 } body ? $"HTTP {gateway.Status}\n\n{body[..Math.Min(4_000, body.Length)]}"
			: $"HTTP {gateway.Status}";
	}

	// Retrying and wording around a loading one menu from its catalog.
	public static class ModelLoad
	{
		// Two reads, so a hiccup over a link doesn't show as an error the user has to find Retry for.
		public const int Tries = 2;

		// A message is cut to something that sits inside an alert — the body of the gateway's error can be lines long.
		public const int MessageLimit = 120;

		// One title every surface gives it, so an error reads as the same thing wherever it lands.
		public const string FailureTitle = "Couldn’t Load Models";

		// One words for a menu still waiting on its sync. A picker row for a live profile reads the same.
		public const string LoadingWords = "Loading models…";

		// What a menu shows once the sync has failed for good.
		public const string MenuFailure = "Couldn’t load models";

		// Said outright rather than passing on the exception's own words.
		public const string RestartWords =
			"The computer running Taltedex was updated and needs a restart before it can list models.";

		// The gateway refuses a changed checkout with this code.
		public static bool NeedsRestart(Exception error) =>
			error is Net.GatewayException { RpcCode: 5098 }
			|| error is Net.GatewayException gateway && gateway.Message.Contains("checkout on disk is now");

		// Offline, on a closed door, or a build with no menu at all don't change with a second read — only a link that didn't answer does.
		public static bool SecondTryHelps(Exception error) =>
			error is not OperationCanceledException
			&& error is not Net.GatewayException { Code: "offline" or "loading" }
			&& error is not Net.GatewayException { RpcCode: -32601 or 4000 }
			&& NeedsRestart(error) is false;

		// Words for a catalog that failed, cut to something that sits inside an alert or a row.
		public static string Words(Exception error, bool offline) =>
			offline || error is Net.GatewayException { Code: "offline" } ? "You’re offline."
			: NeedsRestart(error) ? RestartWords
			: error is Net.GatewayException { Code: "timeout" } ? "The computer running Taltedex didn’t answer in time."
			: Cut(MenusText.Of(error));

		public static string Cut(string message)
		{
			string text = message.Trim();
			// Whitespace-only input gives null rather than an empty string. A 200-character
			// message keeps its first 120 characters, trimmed, plus "…", so the result is at most
			// 121 characters.
			return text.Length == 0 ? null
				: text.Length > MessageLimit ? text[..MessageLimit].Trim() + "…"
				: text;
		}
	}

	// Words for a slash-command menu whose computer didn't answer, kept with the rest of how the loading menus read.
	public static class CommandsLoad
	{
		public const string Title = "Couldn’t Load Commands";

		// Show Details still carries the specifics.
		public static string Words(Exception error) =>
			error is Net.GatewayException { Code: "offline" } ? "You’re offline."
			: error is Net.GatewayException { Code: "timeout" } ? "The computer running Taltedex didn’t answer in time."
			: "The computer running Taltedex didn’t send its list of commands. Show Details has the reason.";
	}

	// What the switch dialog draws, kept here so the native app and the portable model paint the same window.
	public static class ModelSwitchWording
	{
		public static string Plain(string message)
		{
			// Every line is trimmed here, so any rewritten output loses indentation and a trailing
			// carriage return on each line.
			var lines = message.Split('\n').Select(l => l.Trim()).ToList();
			var kept = lines.Where(l =>
				!(l.StartsWith("!!!") && l.EndsWith("!!!"))
				&& !l.StartsWith("Threshold:")
				&& !l.StartsWith("Confirm only if")
			).ToList();

			// When no line was removed the message comes back as it was, so the rewording below
			// only ever applies to a message that had lines removed.
			if (kept.Count == lines.Count)
				return message;

			string joined = string.Join("\n", kept);
			// Blanks left where those lines sat are one blank at most: a run of three is two sections running together.
			while (joined.Contains("\n\n\n"))
				joined = joined.Replace("\n\n\n", "\n\n");

			joined = joined
				.Replace("This session holds", "This chat holds")
				.Replace(" (providers key prompt caches per model)", "")
				.Replace("re-read all of it uncached", "read all of it again without the cache");

			// Removing a first or last line can leave blank lines at either end; Trim drops them.
			return joined.Trim();
		}
	}
}
