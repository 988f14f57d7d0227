namespace Taltedex.Core.BotPages;

/// <summary>
/// The words the settings shells print for the gateway action. Renderer-free,
/// so every shell changes in lockstep.
/// </summary>
public static class GatewayRestartWords
{
    /// <summary>
    /// These three strings make up the one confirmation asked before a restart starts. Keep them
    /// worded together.
    /// </summary>
    public const string ConfirmTitle = "Restart Your Gateway?";
    public const string ConfirmMessage = "Bots stop for a moment and running replies are interrupted.";
    public const string ConfirmAction = "Restart";

    /// <summary>The sentence under a changed config value's label.</summary>
    public const string Notice = "Restart your gateway to use this change.";

    /// <summary>The button a changed value sends you to.</summary>
    public const string Button = "Restart Gateway…";

    /// <summary>
    /// This text goes with Phase.Untracked, where Failed is false. The restart was sent and only
    /// its progress is unknown, so it must not read as a failure.
    /// </summary>
    public const string Untracked =
        "Restart sent. This Taltedex doesn’t report a restart’s progress, so it can’t be followed here.";

    /// <returns>
    /// Title, whether it reads as a failure, and whether the run is still
    /// going. Null means nothing to show: the run is idle and the caller
    /// decides what its resting state says.
    /// </returns>
    public static (string Title, bool Failed, bool Busy)? Words(GatewayActionRun.Phase phase) => phase switch
    {
        GatewayActionRun.Phase.Running => ("Restarting…", false, true),
        GatewayActionRun.Phase.Stalled => ("Still restarting. This page updates when your gateway is back.", false, true),
        GatewayActionRun.Phase.Untracked => (Untracked, false, false),
        GatewayActionRun.Phase.Finished { Ok: true } => ("Gateway Restarted", false, false),
        GatewayActionRun.Phase.Finished f => (f.LastLine ?? "The gateway didn’t restart.", true, false),
        GatewayActionRun.Phase.Failed f => (f.Reason, true, false),
        _ => null,
    };
}
