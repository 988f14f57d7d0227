namespace Taltedex.Core.Capabilities;

/// <summary>The order of the Tools tab: by calls, most or least first, or by name.</summary>
public enum ToolSort { Most, Least, Name }
