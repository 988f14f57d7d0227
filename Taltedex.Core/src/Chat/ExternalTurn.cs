using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Taltedex.Core.Model;

namespace Taltedex.Core.Chat;

/// <summary>Client-side reader of the server's in-flight session ledger.</summary>
/// <remarks>
/// The ledger lists the sessions the server is currently working on. When it cannot answer, the
/// <see cref="Source.History"/> path judges from the newest stored row and its age instead.
/// </remarks>
public static class ExternalTurn
{
	public const string LedgerPath="/api/plugins/ixdazo-push/sessions/working";
	public const string StatusWords="Working…";

	/// <summary>How long a newest tool, image or reasoning part keeps a turn counted as unfinished.</summary>
	public static readonly TimeSpan ToolWindow=TimeSpan.FromSeconds(600);
	/// <summary>How long a fresh <e>user</e> row counts as an unfinished external turn.</summary>
	public static readonly TimeSpan PromptWindow=TimeSpan.FromSeconds(120);

	/// <summary>Default ledger poll interval.</summary>
	public static readonly TimeSpan DefaultPollInterval=TimeSpan.FromSeconds(3);
	/// <summary>Minimum spacing between rechecks after a <c>Missing</c> ledger answer.</summary>
	public static readonly TimeSpan MissingRecheck=TimeSpan.FromSeconds(600);

	/// <summary>Instant a ledger was first seen missing, per key.</summary>
	internal static readonly ConcurrentDictionary<string,DateTimeOffset>
		LedgerMissingSince=new();

	/// <summary>
	/// Clear every ledger <c>Missing</c>-suppression tick.
	/// </summary>
	public static void ForgetMissingLedgers()=>LedgerMissingSince.Clear();

	/// <summary>What one ledger answer means.</summary>
	public enum LedgerKind
	{
		Working,
		Idle,
		Missing,
		Failed,
	}

	public enum Source
	{
		Ledger,
		History,
	}

	/// <summary>Does the stored history end in a turn that still looks unfinished?</summary>
	/// <remarks>
	/// Local user echoes are skipped. A newest user row counts while it is younger than
	/// <see cref="PromptWindow"/>. A settled assistant row counts while its newest non-empty part is a
	/// tool call, a generated image or a reasoning trace and the row is younger than
	/// <see cref="ToolWindow"/>. Errored or interrupted assistant rows and every other role never count.
	/// </remarks>
	public static bool HistoryUnfinished(
		IReadOnlyList<ChatMessage> messages,
		DateTimeOffset?            newestStoredAt,
		DateTimeOffset             now)
	{
		// Without a stored instant there is no age to judge, so nothing counts as unfinished. Age
		// is taken from this instant, not from the message's own timestamp.
		if(newestStoredAt is not {} at) return false;
		ChatMessage? newest=null;
		for(var i=messages.Count;--i>=0;)
		{
			// Only rows that are both local echoes and user rows are skipped; a local-prefixed
			// assistant row is still taken. An empty list leaves newest null.
			if(!messages[i].Id.StartsWith("local-",StringComparison.Ordinal)||messages[i].Role!=Role.User)
			{
				newest=messages[i];
				break;
			}
		}
		if(newest is null) return false;

		var age=now-at;

		switch(newest.Role)
		{
		case Role.User:
			// ── external prompt with no reply yet, younger than the prompt window ──
			return age<PromptWindow;

		case Role.Assistant:
			// An errored or interrupted generation is finished.
			if(newest.Error is not null||newest.Interrupted) return false;
			// Settled assistant row: unfinished while the newest non-empty part is a tool call, a
			// generated image or a thinking trace, and only within ToolWindow.
			ChatPart? p=null;
			// Walks the parts newest first. Whitespace-only text or reasoning and any attachment
			// part are passed over, but a tool or image part stops the walk even when empty.
			for(var i=newest.Parts.Count;--i>=0&&p is null;)
			switch(newest.Parts[i])
			{
			case TextPart t when t.Text.Trim().Length>0:
				p=t;
				break;
			case ReasoningPart r when r.Text.Trim().Length>0:
				p=r;
				break;
			case ToolPart:
			// An image is the turn's product; a residue left while it was arriving counts too.
			case GeneratedImagePart:
				p=newest.Parts[i];
				break;
			}
			// For example, parts [tool, text "done"] end in text and return false, while [tool,
			// text " "] end in the tool and count while the age is under 600 seconds.
			return p is ToolPart or GeneratedImagePart or ReasoningPart&&age<ToolWindow;

		default:
			return false;
		}
	}

	/// <summary>
	/// Does the ledger body say one of our pending ids is still working.
	/// </summary>
	/// <remarks>
	/// Exact id match. A present id from the <b>wrong</b> profile is not a match; an absent
	/// <c>profile</c> matches any. An empty <paramref name="profile"/> means <c>default</c>.
	/// </remarks>
	public static bool LedgerNames(
		JsonNode? json,
		IReadOnlyCollection<string> ids,
		string profile)
	{
		var want=profile.Length==0?"default":profile;
		// A null body, or a body with no sessions array, names nothing.
		var sessions=json?["sessions"] as JsonArray;
		if(sessions is null) return false;
		foreach(var session in sessions)
		{
			var sid=J.Text(session,"id");
			if(sid is null||!ids.Contains(sid)) continue;
			var have=J.Text(session,"profile")??"";
			if(have.Length!=0&&have!=want) continue;
			return true;
		}
		return false;
	}
}
