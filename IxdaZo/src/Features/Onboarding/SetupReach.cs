namespace IxdaZo.Features.Onboarding;

/// <summary>
/// A choice an introduction passes along rather than decides: whether Taltedex should listen on
/// the Tailscale address only instead of every interface, so nothing outside the Tailscale
/// network can reach it.
/// </summary>
public sealed class SetupReach
{
    /// <summary>Off by default; the participant turns it on from the guide.</summary>
    public bool TailnetOnly { get; set; }
}
