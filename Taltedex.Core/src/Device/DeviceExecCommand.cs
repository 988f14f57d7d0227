namespace Taltedex.Core.Device;

/// <summary>One command the device bridge runs on the user's device.</summary>
public sealed record DeviceExecCommand(string Command, string? WorkingDirectory = null);
