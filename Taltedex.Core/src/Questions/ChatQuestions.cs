namespace Taltedex.Core.Questions;

/// Central-owned binding (§2, §6.1). Created exclusively through
/// QuestionCenter.Subscribe (§2.4 — same isolation bar as ChatSession);
/// rebinding only through QuestionCenter.BindChatForClient.
public sealed class ChatQuestions : IDisposable
{
    private readonly QuestionCenter _center;
    public string Profile { get; }   // resolution ladder: session → profile → default → none

    /// <summary>
    /// Index 0 is the primary id: Bind, CameOnScreen and re-arm detection read only the first
    /// entry.
    /// </summary>
    private string[] _sessionIds = System.Array.Empty<string>();   // §2.2: sid, primary set to owner
    /// Replace-swap countability: SID ownership transferred away (autoName and
    /// friends). [] ⇒ covers nothing, like Dead, both states (§6.1) — for a
    /// central-created binding Dead is exactly "no ids", so no separate flag.
    public IReadOnlyList<string> SessionIds => _sessionIds;
    /// <summary>
    /// Exact ordinal match against every held id, not just the primary one.
    /// </summary>
    public bool Covers(string session) => System.Array.IndexOf(_sessionIds, session) >= 0;

    /// Client→Node "watch" flag. ClientHandle ensures session ownership
    /// separately; this only controls whether Central delivers and retains
    /// prompt mutations for this pane.
    public bool Observing { get; set; } = true;

    /// Whether the turn this pane is finishing ended canceled rather than
    /// completed (ChatSession.Cancelled's contract): the caller samples it
    /// inside IRenderer.Finish, while the turn's handle is still the pane's
    /// current one — QuestionCenter's guarded reads answer empty once a
    /// later turn has bound a new handle.
    public System.Func<bool>? InterruptedProbe { get; set; }
    /// <summary>
    /// With no probe set, a finished turn reads as completed.
    /// </summary>
    public bool TurnInterrupted => InterruptedProbe?.Invoke() ?? false;

    internal ChatQuestions(QuestionCenter center, string profile)
    { _center = center; Profile = profile; }

    public event Action? Changed;

    /// First bind, or interrupt-rebind (old→new id move): dedupe-bind new id
    /// and replay its approvals — resume/open replays the Node's server-side
    /// bundle to the now-adopting client, the engine of turn-ending Apply's
    /// reopen-on-demand. Here: swap ids, GC old key if nothing still covers
    /// it — prompt state survives (that's the point).
    public void Bind(string runtime, string storedId)
    {
        // Null before the first bind, so Bound then receives a null old id.
        var first = _sessionIds.FirstOrDefault();
        // The same id again only re-arms: the ids stay and nothing is replayed.
        if (first == runtime)   // re-arm
        { _center.Bound(runtime, runtime, Profile, storedId); return; }
        // Swapped before Bound runs, so this binding no longer covers the old id when the center
        // decides whether to drop it. Any extra ids are discarded as well.
        _sessionIds = new[] { runtime };
        _center.Bound(runtime, first, Profile, storedId);
        // A pane with Observing off gets no replay on rebind.
        if (Observing) _center.ReplayApprovals(runtime);
    }

    /// <summary>
    /// No ids short-circuits to None without asking the center.
    /// </summary>
    public ChatPrompts Prompts => _sessionIds.Length == 0
        ? ChatPrompts.None
        : _center.PromptsFor(_sessionIds);

    public bool Connected => _center.Connected;

    // Mutations forwarded by id.
    public Task AnswerApprovalAsync(string id, ApprovalChoice choice) => _center.AnswerApprovalAsync(id, choice);
    public void DismissExpiredApproval(string id) => _center.DismissExpiredApproval(id);

    public Task<TimeSpan> ApprovalTimeoutAsync(bool fresh)
        => _center.ApprovalTimeoutAsync(Profile, fresh);
    public ClarifyDraft? ClarifyDraft(string requestId) => _center.Draft(requestId);
    public void SaveClarifyDraft(string requestId, ClarifyDraft draft) => _center.SaveDraft(requestId, draft);
    public Task SendClarifyAsync(string requestId, IReadOnlyList<(string Qid, string Text)> answers)
        => _center.SendClarifyAsync(requestId, answers);
    public Task SkipClarifyAsync(string requestId) => _center.SkipClarifyAsync(requestId);
    public Task AnswerValueAsync(string requestId, string value) => _center.AnswerValueAsync(requestId, value);

    public void ReconnectNow() => _center.ReconnectNow();

    /// A pane just came on screen (first AddPane, Swap, Restore): probe the
    /// visible session when its state is dirty on our side, and always ask
    /// the Node to replay its approval bundle for it. Response events stay
    /// suppressed while this pane is Observing=false.
    public void CameOnScreen()
    {
        var id = _sessionIds.FirstOrDefault();
        if (id is null) return;
        var p = Prompts;
        // Probe only for state that needs a round-trip: an open clarify, any value prompt, or an
        // approval whose id has the srq- prefix. The replay below runs regardless.
        if (p.Clarify is not null || p.Values.Count > 0
            || p.Approvals.Any(a => a.Id.StartsWith("srq-")))
            _center.ProbeSoon(id);
        _center.ReplayApprovals(id);
    }

    internal void RaiseChanged() => Changed?.Invoke();

    public void Dispose() => _center.Unlink(this);   // idempotent
}
