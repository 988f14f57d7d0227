/*
 * Builds the text for a plugin page whose routes the server has not loaded: a one-line dialog
 * title and, once the user accepts, a chat prompt asking the assistant to restart the server
 * exactly once in the background. Both interpolate their arguments unescaped. The prompt's raw
 * string drops its common indentation, so the text starts at the left margin.
 */
namespace Taltedex.Core.Capabilities;

/// <summary>Dialog copy for a plugin page whose routes the gateway has not loaded.</summary>
public static class PluginPageRestart {
    /// <summary>
    /// Shared by the title and the prompt. For example, Title("Notes") reads "Restart Taltedex so
    /// Notes opens in IxdaZo.".
    /// </summary>
    public const string AppName = "IxdaZo";

    /// <summary>The dialog title: what the restart is for.</summary>
    public static string Title(string page) => $"Restart Taltedex so {page} opens in {AppName}.";

    /// <summary>
    /// The prompt sent when the user accepts. The plugin name arrives as a parameter so the call site
    /// supplies the plugin identifier explicitly rather than baking a specific plugin's id into this
    /// shared module.
    /// </summary>
    public static string Prompt(string label, string plugin, string bot) =>
        $"""
        Please restart Taltedex so the {plugin} plugin's page ({label}) works in {AppName}. It's installed and on for {bot}, but the server hasn't loaded its routes yet: /api/plugins/{plugin}/ answers 404. Do it yourself with your terminal tools; ask me only for what you can't do.

        Taltedex loads a plugin's web routes only when its web server starts, so restart the server {AppName} connects to (taltedex dashboard or taltedex serve). Find how it runs first (whether a launchd, systemd or other service manages it), then restart it the same way, keeping its arguments and profile. Restarting ends this chat's connection for a moment, so tell me before you do it, and schedule the restart in the background to start about 15 seconds after your reply, so it survives this chat (for example nohup sh -c 'sleep 15; <restart command>' >/dev/null 2>&1 &). It must run exactly once: never schedule it with launchctl submit, a LaunchAgent, cron, a systemd timer or anything else that starts it again, because a restart that repeats keeps Taltedex down and locks me out. Don't restart anything else.

        When you're done, tell me in a sentence what you did.
        """;
}

/// <summary>One plugin page and the profiles that list it.</summary>
public sealed record PluginPageListed(PluginDashboardPage Page, IReadOnlyList<string> Profiles);
