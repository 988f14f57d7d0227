namespace Taltedex.Core.Questions;

// Spec: ../../../spec/questions/clarify.allium.

/// <summary>What settling redirected the body's question into — stands in place of its form.</summary>
public sealed record SettledClarifyCard(
    IReadOnlyList<ClarifyQA> Rows,
    string Key,
    string MessageId,
    IReadOnlySet<string> Multi,
    bool Answerable,
    bool AnsweredLater);
