using System.Threading;
using Taltedex.Core.Voice;

namespace Taltedex.Core.Chat;

// One in-flight memo from staging to upload outcome.
// Cancelling Staging keeps a late staging finish from attaching after the owner
// left the chat or retried.
public sealed class MemoSendContext
{
    /// <summary>
    /// StoredId, GatewayPath and Submitted start unset and are filled in as the memo moves along.
    /// </summary>
    public MemoSendContext(MemoFile memo, string typed, int epoch, string accountId, bool steer)
    {
        Memo = memo;
        Typed = typed;
        Epoch = epoch;
        AccountId = accountId;
        Steer = steer;
        // Each memo gets its own source, so cancelling one staging leaves other memos alone.
        Staging = new CancellationTokenSource();
    }

    public MemoFile Memo { get; }
    public string Typed { get; }
    public int Epoch { get; }
    public string AccountId { get; }
    public bool Steer { get; }
    public CancellationTokenSource Staging { get; }
    public string StoredId { get; set; }
    public string GatewayPath { get; set; }
    public bool Submitted { get; set; }
}
