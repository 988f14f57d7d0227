namespace Taltedex.Core.Gateways;

/// <summary>
/// What the gateways sidebar says about switching, named once so
/// nothing drifts between the platform heads: the sentence an
/// announcement reads while switching, the alert's heading and
/// reason, and the menu commands' labels, which follow the
/// platform's own “Title…” convention.
/// </summary>
public static class GatewaySwitchWords
{
    public const string Gateways = "Gateways";
    /// <summary>
    /// These labels end in the single "…" character, not three periods.
    /// </summary>
    public const string AddGateway = "Add Gateway…";
    public const string ManageGateways = "Manage Gateways…";

    /// <summary>
    /// Why a switch did not happen: the prior gateway still
    /// stands, and the user can try again.
    /// </summary>
    public static string Reason(string name) =>
        $"IxdaZo couldn’t switch to {name}. Nothing changed. Try again.";

    /// <summary>The alert's own heading.</summary>
    public static string CouldNotSwitch(string name) =>
        $"Couldn’t Switch to {name}";

    /// <summary>What is announced while a switch is under way.</summary>
    public static string Switching(string name) =>
        $"Switching to {name}…";
}
