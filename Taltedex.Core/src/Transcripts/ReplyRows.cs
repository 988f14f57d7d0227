namespace Taltedex.Core.Transcripts;

/// <summary>One row of an agent reply as the GUI draws it, the answer
/// apart from the reasoning before it (agent.md S2.3): words in the
/// answer's bubble, reasoning behind a collapsed "Thought for …"
/// group. The chat pane projects these out of the observed content and
/// draws each chat through a renderer (agent.md S3.1); a row's value
/// identity across re-projections keeps which thought is open from
/// being re-decided each time.</summary>
public abstract record ReplyRow;

/// <summary>A run of the answer's prose for one delivery, the message
/// its reasoning belongs to (agent.md S4.6).
/// <paramref name="PartIndex"/> counts the replies since the messages
/// this reply continues, so each part's words and timestamp are that
/// message's.
/// <paramref name="Streaming"/> means the reply's closing delivery has
/// not arrived, so the run is whatever has streamed so far.</summary>
public sealed record WordsRow(string Text, int PartIndex, bool Streaming) : ReplyRow;

/// <summary>One reasoning block for one delivery (agent.md S4.5): the
/// <paramref name="Title"/> its collapsed group reads, the
/// <paramref name="Text"/> behind it, whether it is
/// <paramref name="Live"/>, still being written, and the
/// <paramref name="PartIndex"/> of the delivery it belongs to.</summary>
public sealed record ThoughtRow(string Title, string Text, bool Live,
    int PartIndex) : ReplyRow;
