/*
 * Collects a plugin repository address, an optional commit pin and two switches, then asks for
 * confirmation and sends an install request through the model's API. Build draws the form from the
 * private fields, and each text or switch handler updates a field and calls Render, so the notes
 * and the Install button's enabled state follow the current input. Ask checks CanInstall and the
 * static Running flag, which all instances share, so one install runs at a time. Failures split
 * into already installed, timed out (which blocks Install for 30 seconds) and other errors.
 */
using Taltedex.Core.Capabilities;
using Taltedex.Core.Net;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace IxdaZo.Features.Capabilities;

internal sealed class PluginInstallScreen : Screen
{
    /// <summary>
    /// Static, so one screen's install also blocks Install on any other instance until the finally
    /// block in Ask clears it.
    /// </summary>
    public static bool Running { get; set; }
    private CapabilitiesModel dtm;
    private string _repo = "", _ref = "";
    private bool _enable = true, _force, _installing, _uncertain;
    private string _already;
    /// <summary>
    /// Set only after a timeout; CanInstall stays false until this time passes or the delayed
    /// continuation in Ask sets it to null.
    /// </summary>
    private DateTimeOffset? _lockedUntil;

    public PluginInstallScreen(CapabilitiesModel model) => dtm = model;
    public override string Title => "Install Plugin";
    private PluginRepo.Check Check => PluginRepo.CheckRepo(_repo);
    /// <summary>
    /// The pattern binds first, so Check must be Ok or Insecure and every other condition must
    /// hold. For example, with a lock until 12:00:30, a check at 12:00:10 gives false.
    /// </summary>
    private bool CanInstall => Check is PluginRepo.Check.Ok or PluginRepo.Check.Insecure
        && PluginRepo.RefValid(_ref) && !_installing && !Running && (_lockedUntil is not { } cb || cb < DateTimeOffset.UtcNow);

    private async void Ask()
    {
        if (!CanInstall) return;
        string id = _repo.Trim();
        // The dialog is awaited, so state can change while it is open; the next line checks the
        // API and Running again.
        if (!await Kit.Confirm(Root, "Install This Plugin?", $"Taltedex will download {id} and run its code on {"the computer running Taltedex"} for {dtm.BotName}.", "Install", destructive: false)) return;
        var api = dtm.Api; if (api is null || Running) return;
        _installing = true; Running = true; _already = null; _uncertain = false; Render();
        // An empty pin is sent as null, which asks for the latest commit.
        var commit = _ref.Trim();
        try
        {
            var result = await api.PluginAsync(new PluginAction.Install(id, _force, _enable, commit.Length == 0 ? null : commit), dtm.Profile);
            dtm.NoteInstalled(result, result.Name ?? id);
            // Pops only if this screen is still on top, since the user may have navigated away
            // during the awaits.
            await dtm.ReloadPlugins(); if (Host.Top == this) Pop();
        }
        catch (Exception ex)
        {
            string d = CapabilitiesWords.Detail(ex);
            // Gateway code 4090 or matching text counts as already installed, and the message is
            // shown under the Repository field.
            if ((ex is GatewayException { RpcCode: 4090 }) || d.Contains("already installed", StringComparison.OrdinalIgnoreCase))
            { _already = id + " is already installed. Turn on Replace If Already Installed to install it again."; }
            else if (d.Contains("timed out", StringComparison.OrdinalIgnoreCase) || d.Contains("took too long", StringComparison.OrdinalIgnoreCase))
            { _uncertain = true; _lockedUntil = DateTimeOffset.UtcNow.AddSeconds(30); _ = Task.Delay(TimeSpan.FromSeconds(30)).ContinueWith(_ => { _lockedUntil = null; Render(); }, TaskScheduler.FromCurrentSynchronizationContext()); }
            else Kit.Fail(Root, "Couldn’t Install Plugin", new string(McpEntryMask.Phone.Text(d).Take(600).ToArray()));
        }
        finally { _installing = false; Running = false; Render(); }
    }

    public override void Build(StackPanel page)
    {
        // Intro — an orienting preface.
        page.Children.Add(Kit.Section(null, [Kit.Plain("Install only from sources you trust. A plugin is code that runs on the computer running Taltedex.")]));

        // Repository address — single-line URL.
        var repo = new TextBox { PlaceholderText = "https://github.com/owner/repo", Text = _repo, IsSpellCheckEnabled = false };
        // Changing the address drops the already-installed message, because it described the
        // earlier address.
        repo.TextChanged += (_, _) => { if (_repo != repo.Text) { _repo = repo.Text; _already = null; Render(); } };
        AutomationProperties.SetName(repo, "Repository");
        // Only one note shows: WrongWord first, then Insecure, then the stored already-installed
        // message.
        UIElement formatNote = Check == PluginRepo.Check.WrongWord ? Kit.Text("That doesn’t look like a repository address.", 12, false, false, true, Kit.Critical)
            : Check == PluginRepo.Check.Insecure ? Kit.Text("This URL uses an insecure or local scheme. Prefer https:// or git@ for production installs.", 12, false, false, true, Kit.Caution)
            : _already is { } still ? Kit.Text(still, 12, false, false, true, Kit.Critical) : null;
        page.Children.Add(Kit.Section("Repository", [Kit.Pad(repo, 8)], null, null, formatNote));

        // Options — the enable toggle and replace toggle, then the commit pin as an
        // advanced field (its note goes below the rows).
        var pin = new TextBox { PlaceholderText = "Full 40-character commit SHA", Text = _ref, IsSpellCheckEnabled = false, FontFamily = Kit.Res<FontFamily>("CodeFont") };
        pin.TextChanged += (_, _) => { if (_ref != pin.Text) { _ref = pin.Text; Render(); } };
        AutomationProperties.SetName(pin, "Pin to Commit (Optional)");
        // The note under Options switches to a red error whenever RefValid rejects the pin.
        page.Children.Add(Kit.Section("Options",
            [Kit.SwitchRow("Turn On After Installing", _enable, on => { _enable = on; Render(); }),
            Kit.SwitchRow("Replace If Already Installed", _force, on => { _force = on; Render(); }),
            Kit.Pad(pin, 8)],
            null, null,
            PluginRepo.RefValid(_ref) ? Kit.Text("Pin to Commit (Optional): everyone installing this SHA gets the same code; the plugin then refuses updates until re-pinned. Leave empty for the latest commit.", 12, secondary: true)
                : Kit.Text("Must be a full 40-character commit SHA (branches and tags are not accepted).", 12, false, false, true, Kit.Critical)));

        // Uncertainty notice — in the caution tone.
        if (_uncertain)
            page.Children.Add(Kit.Section(null, [Kit.Notice("Taltedex stopped waiting for the install result, but the plugin may still be installing. Go back and press Ctrl+R to refresh Plugins before trying Install again.", "\uE7BA", Kit.Caution)]));

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        if (_installing) content.Children.Add(Kit.Spinner());
        content.Children.Add(Kit.Text(_installing ? "Installing…" : "Install", 14));
        // IsEnabled reflects CanInstall when the page is built, and Ask checks it again before
        // installing.
        var install = new Button { Content = content, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch, IsEnabled = CanInstall, Style = Kit.Res<Microsoft.UI.Xaml.Style>("AccentButtonStyle") };
        AutomationProperties.SetName(install, "Install");
        install.Click += (_, _) => Ask();
        page.Children.Add(Kit.Section(null, [Kit.Pad(install, 9)], $"Installs for {dtm.BotName}. Plugin changes take effect after your gateway restarts."));
    }
}
