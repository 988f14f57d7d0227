namespace IxdaZo.Features.Voice;

/// <summary>How large a <see cref="TalkVisualView"/> draws: the dock's 36×26, the away pill's
/// indicator, or a field's in-between size.</summary>
public enum TalkVisualSize { Dock, Indicator, Field }
