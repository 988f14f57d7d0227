namespace Taltedex.Core.Voice;

/// <summary>
/// Kind and Scope are always set; Detail and Bot stay null when the posted dictionary lacks them.
/// </summary>
public sealed record MemoSessionNoticeInfo
	(MemoSessionNoticeKind Kind, string Scope, string? Detail = null, string? Bot = null);

public static class MemoSessionNotice
{
	/// <summary>The core-level channel name.</summary>
	public const string Name = "hq.memo.session.notice";

	/// <summary>The named parts a console surface translates and shows.</summary>
	public const string ScopeKey = "scope";
	public const string DetailKey = "detail";
	/// <summary>
	/// From treats any kind other than "draft", including a missing one, as Transcript; only a
	/// missing scope yields null.
	/// </summary>
	public const string KindKey = "kind";
	public const string BotKey = "bot";

	/// <summary>The raw kind the Mac writes, for a console surface that
	/// shares the channel: a reading of the display names would leak a
	/// localized word into it.</summary>
	public static string Raw(MemoSessionNoticeKind kind) =>
		kind == MemoSessionNoticeKind.SavedAsDraft ? "draft" : "transcript";

	/// <summary>Rebuilds a posted event: the record itself rides the wire
	/// until the channel does.</summary>
	public static MemoSessionNoticeInfo? From(
		IReadOnlyDictionary<string, string> info) =>
		info.GetValueOrDefault(ScopeKey) is { } scope
			? new(info.GetValueOrDefault(KindKey) == "draft"
				? MemoSessionNoticeKind.SavedAsDraft
				: MemoSessionNoticeKind.NoTranscript, scope,
				info.GetValueOrDefault(DetailKey), info.GetValueOrDefault(BotKey))
			: null;

	/// <summary>The payload converted once at the call site: current console
	/// subscribers and any later ones see the same typed record.</summary>
	public static event Action<MemoSessionNoticeInfo>? Posted;

	/// <summary>
	/// Handlers run synchronously on the posting thread; with no subscriber nothing happens, and a
	/// throwing handler skips the rest and reaches the poster.
	/// </summary>
	public static void Post(MemoSessionNoticeInfo info) => Posted?.Invoke(info);
}
