/*
 * Maps device bridge modes to and from the lowercase strings the frontend exchanges, and defines
 * the records for a consent prompt and the user's decision. For the three known modes Parse undoes
 * Wire. Parse also trims and lowercases its input, so " Always " gives Always and null gives Off.
 */
namespace Taltedex.Core.Device;

/// <summary>The three settings the device bridge has, as the frontend writes and reads them.</summary>
public static class DeviceBridgeModeWire
{
    /// <summary>
    /// Any value other than Ask or Always, including an undefined enum value, is written as "off".
    /// </summary>
    public static string Wire(this DeviceBridgeMode mode) => mode switch
    {
        DeviceBridgeMode.Ask => "ask",
        DeviceBridgeMode.Always => "always",
        _ => "off",
    };

    /// <summary>Anything unrecognised is off rather than always: the safe direction for a bad value.</summary>
    public static DeviceBridgeMode Parse(string? raw) => (raw ?? "").Trim().ToLowerInvariant() switch
    {
        "ask" => DeviceBridgeMode.Ask,
        "always" => DeviceBridgeMode.Always,
        _ => DeviceBridgeMode.Off,
    };
}

/// <summary>
/// A device tool request, stated for the consent sheet rather than for the agent. The user decides on
/// a description such as "an agent on this phone wants the camera to take a photo", not on a
/// provider's wire string.
/// </summary>
public sealed record DeviceAuthorizePrompt(
    string SessionId,
    string DeviceId,
    string Tool,
    string Summary,
    string Detail,
    string ToolCallId
);

/// <summary>
/// The user's answer to a <see cref="DeviceAuthorizePrompt"/>.
/// </summary>
public sealed record DeviceAuthorizeDecision(
    bool Allowed,
    string Scope = "once",
    int? ExpiresInSeconds = 300,
    string? Reason = null
);
