/*
 * Collects a plugin repository address and an optional commit SHA, checks them on every edit, asks
 * for confirmation, and sends an install request through the model's API. Build creates the page
 * along with a local Refresh that updates the button and notes from the fields. Ask runs the
 * install, changes the state flags and calls Render, so Build lays out the page again from those
 * flags. The static Running flag is shared by every instance, so only one install runs at a time.
 * A timed-out request keeps Install disabled for 30 seconds.
 */
using System;
using System.Linq;
using Taltedex.Core.Capabilities;
using Taltedex.Core.Net;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using IxdaZo.Services;

namespace IxdaZo.Features.Capabilities;

/// Plugin install. The confirmation is next to what it does, not only in the menu that opened it: the screen says what
/// the plugin is, then says it will run on this machine and asks.
internal sealed class PluginInstallScreen : Screen
{
    private readonly CapabilitiesModel _model;
    private string _repo, _ref;
    /// <summary>
    /// _installing marks a request from this screen; _uncertain shows the timeout notice and is
    /// cleared only when the next install starts.
    /// </summary>
    private bool _enable = true, _force, _installing, _uncertain;
    private string? _already;
    private DateTimeOffset? _lockedUntil; // enabled only after this

    public PluginInstallScreen(CapabilitiesModel model) { _model = model; _repo = ""; _ref = ""; }

    public static bool Running { get; set; } // shared — only one install at a time

    public override string Title => "Install Plugin";
    private PluginRepo.Check Check => PluginRepo.CheckRepo(_repo);
    /// <summary>
    /// Parsed as (Check is Ok or Insecure) &amp;&amp; the rest, so an insecure address is accepted
    /// if the ref is valid, no install is running on any screen, and any timeout lock has passed.
    /// </summary>
    private bool CanInstall => Check is PluginRepo.Check.Ok or PluginRepo.Check.Insecure && PluginRepo.RefValid(_ref) && !_installing && !Running
        && (_lockedUntil is not { } u || u < System.DateTimeOffset.UtcNow);

    private async void Ask()
    {
        if (!CanInstall) return;
        var what = _repo.Trim();
        if (!await Kit.Confirm(Root, "Install This Plugin?", $"Taltedex will download {what} and run its code on the computer running Taltedex for {_model.BotName}.", "Install")) return;
        var api = _model.Api;
        // Checked again after the confirmation await, because the API may be gone or another
        // install may have started while the dialog was open.
        if (api == null || Running) return;
        // Clears the old outcome messages and renders the spinner before the request goes out.
        _installing = true; Running = true; _already = null; _uncertain = false; Render();
        var sha = _ref.Trim();
        try
        {
            // A blank SHA is sent as null, so the install is not pinned.
            var r = await api.PluginAsync(new PluginAction.Install(what, _force, _enable, sha.Length == 0 ? null : sha), _model.Profile);
            _model.NoteInstalled(r, r.Name ?? what);
            await _model.ReloadPlugins();
            // Pops only when this screen is still on top, so a screen opened over it is left in
            // place.
            if (Host.Top == this) Pop();
        }
        catch (System.Exception e)
        {
            // Errors that are neither a duplicate nor a timeout show this detail after
            // McpEntryMask.Phone.Text, cut to 600 characters.
            var d = CapabilitiesWords.Detail(e);
            // already installed: offer the force switch, do not explain the error string.
            if (e is GatewayException ge && ge.RpcCode == 4090 || d.Contains("already installed", StringComparison.OrdinalIgnoreCase))
                _already = $"{what} is already installed. Turn on Replace If Already Installed to install it again.";
            else if (d.Contains("timed out", StringComparison.OrdinalIgnoreCase) || d.Contains("took too long", StringComparison.OrdinalIgnoreCase))
            {
                // A timeout leaves the result unknown, so Install stays disabled for 30 seconds
                // while the first request may still finish.
                _uncertain = true;
                _lockedUntil = System.DateTimeOffset.UtcNow.AddSeconds(30);
                // Captured here on the UI thread, because the ContinueWith callback may run
                // elsewhere and has to enqueue back before it touches the screen.
                DispatcherQueue? ui = DispatcherQueue.GetForCurrentThread();
                System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(30))
                    .ContinueWith(_ => ui?.TryEnqueue(() =>
                    {
                        // Does nothing once the app is shutting down.
                        if (AppShutdown.Stopping) return;
                        _lockedUntil = null;
                        // The lock is cleared even when another screen is on top, and the next
                        // Build shows the enabled button.
                        if (Host.Top == this) Render();
                    }));
            }
            else Kit.Fail(Root, "Couldn’t Install Plugin", new string(McpEntryMask.Phone.Text(d).Take(600).ToArray()));
        }
        // Reached after success and after every caught error. It releases the static Running flag,
        // and without this no screen could install again.
        _installing = false; Running = false; Render();
    }

    public override void Build(StackPanel page)
    {
        page.Children.Add(Kit.Section(null, [Kit.Plain("Install only from sources you trust. A plugin is code that runs on the computer running Taltedex.")]));
        var repoNote = Kit.Text("", 12, false, false, true);
        var pinNote = Kit.Text("", 12, false, false, true);
        var install = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        if (_installing) install.Children.Add(Kit.Spinner(16));
        install.Children.Add(Kit.Text(_installing ? "Installing…" : "Install", 14, false, false, true));
        // Enabled from CanInstall when the page is built, then kept current by Refresh as the
        // fields change.
        var b = new Button { Content = install, HorizontalAlignment = HorizontalAlignment.Stretch, IsEnabled = CanInstall, Style = Kit.Res<Style>("AccentButtonStyle") };
        AutomationProperties.SetName(b, "Install");
        b.Click += (_, _) => Ask();
        var repo = new TextBox { PlaceholderText = "https://github.com/owner/repo", Text = _repo, IsSpellCheckEnabled = false };
        repo.TextChanged += (_, _) =>
        {
            // Editing the address drops the duplicate message because that message named the
            // previous address. The equality check skips events where the text did not change.
            if (_repo != repo.Text) { _repo = repo.Text; _already = null; Refresh(); }
        };
        AutomationProperties.SetName(repo, "Repository");
        page.Children.Add(Kit.Section("Repository", [Kit.Pad(repo, 8)], footerElement: repoNote));
        var pin = new TextBox { PlaceholderText = "Full 40-character commit SHA", Text = _ref, IsSpellCheckEnabled = false, FontFamily = Kit.Res<FontFamily>("CodeFont") };
        pin.TextChanged += (_, _) =>
        {
            if (_ref != pin.Text) { _ref = pin.Text; Refresh(); }
        };
        AutomationProperties.SetName(pin, "Pin to Commit (Optional)");
        // The switches only set fields that CanInstall does not read, so they need no Refresh.
        page.Children.Add(Kit.Section("Options", [Kit.SwitchRow("Turn On After Installing", _enable, v => _enable = v), Kit.SwitchRow("Replace If Already Installed", _force, v => _force = v), Kit.Pad(pin, 8)], footerElement: pinNote));
        if (_uncertain)
            page.Children.Add(Kit.Section(null, [Kit.Notice("Taltedex stopped waiting for the install result, but the plugin may still be installing. Go back and press Ctrl+R to refresh Plugins before trying Install again.", "\uE7BA", Kit.Caution)]));
        page.Children.Add(Kit.Section(null, [Kit.Pad(b, 9)], footer: $"Installs for {_model.BotName}. Plugin changes take effect after your gateway restarts."));
        // Updates the button and notes in place without laying out the page again. Invalid takes
        // priority over Insecure, which takes priority over the duplicate message.
        void Refresh()
        {
            b.IsEnabled = CanInstall;
            if (Check == PluginRepo.Check.Invalid) { repoNote.Text = "That doesn’t look like a repository address."; repoNote.Foreground = Kit.Critical; repoNote.Visibility = Visibility.Visible; }
            else if (Check == PluginRepo.Check.Insecure) { repoNote.Text = "This URL uses an insecure or local scheme. Prefer https:// or git@ for production installs."; repoNote.Foreground = Kit.Caution; repoNote.Visibility = Visibility.Visible; }
            else if (_already != null) { repoNote.Text = _already; repoNote.Foreground = Kit.Critical; repoNote.Visibility = Visibility.Visible; }
            else repoNote.Visibility = Visibility.Collapsed;
            if (PluginRepo.RefValid(_ref)) { pinNote.Text = "Pin to Commit (Optional): everyone installing this SHA gets the same code; the plugin then refuses updates until re-pinned. Leave empty for the latest commit."; pinNote.Foreground = Kit.Secondary; }
            else { pinNote.Text = "Must be a full 40-character commit SHA (branches and tags are not accepted)."; pinNote.Foreground = Kit.Critical; }
        }
        // Runs once so the notes and button match the fields when the page is first built.
        Refresh();
    }
}
