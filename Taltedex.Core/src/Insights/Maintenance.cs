/*
 * Describes the three maintenance ops and turns each into the text, path, name and body that a
 * gateway action needs, then maps an action's phase to row text. StartAsync joins the pieces: it
 * posts Body to Path through GatewayActionsApi.StartAsync and passes ActionName as the fallback.
 * The returned name is the server's echo or the op's own name, and that name keys the status
 * polls. MaintenanceWords and Update turn an ActionPhase into ActionWords, and Tail picks the
 * output lines worth showing.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Insights;

/// <summary>
/// Words, paths, and bodies for the maintenance ops: Doctor, Security Audit, and Backup.
/// </summary>
public static class Maintenance
{
    /// <summary>
    /// Callers that iterate Cases get the ops in this order: Doctor, then Security Audit, then
    /// Backup.
    /// </summary>
    public static readonly MaintenanceAction[] Cases =
    {
        MaintenanceAction.Doctor,
        MaintenanceAction.SecurityAudit,
        MaintenanceAction.Backup,
    };

    /// <summary>Where the ops run.</summary>
    public const string RunsHere = "These run on the computer running Taltedex. Nothing is sent anywhere else.";

    /// <summary>
    /// Each switch in this class names Doctor and SecurityAudit and leaves Backup to the discard
    /// arm. Any other enum value would therefore get the backup's text, path and name, so a new op
    /// needs an arm in every switch.
    /// </summary>
    public static string Title(this MaintenanceAction a) => a switch
    {
        MaintenanceAction.Doctor => "Run Doctor",
        MaintenanceAction.SecurityAudit => "Security Audit",
        _ => "Create Backup",
    };

    public static string Detail(this MaintenanceAction a) => a switch
    {
        MaintenanceAction.Doctor => "Health-check the install, config, and providers",
        MaintenanceAction.SecurityAudit => "Scan config and skills for risky settings",
        _ => "Zip config, memories, skills, and sessions on the computer running Taltedex",
    };

    /// <summary>
    /// The heading over an op's output, shorter than Title for two ops: "Run Doctor" becomes
    /// "Doctor" and "Create Backup" becomes "Backup".
    /// </summary>
    public static string OutputTitle(this MaintenanceAction a) => a switch
    {
        MaintenanceAction.Doctor => "Doctor",
        MaintenanceAction.SecurityAudit => "Security Audit",
        _ => "Backup",
    };

    /// <summary>The POST path (no profile query).</summary>
    public static string Path(this MaintenanceAction a) => a switch
    {
        MaintenanceAction.Doctor => "/api/ops/doctor",
        MaintenanceAction.SecurityAudit => "/api/ops/security-audit",
        _ => "/api/ops/backup",
    };

    /// <summary>The <c>name</c> the server echoes and status is keyed under.</summary>
    public static string ActionName(this MaintenanceAction a) => a switch
    {
        MaintenanceAction.Doctor => "doctor",
        MaintenanceAction.SecurityAudit => "security-audit",
        _ => "backup",
    };

    /// <summary>The op's stable identifier.</summary>
    public static string Id(this MaintenanceAction a) => a switch
    {
        MaintenanceAction.Doctor => "doctor",
        MaintenanceAction.SecurityAudit => "securityAudit",
        _ => "backup",
    };

    /// <summary>An empty JSON body for every op but the security audit, which sends none.</summary>
    public static JsonNode Body(this MaintenanceAction a) =>
        a != MaintenanceAction.SecurityAudit
            ? new JsonObject()
            : null;

    /// <summary>Starts the op on the gateway and returns its action name.</summary>
    public static Task<string> StartAsync(this MaintenanceAction a, GatewayActionsApi api) =>
        api.StartAsync(a.Path(), null, a.ActionName(), a.Body());
}

/// <summary>Status words for an action row.</summary>
public sealed record ActionWords(string Text, bool IsError = false, bool IsBusy = false)
{
    /// <summary>The Update section's words.</summary>
    public static ActionWords? Update(ActionPhase phase) => phase switch
    {
        ActionPhase.IdlePhase => null,
        ActionPhase.RunningPhase => new ActionWords("Updating…", IsBusy: true),
        ActionPhase.StalledPhase => new("Still updating. This page updates when your gateway is back.", IsBusy: true),
        ActionPhase.UntrackedPhase => new("Update started. This Taltedex doesn’t report an update’s progress, so it can’t be followed here."),
        ActionPhase.Finished { Ok: true } => new("Taltedex Updated"),
        ActionPhase.Finished => new("The update didn’t finish.", IsError: true),
        ActionPhase.Failed f => new(f.Reason, IsError: true),
        _ => null,
    };

    /// <summary>
    /// Idle and unmatched phases give null, so no words show. Stalled stays busy while the gateway
    /// is awaited. A finish with Ok false reports "Finished with Problems" rather than the output's
    /// last line, which the restart words use instead. Failed shows its own reason.
    /// </summary>
    public static ActionWords? MaintenanceWords(ActionPhase phase) => phase switch
    {
        ActionPhase.IdlePhase => null,
        ActionPhase.RunningPhase => new("Running…", IsBusy: true),
        ActionPhase.StalledPhase => new("Still running. This page updates when your gateway answers.", IsBusy: true),
        ActionPhase.UntrackedPhase => new("Started. This Taltedex doesn’t report its progress, so it can’t be followed here."),
        ActionPhase.Finished { Ok: true } => new("Finished"),
        ActionPhase.Finished => new("Finished with Problems", IsError: true),
        ActionPhase.Failed f => new(f.Reason, IsError: true),
        _ => null,
    };

    /// <summary>The last <paramref name="count"/> non-blank lines, skipping <c>===</c> banners.</summary>
    public static List<string> Tail(IEnumerable<string> lines, int count = 4) =>
        lines.Where(l => l.Trim().Length > 0 && !l.StartsWith("===", StringComparison.Ordinal))
            .TakeLast(count)
            .ToList();
}
