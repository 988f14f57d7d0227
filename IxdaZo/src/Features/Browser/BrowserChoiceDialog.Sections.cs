/*
 * Renders the dialog's normal view from the model's BrowserChoice, section by section. Each click
 * becomes either a direct model change or a stored PendingConfirm or PendingKeyEntry followed by
 * Rebuild. Which sections appear depends on Hosted, Changeable and Cloud, and on whether the model
 * has profiles and cloud details. busy, true while the model's Working is set, disables the
 * controls. Changes go through _model.ApplyAsync with the dialog's lifetime token and are not
 * awaited here, and redrawing after them comes from the model's Changed event.
 */
using Taltedex.Core.Browser;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using IxdaZo.Features.Capabilities;

namespace IxdaZo.Features.Browser;

/// <summary>
/// Renders the settled answer: the bot’s browser and what each choice means, its cloud
/// key, and a confirm step for the ones that restart something.
/// </summary>
internal sealed partial class BrowserChoiceDialog
{
    /// <summary>A consequential confirmation waiting for its button.</summary>
    private sealed record PendingConfirm(
        string Title,
        string Message,
        string Action,
        bool Destructive,
        Func<Task> Run);

    /// <summary>Paste-your-key state, shown in place while typing.</summary>
    private sealed record PendingKeyEntry(bool ThenSwitch);
    /// <summary>
    /// Adds the explanation, profile, hosted-browser, cloud and window sections in that order, each
    /// only when its condition holds. For example, a hosted bot on Browser Use Cloud gets the
    /// Taltedex Cloud row unmarked and the cloud section if the model has cloud details, but no
    /// profile or window section.
    /// </summary>
    private void AddChoiceSections(StackPanel body, BrowserChoice choice, bool busy)
    {
        // A null explanation skips the whole first section, take-over button included.
        var explanation = BrowserChoiceModel.Explanation(choice, _model.BotName);
        if (explanation is not null)
        {
            var lines = new List<UIElement> { Kit.Plain(explanation, secondary: false) };
            var takeOverTitle = BrowserChoiceModel.TakeOverTitle(choice, _model.BotName);
            if (takeOverTitle is not null)
            {
                // Taking over asks first with a non-destructive Continue, and the button is
                // disabled while busy.
                lines.Add(Kit.Pad(
                    Kit.Button(
                        takeOverTitle,
                        () =>
                        {
                            _confirm = new PendingConfirm(
                                takeOverTitle,
                                BrowserChoiceModel.TakeOverMessage(choice, _model.BotName),
                                "Continue",
                                false,
                                () => _model.ApplyAsync(BrowserChoiceChange.TakeOver.Instance, _life.Token));
                            Rebuild();
                        },
                        accent: true,
                        enabled: !busy),
                    vertical: 9));
            }
            body.Children.Add(Kit.Section(null, lines));
        }

        // Profiles are shown to non-hosted bots that can change or are on Browser Use Cloud, so a
        // cloud bot still sees rows it can pick to leave the cloud.
        if (!choice.Hosted && (choice.Changeable || choice.Cloud))
        {
            AddProfileSection(body, choice, busy);
        }

        // A hosted bot's only own choice is Taltedex Cloud's browser. It is marked unless the bot is
        // on Browser Use Cloud.
        if (choice.Hosted)
        {
            body.Children.Add(Kit.Section("Browser", [
                CheckRow(
                    "Taltedex Cloud’s Browser",
                    "Runs in Taltedex Cloud with no setup needed.",
                    selected: !choice.Cloud,
                    enabled: !busy,
                    () => _model.ApplyAsync(BrowserChoiceChange.Own.Instance, _life.Token))
            ]));
        }

        // The cloud section depends only on the model having cloud details, not on Hosted, so
        // hosted and local bots can both get it.
        var cloud = _model.Cloud;
        if (cloud is not null)
        {
            AddCloudSection(body, choice, cloud, busy);
        }

        // The window switch appears only for non-hosted bots that can change.
        if (choice.Changeable && !choice.Hosted)
        {
            AddWindowSection(body, choice, busy);
        }
    }

    /// <summary>The Chrome profile choice, with the current selection marked.</summary>
    private void AddProfileSection(StackPanel body, BrowserChoice choice, bool busy)
    {
        var rows = new List<UIElement>();

        // Its own profile is always offered, and it starts fresh, without the user’s
        // Chrome sign-ins, which the subtitle says.
        rows.Add(CheckRow(
            "Its Own Profile",
            "Starts fresh without your Chrome sign-ins.",
            selected: !choice.Cloud && choice.Copy is null,
            enabled: !busy,
            () => _model.ApplyAsync(BrowserChoiceChange.Own.Instance, _life.Token)));

        var profiles = _model.Profiles;
        if (profiles is { Supported: true })
        {
            foreach (var p in profiles.Profiles)
            {
                // A profile is current only when the bot is not on Browser Use Cloud and the
                // copied directory matches, so with Cloud true no profile row is marked. With no
                // account known, the subtitle falls back to the directory.
                var isCurrent = !choice.Cloud && choice.Copy?.Dir == p.Dir;
                var account = !string.IsNullOrEmpty(p.Account) ? p.Account! : p.Dir;
                rows.Add(CheckRow(
                    p.Name,
                    account,
                    selected: isCurrent,
                    enabled: !busy,
                    () => ConfirmCopy(p, isCurrent)));
            }
        }

        // Refresh is offered only while a copied profile is in use. A known CopiedAt is shown in
        // local time in the general short date-time format.
        if (!choice.Cloud && choice.Copy is not null)
        {
            var subtitle = choice.CopiedAt is { } at
                ? $"Last copied {at.ToLocalTime():g}"
                : "Update the copy with your latest Chrome sign-ins.";
            rows.Add(Kit.Row(
                "Refresh Sign-ins from My Chrome",
                subtitle,
                null,
                Kit.Button(
                    "Refresh",
                    () => _model.ApplyAsync(BrowserChoiceChange.Refresh.Instance, _life.Token),
                    enabled: !busy),
                null,
                false,
                null,
                false,
                null,
                null,
                false,
                2));
        }

        string? footnote = null;
        UIElement? explained = null;
        // With profiles null, neither a footnote nor an explanation is added, and only the
        // own-profile row appears.
        if (profiles is { Supported: false } unsupported)
        {
            // A missing program is given back as selectable text rather than a footnote.
            var reason = BrowserChoiceModel.Unsupported(unsupported.Reason, unsupported.Program);
            if (unsupported.Program is not null)
            {
                var line = Kit.Text(reason, 12, secondary: true);
                line.IsTextSelectionEnabled = true;
                explained = line;
            }
            else
            {
                footnote = reason;
            }
        }

        body.Children.Add(Kit.Section("Profile", rows, footnote, null, explained));
    }

    /// <summary>Asks before copying a Chrome profile’s sign-ins for the bot to use.</summary>
    private void ConfirmCopy(ChromeProfile profile, bool isCurrent)
    {
        // Clicking the profile already in use does nothing, and the Refresh row serves that case
        // instead.
        if (isCurrent)
        {
            return;
        }

        // Copying is non-destructive and starts only from the Copy Profile button.
        _confirm = new PendingConfirm(
            $"Copy “{profile.Name}”?",
            $"IxdaZo will copy your Chrome sign-ins for {_model.BotName} to use. "
                + "Your own Chrome stays separate.",
            "Copy Profile",
            Destructive: false,
            () => _model.ApplyAsync(new BrowserChoiceChange.Copy(profile.Dir), _life.Token));
        Rebuild();
    }

    /// <summary>Browser Use Cloud as a choice, with its API key to add, change or remove.</summary>
    private void AddCloudSection(StackPanel body, BrowserChoice choice, BrowserCloud cloud, bool busy)
    {
        var rows = new List<UIElement>
        {
            CheckRow(
                "Browser Use Cloud",
                cloud.KeySet
                    ? "Browses in Browser Use’s cloud."
                    : "Add a Browser Use API key to browse in the cloud.",
                selected: choice.Cloud,
                enabled: !busy,
                () =>
                {
                    // If the bot is already on Browser Use Cloud, the click is ignored. With a key
                    // saved, the switch happens at once without a confirmation. Without a key, the
                    // key entry opens with ThenSwitch so that saving also switches.
                    if (choice.Cloud)
                    {
                        return;
                    }
                    if (cloud.KeySet)
                    {
                        _model.ApplyAsync(BrowserChoiceChange.Cloud.Instance, _life.Token);
                        return;
                    }
                    _keyEntry = new PendingKeyEntry(ThenSwitch: true);
                    Rebuild();
                })
        };

        // The subtitle shows KeyHint when there is one, Saved when a key exists without a hint,
        // and otherwise Not set. Add and Change both open the entry without switching.
        rows.Add(Kit.Row(
            "Browser Use API Key",
            cloud.KeySet ? cloud.KeyHint ?? "Saved" : "Not set",
            null,
            Kit.Button(
                cloud.KeySet ? "Change" : "Add",
                () =>
                {
                    _keyEntry = new PendingKeyEntry(ThenSwitch: false);
                    Rebuild();
                },
                enabled: !busy),
            null,
            false,
            null,
            false,
            null,
            null,
            false,
            2));

        if (cloud.KeySet)
        {
            // Remove appears only while a key is saved. Forget builds the click handler now, but
            // the confirmation appears only on click.
            rows.Add(Kit.Row(
                "Remove API Key",
                "Stops using Browser Use Cloud with this key.",
                null,
                Kit.Button("Remove", Forget(cloud, choice.Hosted), enabled: !busy),
                null,
                false,
                null,
                false,
                null,
                null,
                false,
                2));
        }

        body.Children.Add(Kit.Section("In the Cloud", rows, null, null, null));
    }

    /// <summary>The switch for showing the bot’s Chrome as a normal window.</summary>
    private void AddWindowSection(StackPanel body, BrowserChoice choice, bool busy)
    {
        // Choose is the switch's callback, so NeedsWindowConfirm is checked at the moment of the
        // toggle, not when the view was drawn.
        void Choose(bool on)
        {
            Task Run(bool wanted) =>
                _model.ApplyAsync(new BrowserChoiceChange.Window(wanted), _life.Token);

            // Asks first when switching would restart a browser the bot is using.
            if (_model.NeedsWindowConfirm)
            {
                // On confirmation, the same change runs with the toggled value once Restart
                // Browser is pressed.
                _confirm = new PendingConfirm(
                    $"Restart {_model.BotName}’s Browser?",
                    $"{_model.BotName} is using its browser right now. "
                        + "Switching the window restarts Chrome and closes open tabs.",
                    "Restart Browser",
                    Destructive: false,
                    () => Run(on));
                Rebuild();
                return;
            }

            // With no restart at stake, the change starts immediately and its task is discarded.
            _ = Run(on);
        }

        var control = Kit.SwitchRow(
            "Show as Normal Chrome",
            choice.NormalWindow,
            Choose,
            enabled: !busy,
            subtitle: "Keep Chrome visible on the computer running Taltedex instead of "
                + "running in the background.");

        body.Children.Add(Kit.Section("Window", [control]));
    }
}
