namespace Taltedex.Core.Settings;

/// <summary>The words a note ends with when its setting is kept on this PC rather than on the gateway.</summary>
public static class DeviceWord
{
    public const string OnlyHere = "Kept on this PC only.";
}
