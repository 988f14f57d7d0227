namespace Taltedex.Core.Gateways;

/// <summary>How a signed-in cloud profile's own web backend is doing.</summary>
public enum CloudWebappState
{
    /// <summary>Up and in service.</summary>
    Ready,
    /// <summary>Just printed its banner and is still coming online.</summary>
    Starting,
    /// <summary>Confirmed down for this profile.</summary>
    Down,
    /// <summary>Deliberately not running for this profile, or never booting -- apart from
    /// ordinary offline-ness, which is already covered elsewhere.</summary>
    NotAvailable
}
