using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Taltedex.Core.Voice;

/// <summary>
/// How a gateway stop ended.
/// </summary>
public abstract record MemoStopDisposition
{
    /// <summary>
    /// The private constructor means only the nested records can derive, so these four cases are
    /// the full set.
    /// </summary>
    private MemoStopDisposition() { }

    /// <summary>A later poll or result decides the memo.</summary>
    public sealed record Await() : MemoStopDisposition;
    /// <summary>A usable local artifact exists.</summary>
    public sealed record Draft(MemoFile Memo) : MemoStopDisposition;
    /// <summary>The memo was discarded.</summary>
    public sealed record Discard() : MemoStopDisposition;
    /// <summary>The stop failed; `Words` says why.</summary>
    public sealed record Failed(string Words) : MemoStopDisposition;
}

/// <summary>
/// Lifecycle events from one gateway capture.
/// </summary>
public abstract record MemoCaptureEvent
{
    /// <summary>
    /// The private constructor limits events to the nested Level and Stopped records.
    /// </summary>
    private MemoCaptureEvent() { }

    /// <summary>A plain RMS sample.</summary>
    public sealed record Level(double Value, double Seconds) : MemoCaptureEvent;
    /// <summary>The capture stopped; `Disposition` carries how it ended.</summary>
    public sealed record Stopped(MemoStopReason Reason, string Id, double Seconds, MemoStopDisposition Disposition) : MemoCaptureEvent;
}

/// <summary>
/// A gateway request that did not succeed — upload or stt. Carries why it
/// failed so the caller can say it.
/// </summary>
public sealed class MemoSendException : Exception
{
    /// <summary>
    /// The reason also becomes the exception Message.
    /// </summary>
    public MemoSendException(string reason) : base(reason) => Reason = reason;
    public string Reason { get; }
}

/// <summary>
/// One memo whose transcription has not landed.
/// </summary>
public sealed record StagedMemo(
    string Reference,
    string GatewayPath,
    string? TranscriptFailure);

/// <summary>
/// Upload-generation state — one per run, never global.
/// </summary>
public sealed class MemoUploadState
{
    /// <summary>
    /// Guards all four collections below; read or write them only while holding this lock.
    /// </summary>
    internal readonly object Gate = new();
    internal readonly Dictionary<string, string> Roots = new();
    // At most one /stt task per Reference.
    internal readonly Dictionary<string, Task<bool>> SttFlights = new();
    internal readonly Dictionary<string, MemoSaid> Transcripts = new();
    /// <summary>
    /// A list keeps insertion order and, unlike the dictionaries, accepts a repeated key.
    /// </summary>
    internal readonly List<KeyValuePair<string, StagedMemo>> Staged = new();
    /// <summary>Drop everything — each process run starts with a clean board.</summary>
    public void Reset()
    {
        lock (Gate)
        {
            Roots.Clear();
            // Removing a flight only drops its Task; the running request is not cancelled and may
            // still complete.
            SttFlights.Clear();
            Transcripts.Clear();
            Staged.Clear();
        }
    }
    public static readonly MemoUploadState Shared = new();
}
