namespace Taltedex.Core.Questions;

// Spec: ../../../spec/questions/clarify.allium — late_send / end_open_request.

/// <summary>The decisions of a close's end: whether to close, and the text and message to send.</summary>
public readonly record struct LateSendPlan(bool Close, string? Text, string? MessageId);
