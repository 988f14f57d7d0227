using System.Linq;
using System.Text.Json.Nodes;

namespace Taltedex.Core.BotPages;

/// <summary>
/// A page of the conversations the Claude Code or Codex CLI hold, as the gateway listed them,
/// with the next offset, the host and how many could not be read.
/// </summary>
public sealed record ForeignPage(
	System.Collections.Generic.IReadOnlyList<ForeignSession> Sessions,
	int? NextOffset,
	string? Host,
	int Unreadable)
{
	/// <summary>Parse the gateway's <c>session.foreign.list</c> answer.</summary>
	public static ForeignPage From(JsonNode? json)
	{
		var list = new System.Collections.Generic.List<ForeignSession>();
		// A missing sessions array yields an empty page, and entries that parse to null are left
		// out.
		list.AddRange((json.Arr("sessions") ?? new JsonArray()).Select(ForeignSession.From).OfType<ForeignSession>());
		var next = json.Int("next_offset");
		// A next_offset of zero, below zero or absent means this is the last page. Unreadable is
		// clamped so it is never negative.
		return new ForeignPage(
			list,
			NextOffset: next is > 0 ? (int)next : null,
			Host: json.Str("host") is { Length: > 0 } h ? h : null,
			Unreadable: (int)System.Math.Max(0, json.Int("unreadable") ?? 0));
	}
}

/// <summary>One turn of a foreign chat — a person's words or the assistant's.</summary>
public sealed record ForeignTurn(string Role, string Content)
{
	/// <summary>Whether this is a person's words.</summary>
	public bool IsUser => Role == "user";
}

/// <summary>
/// Everything Taltedex holds about a foreign chat before it does anything with it — its turns, the
/// size, whether there are more, and whether it was brought in already.
/// </summary>
/// <param name="AlreadyImported">the Taltedex id a previous import made, or null</param>
public sealed record ForeignPreview(
	System.Collections.Generic.IReadOnlyList<ForeignTurn> Messages,
	int Total,
	bool Truncated,
	string? AlreadyImported,
	string? Cwd)
{
	/// <summary>Parse the gateway's <c>session.foreign.preview</c> answer.</summary>
	public static ForeignPreview From(JsonNode? json)
	{
		if (json is not JsonObject obj)
		{
			throw new PagesMessageException("The gateway’s answer could not be read.");
		}

		System.Collections.Generic.IReadOnlyList<ForeignTurn> turns = (obj
			.Arr("messages") ?? new JsonArray())
			.Select(t =>
			{
				var body = t.Str("content");
				// A turn with missing or empty content is dropped from Messages rather than shown
				// as a blank bubble.
				if (string.IsNullOrEmpty(body))
				{
					return null;
				}
				// A turn with no role is read as the assistant's, so IsUser is false for it.
				return new ForeignTurn(t.Str("role") ?? "assistant", body);
			})
			.OfType<ForeignTurn>()
			.ToList();

		// If the gateway sends no total, the count of turns kept after skipping empty ones stands
		// in, so three messages with one empty give Total 2. A negative total becomes 0.
		return new ForeignPreview(
			turns,
			Total: (int)System.Math.Max(obj.Int("total") ?? turns.Count, 0),
			Truncated: obj.Bool("truncated") ?? false,
			AlreadyImported: obj.Str("already_imported") is { Length: > 0 } a ? a : null,
			Cwd: obj.Str("cwd") is { Length: > 0 } c ? c : null);
	}
}

/// <summary>The answer to an import — the chat as it stands in Taltedex now.</summary>
/// <param name="AlreadyImported">the chat was already here — nothing new was made</param>
public sealed record ForeignImportResult(string SessionId, bool AlreadyImported)
{
	/// <summary>Parse the gateway's import answer.</summary>
	public static ForeignImportResult From(JsonNode? json)
	{
		var id = json.Str("session_id");
		// An empty id is refused just like a missing one, so SessionId is never empty.
		if (string.IsNullOrEmpty(id))
		{
			throw new PagesMessageException("The gateway did not say which chat it made.");
		}
		return new ForeignImportResult(id, json.Bool("already_imported") ?? false);
	}
}

/// <summary>
/// The RPCs for the Claude and Codex chats — listing the conversations the CLIs hold, showing
/// one before importing it, and importing it.
/// </summary>
public sealed class ForeignSessionsApi
{
	/// <summary>The page size the gateway is asked for — a <c>next_offset</c> earns another.</summary>
	public const int PageSize = 50;

	private readonly IPagesGateway gateway;

	public ForeignSessionsApi(IPagesGateway gw) => this.gateway = gw;

	/// <summary>How long each of these calls may take.</summary>
	public static readonly System.TimeSpan Timeout = System.TimeSpan.FromSeconds(60);

	/// <summary>The JSON-RPC parameters for <c>session.foreign.list</c>.</summary>
	/// <param name="profile">the Taltedex profile</param>
	/// <param name="source">"claude" or "codex" — anything else asks for both</param>
	/// <param name="offset">where the page starts</param>
	/// <param name="limit">how many conversations to fetch — the gateway's next_offset earns another</param>
	public static JsonObject ListParams(string? profile, string? source, int offset, int limit = PageSize)
	{
		var p = new JsonObject { ["limit"] = limit };
		// Any other value, including null or a different letter case, omits source, which asks for
		// both CLIs.
		if (source == "claude" || source == "codex")
		{
			p["source"] = source;
		}
		// An offset of zero or below is left out, so the first page is asked for without one.
		if (offset > 0)
		{
			p["offset"] = offset;
		}
		return PagesRest.ProfileParams(profile, p);
	}

	/// <summary>The JSON-RPC parameters for a preview or an import — both take the catalog <c>id</c>.</summary>
	public static JsonObject IdParams(string? profile, string id) =>
		PagesRest.ProfileParams(profile, new JsonObject { ["id"] = id });

	/// <summary>A page of the conversations the CLIs hold.</summary>
	public async System.Threading.Tasks.Task<ForeignPage> ListAsync(string? profile, string? source, int offset, int limit = PageSize, System.Threading.CancellationToken ct = default)
	{
		var json = await gateway.CallAsync("session.foreign.list", ListParams(profile, source, offset, limit), Timeout, ct);
		// An answer that is not a JSON object is refused here rather than parsed.
		return json is JsonObject ? ForeignPage.From(json) : throw new PagesMessageException("The gateway’s answer could not be read.");
	}

	/// <summary>Read a chat, and say whether Taltedex has imported it before.</summary>
	public async System.Threading.Tasks.Task<ForeignPreview> PreviewAsync(string? profile, string id, System.Threading.CancellationToken ct = default)
		=> ForeignPreview.From(await gateway.CallAsync("session.foreign.preview", IdParams(profile, id), Timeout, ct));

	/// <summary>Import a chat.</summary>
	public async System.Threading.Tasks.Task<ForeignImportResult> ImportAsync(string? profile, string id, System.Threading.CancellationToken ct = default)
		=> ForeignImportResult.From(await gateway.CallAsync("session.foreign.import", IdParams(profile, id), Timeout, ct));
}
