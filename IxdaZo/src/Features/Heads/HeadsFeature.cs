using System.Threading.Tasks;
using Taltedex.Core;
using Taltedex.Core.Heads;
using Taltedex.Core.Model;
using IxdaZo.Controls;
using IxdaZo.Services;
using Microsoft.UI.Xaml;

namespace IxdaZo.Features.Heads
{
	/// <summary>Connects the head library to the app. It provides the renderer that turns a bot into a head,
	/// and it opens the head editor.</summary>
	public static class HeadsFeature
	{
		public static void Register()
		{
			// Every rendered face syncs first, so a client change drops the old store before the
			// face reads from it.
			BotHead.Renderer = (bot, name, size) =>
			{
				Sync();
				return new HeadFace(bot, name, size);
			};
		}

		/// <summary>The client the head store was last read through. When the client changes, the store is
		/// forgotten and photos are fetched over the new client's RPC.</summary>
		static TaltedexClient _client;

		static void Sync()
		{
			// Only a different client instance resets the store; the same instance leaves it as it
			// is.
			if (ReferenceEquals(_client, AppState.Client))
				return;
			_client = AppState.Client;
			HeadStore.Forget();
			// With no client, photos have no RPC to fetch through.
			BotPhotos.Shared.Rpc = _client is { } c ? new RpcCall(c.Rpc.RequestAsync) : null;
		}

		/// <summary>Opens the head editor for <paramref name="bot"/> on <paramref name="root"/>, or on the main
		/// window when no root is given. Returns false when there is no client or no root.</summary>
		public static Task<bool> EditHead(Bot bot, Microsoft.UI.Xaml.XamlRoot root = null)
		{
			// Syncing first makes the client used for editing the current one.
			Sync();
			var at = root ?? App.Window?.Content?.XamlRoot;
			return _client is { } c && at is not null
				? EditHeadDialog.ShowAsync(bot, c, at)
				: Task.FromResult(false);
		}
	}
}
