namespace Taltedex.Core.Voice;

public enum MemoSaidKind { Text, Empty, Off, Failed }

/// <summary>
/// Text is zero both here and in MemoSaidKind, but Off and Failed sit at one and two here and at
/// two and three there.
/// </summary>
public enum MemoTranscriptKind { Text, Off, Failed, Pending }
