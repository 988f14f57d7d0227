/*
 * Runs one tapped quick-action tile. The tile is turned once into a route, using the current world
 * snapshot and the Windows rules, and each route type then gets its own branch. Navigation
 * branches close the sheet through `_dismissSheet` before they navigate. Send, job and routine
 * branches hand off to helpers that report the result in the app. Some branches first store a
 * preference (kanban board, dashboard page, files folder), because the page they open reads that
 * preference rather than taking an argument.
 */
using Taltedex.Core;
using Taltedex.Core.Bots;
using Taltedex.Core.Chat;
using Taltedex.Core.Jobs;
using Taltedex.Core.Kanban;
using Taltedex.Core.QuickActions;
using Taltedex.Core.Settings;
using Taltedex.Core.Transcripts;
using Taltedex.Core.Workspace;
using IxdaZo.Features.Bots;
using IxdaZo.Features.Insights;
using IxdaZo.Features.Kanban;
using IxdaZo.Features.OpenQuickly;
using IxdaZo.Features.Transcript;
using IxdaZo.Features.Voice;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using SkiaSharp;
using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.UI;

namespace IxdaZo.Features.QuickActions;

public sealed partial class QuickActionsPage : Page, IKeyRefreshing
{
	/// <summary>
	/// Do what one tile's recipe names, then say how it went — in the app, where it can be read and
	/// fixed. A recipe this build does not know falls through to a plain notice.
	/// </summary>
	private async Task RunTileAsync(QuickTile tile)
	{
		// Each branch reads its data from this route; the tile itself is used only for its id and
		// its saved names or titles.
		var route = QuickTileRoute.Make(tile, World(), QuickTileRules.Windows);
		AppLog.Note("quick-actions", $"tap {tile.Kind}");
		// `hub` may be null. A NewChat route guards on it, so with no hub that route matches no
		// case and reaches `default`.
		var hub = ListsHub.Current;

		switch (route)
		{
			case QuickTileRoute.Unavailable u:
				_notice.Show(u.Words);
				break;

			case QuickTileRoute.NewChat n when hub is not null:
			{
				string chatId = null;
				// `started` is false when `XamlRoot` is null, because of the short-circuit, and
				// then no chat is created; otherwise `chatId` is set inside the lambda only if the
				// creation call completes.
				var started = XamlRoot is not null && await Prompts.RunAsync(XamlRoot, "Couldn’t Start a New Chat",
					async () => chatId = await hub.Sessions.NewChatAsync(n.Bot, n.Project));
				if (!started || chatId is null)
					break;

				// The session is already real (created before navigating), so this is navigation,
				// not a guess — safe to hand it on.
				_dismissSheet?.Invoke();
				// When the tile sends its message, the draft passed here is empty so the text is
				// not also left in the composer; otherwise the message, or an empty string,
				// becomes the draft.
				Navigator.Go(new ChatDestination(n.Bot, chatId,
					"New Chat", n.Send ? "" : n.Message ?? ""));

				// The outcome of the bounded wait is only logged; the navigation above has already
				// happened either way.
				if (n.Send && !string.IsNullOrWhiteSpace(n.Message))
					// Bounded wait: the words go through the chat's own composer once it is on
					// screen; if the chat never comes up we still make a *finite* attempt but do
					// not claim delivery.
					if (!await QuickTileRun.DeliverAsync(() => QuickActionsFeature.SendInOpenChat(n.Bot, chatId, n.Message), 80))
						AppLog.Note("quick-actions", "new chat send: chat never came up");
				break;
			}

			case QuickTileRoute.Memo m:
				// Memo and Talk share one helper; only the `talk` flag differs.
				await OpenBotVoiceAsync(m.Profile, tile, startTalk: false);
				break;

			case QuickTileRoute.Talk t:
				await OpenBotVoiceAsync(t.Profile, tile, startTalk: true);
				break;

			case QuickTileRoute.SendInBackground b:
				// This uses the tile's saved bot name as the label, while the QuickAsk branch
				// looks the name up in the roster first.
				await SendBackgroundWithFeedbackAsync(tile.Id, b.Profile, tile.BotName, b.Words);
				break;

			case QuickTileRoute.SendInChat c:
				await SendInBotChatAsync(c.Profile, c.Words);
				break;

			// Slash commands go through the same in-chat send path as plain words.
			case QuickTileRoute.SlashCommand q:
				await SendInBotChatAsync(q.Profile, q.Command);
				break;

			case QuickTileRoute.QuickAsk ask:
			{
				// The profile is the stable thing; its display name is only a label and can change,
				// so it comes from the roster first and the tile's saved name only as a fallback.
				var name = BotName(ask.Profile) ?? tile.BotName ?? ask.Profile;
				var resultQa = await FavoriteQuickAskDialog.ShowAsync(XamlRoot, ask.Profile, name,
					ask.DefaultOpen);
				// With a null result nothing is sent and the sheet stays open.
				if (resultQa is null) break; // user cancelled
				if (resultQa.OpenChat)
					await SendInBotChatAsync(ask.Profile, resultQa.Message);
				else
					await SendBackgroundWithFeedbackAsync(tile.Id, ask.Profile, name, resultQa.Message);
				break;
			}

			case QuickTileRoute.RunJob j:
				await RunJobWithFeedbackAsync(tile.Id, j.Key, j.Name);
				break;

			case QuickTileRoute.OpenChat o:
				// If the profile has no bot, a notice is shown instead, and the sheet is not
				// dismissed.
				if (hub?.Bots.Bot(o.Profile) is { } bot)
				{
					_dismissSheet?.Invoke();
					Navigator.Go(new BotChatDestination(bot.Model));
				}
				else
					await NoticeAsync(QuickTileRules.MissingBot(tile), "Couldn’t Run That Action");
				break;

			case QuickTileRoute.NewTask a:
				// The bot the tile names, not whatever the tasks page last had selected.
				_dismissSheet?.Invoke();
				Navigator.Open("tasks", a.Bot);
				break;

			case QuickTileRoute.Page pg:
				// The page id must be one of `Places.All`; an unknown id produces a notice rather
				// than a navigation to nothing.
				if (Places.All.Any(x => x.Id == pg.Id))
				{
					_dismissSheet?.Invoke();
					Navigator.Open(pg.Id);
				}
				else
					await NoticeAsync(QuickTileRules.MissingPage(tile), "Couldn’t Run That Action");
				break;

			case QuickTileRoute.Search:
				_dismissSheet?.Invoke();
				OpenQuicklyPanel.Show(XamlRoot, hub, new OpenQuicklyPanel.ShellActions(
					() => _ = NewChatAsync(hub), () => Navigator.Open("profiles", "new")));
				break;

			case QuickTileRoute.DashboardTile d:
				OpenDashboardTileViewer(tile, d.Id);
				break;

			case QuickTileRoute.TasksView t:
				_dismissSheet?.Invoke();
				Navigator.Open("tasks", t.Key);
				break;

			case QuickTileRoute.Goal g:
				_dismissSheet?.Invoke();
				Navigator.Open("tasks", "goal:" + g.Id);
				break;

			case QuickTileRoute.NeedsYou:
				// This takes the first entry from `AttentionItems(1)`. If there is none, the bots
				// page opens instead.
				var attention = _live.AttentionItems(1).FirstOrDefault();
				if (attention is not null) OpenAttentionTarget(attention.Target);
				else { _dismissSheet?.Invoke(); Navigator.Open("bots"); }
				break;

			case QuickTileRoute.GroupChat gc:
				_dismissSheet?.Invoke();
				Navigator.Go(new RoomDestination(gc.Key));
				break;

			case QuickTileRoute.ChatSession cs:
				_dismissSheet?.Invoke();
				Navigator.Go(new ChatDestination(cs.Profile, cs.SessionId, tile.SessionTitle ?? tile.Name, ""));
				break;

			case QuickTileRoute.JobDetail:
				_dismissSheet?.Invoke();
				Navigator.Open("jobs");
				break;

			case QuickTileRoute.Kanban kb:
				// Carry the saved tile's board onto the kanban surface so it opens on *that* board.
				if (!string.IsNullOrEmpty(kb.Board) && AppState.Client is { } kanbanClient)
					new FileKanbanPrefs().Set(KanbanStore.SlugKey(kanbanClient.AccountId), kb.Board);
				_dismissSheet?.Invoke();
				Navigator.Open("kanban", kb.Status);
				break;

			case QuickTileRoute.GatewayStatus:
				_dismissSheet?.Invoke();
				Navigator.Open("command-center");
				break;

			case QuickTileRoute.Usage:
				_dismissSheet?.Invoke();
				Navigator.Open("usage");
				break;

			case QuickTileRoute.DashboardPage dp:
				// Point the tiles page at *this* dashboard page before opening it, so the tile
				// opens exactly what was saved instead of the page's own last selection.
				if (AppState.Client is { } tilesClient)
					TilesPage.PinsFor(tilesClient).CurrentPage = dp.Id;
				_dismissSheet?.Invoke();
				Navigator.Open("tiles");
				break;

			case QuickTileRoute.FilesFolder ff:
				// Remember *this* folder as the preferred one for the account, then open the
				// files page, which renders from that preference rather than from a path argument.
				if (AppState.Client is { } filesClient)
					WorkspaceRoot.SetChosen(FilePreferences.Shared, ff.Path,
						filesClient.AccountId, ff.Profile ?? "default");
				_dismissSheet?.Invoke();
				Navigator.Open("files");
				break;

			case QuickTileRoute.Link l:
				// Handed to the system's default handler, not presented in a WebView.
				await Windows.System.Launcher.LaunchUriAsync(l.Url);
				break;

			case QuickTileRoute.Routine r:
				// Start the run server-side and report the outcome in the app.
				await RunRoutineWithFeedbackAsync(tile.Id, r);
				break;

			case QuickTileRoute.ToggleSection ts:
				// This changes the list in place through `Change`; it opens no page and keeps the
				// sheet open.
				Change(list => list.ToggleSection(ts.Id));
				break;

			default:
				_notice.Show("This action needs a newer version of IxdaZo.");
				break;
		}
	}
}
