/*
 * Sets how far the device bridge may be used and defines the single runner that executes commands
 * on the user's device.
 */
namespace Taltedex.Core.Device;

/// <summary>How much of the device bridge Taltedex may use. Off means the model gets no device tools.</summary>
public enum DeviceBridgeMode
{
    Off,
    Ask,
    Always
}

/// <summary>The only way Taltedex reaches back to the user's own device.</summary>
public interface IDeviceCommandRunner
{
    Task<DeviceExecOutput> RunAsync(DeviceExecCommand command, CancellationToken ct);
}
