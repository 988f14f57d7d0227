namespace Taltedex.Core.Activity;

/// <summary>Whether the gateway answers the control (goal/wait) reads: unknown until the
/// first read or event says.</summary>
public enum ControlCapability
{
    Unknown,
    Supported,
    Unsupported
}
