namespace Taltedex.Core.Composer;

/// <summary>An account's quota state as the terminal reports it; anything unrecognised is Unknown.</summary>
public enum UsageAccountState
{
    Unknown,
    Ready,
    Limited,
    Unavailable
}
