namespace Taltedex.Core.Device;

/// <summary>What a device command printed, and how it ended.</summary>
public sealed record DeviceExecOutput(int ExitCode, string Output);
