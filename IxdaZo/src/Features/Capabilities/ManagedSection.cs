using Taltedex.Core.Chat;
using Taltedex.Core.Capabilities;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

using System;
using System.Collections.Generic;
using System.Linq;

namespace IxdaZo.Features.Capabilities;

/// <summary>
/// The account-wide Managed Apps section — shared by the Integrations and MCPs
/// roots, which differ only in the intro line above it.
/// </summary>
static class ManagedSection
{
    /// <summary>True when managed apps are unavailable and the Quavavan account needs
    /// nothing from you — the section then collapses to one line instead of
    /// growing a page of "still checking", so a fact that changed little doesn't
    /// shout (P12). A page that needs an answer stays loud.</summary>
    public static bool IsQuiet(CapabilitiesModel m)
    {
        // The pattern is also false when Managed is null, so a missing state is never quiet.
        if (m.Managed is not { Phase: ManagedPhase.Unavailable }) return false;
        QuavavanAccount account = CapabilitiesServices.QuavavanFor(m.Profile);
        return QuavavanAccount.IsQuiet(account.State, true, account.DidRead);
    }

    public static void Build(ListScreen screen, StackPanel page)
    {
        CapabilitiesModel m = screen.Model;
        ManagedAppsState? state = m.Managed;
        if (state is null) return;

        // The silent case is one line, not a box that reads like an alert (P12).
        if (IsQuiet(m))
        {
            // The quiet case has no title and no helper, only the account line.
            page.Children.Add(Kit.Section(null, [], null, null, QuavavanBox(screen, m, state)));
            return;
        }

        List<UIElement> elements = [];
        string? helper = null;

        switch (state.Phase)
        {
            // Loading returns before the titled section, so only skeletons show and no helper text
            // appears.
            case ManagedPhase.Loading: page.Children.Add(Kit.Skeletons(2, "Managed Apps")); return;

            case ManagedPhase.SignedOut or ManagedPhase.Unavailable:
                elements.Add(Kit.Pad(QuavavanBox(screen, m, state), 10));
                break;

            case ManagedPhase.TooOld:
                // A fix, not a fault — no second Try Again button, since an
                // immediate retry cannot help.
                StackPanel older = new() { Spacing = 4 };
                older.Children.Add(Kit.Text("Managed apps need a newer Taltedex.", 14, bold: true));
                older.Children.Add(Kit.Text(ConnectorFailure.TooOldWords, 13, secondary: true));
                elements.Add(Kit.Pad(older, 10));
                break;

            case ManagedPhase.Failed { Reason: var detail }:
                StackPanel failed = new() { Spacing = 8 };
                failed.Children.Add(Kit.Text("Couldn’t reach the managed apps.", 14, bold: true));
                failed.Children.Add(Kit.Text($"{detail} Your other connectors are unaffected; nothing was turned off.", 13, secondary: true));
                // It is the whole state here, so its button is a real one rather
                // than a row's phantom action (P27, P30).
                failed.Children.Add(Kit.Also(Kit.Button("Try Again", () => m.ReloadManaged()),
                    b => b.HorizontalAlignment = HorizontalAlignment.Left));
                elements.Add(Kit.Pad(failed, 10));
                break;

            default:
                IReadOnlyList<ManagedApp> apps = state.Apps;
                // Search the catalogue, not just what is connected — that is the
                // whole library. An empty query shows what you have connected
                // (nothing while you have none, so a new account still sees
                // "Browse Apps" rather than an empty section).
                string query = m.Trimmed;
                // An empty query lists only the connected apps. Any other query searches every app
                // in the catalogue.
                List<ManagedApp> shown = query.Length == 0 ? ManagedJoin.Mine(apps) : apps.Where(a => a.Matches(query)).ToList();
                if (query.Length == 0 && shown.Count == 0)
                    elements.Add(Kit.Plain("No apps connected yet. Connect Gmail, GitHub, Slack and more through Quavavan.", secondary: true));
                // Keep the inline list short; the full catalogue is one click away.
                foreach (ManagedApp app in shown.Take(query.Length == 0 ? 50 : 8))
                    elements.Add(Row(m, app, () => screen.Push(new ManagedAppScreen(m, app.Slug))));
                if (query.Length > 0 && shown.Count == 0)
                    elements.Add(Kit.Plain($"No managed app matches “{query}”.", secondary: true));
                // The browse row appears only when the catalogue has apps, and it carries the
                // query so the catalogue opens already filtered.
                if (apps.Count > 0)
                    elements.Add(Kit.BrowseRow(
                        query.Length > 0 && shown.Count > 8 ? $"Show All {shown.Count} Matches" : "Browse Apps",
                        apps.Count,
                        () => screen.Push(new ManagedCatalogScreen(m, query)),
                        $"Browse {apps.Count} apps"));
                helper = $"Connected through {m.BotName}’s Quavavan account, so they follow the account, not the bot.";
                break;
        }

        page.Children.Add(Kit.Section("Managed Apps", elements, helper));
    }

    /// <summary>One app. The whole row opens it; <paramref name="connectButton"/>
    /// adds Connect for an app that isn't connected yet, and a spinner shows
    /// while the app is busy.</summary>
    public static UIElement Row(CapabilitiesModel m, ManagedApp app, Action open,
        bool showDescription = false, bool connectButton = false)
    {
        // No managed state counts as not waiting.
        bool waiting = m.Managed?.Waiting(app.Slug) ?? false;
        bool busy = m.ManagedBusy.Contains(app.Slug);
        // A description replaces the status line only for an app not yet connected, and only when
        // there is text. Otherwise "Connecting" overrides the state word while the app is waiting.
        UIElement detail = (showDescription && app.Description.Length > 0 && app.State == ManagedState.Available)
            ? Kit.Also(Kit.Text(app.Description, 12, secondary: true), t => t.MaxLines = 2)
            : Kit.StatusLine(waiting ? "Connecting" : app.StateWord, app.Tone(waiting));

        UIElement? button = null;
        // Connect is offered only for an app that isn't connected, and never when read-only.
        if (connectButton && app.State == ManagedState.Available && !m.ReadOnly)
            button = busy ? Kit.Spinner() : Kit.RowAction("Connect", () => m.ManagedConnect(app.Slug), "Connect " + app.Name);
        else if (busy)
            button = Kit.Spinner();

        // With a Connect button the row itself stays unclickable, so a tap meant for Connect
        // doesn't also open the app. A busy row swaps the button for a spinner, so the whole row
        // opens it again.
        return Kit.Row(app.Name, null, Kit.Logo(app.LogoUrl, app.Name), button, button is null || busy ? open : null, subtitleElement: detail);
    }

    // MARK: Quavavan account box

    /// <summary>The Quavavan sign-in surface. No "check again" link — the account
    /// reads itself when you arrive, and the box redraws whenever it changes.</summary>
    private static UIElement QuavavanBox(ListScreen screen, CapabilitiesModel m, ManagedAppsState managed)
    {
        QuavavanAccount account = CapabilitiesServices.QuavavanFor(m.Profile);
        bool unavailable = managed.Phase is ManagedPhase.Unavailable;
        // Read the account once, then redraw when the answer lands.
        if (!account.DidRead)
            _ = account.RefreshAsync(m.Profile).ContinueWith(_ => screen.Render());

        // Build runs on every render, so unsubscribing first keeps exactly one Render handler
        // attached instead of adding another each pass.
        account.Changed -= screen.Render;
        account.Changed += screen.Render;

        StackPanel s = new() { Spacing = 8 };
        void section(string title, string detail)
        {
            s.Children.Add(Kit.Text(title, 14, bold: true));
            if (detail.Length > 0) s.Children.Add(Kit.Text(detail, 13, secondary: true));
        }

        switch (account.State)
        {
            case QuavavanAccount.States.Waiting { Code: var code }:
                section("Approve the sign-in on the Quavavan page.", QuavavanAccount.Words.ApproveDetail(code));
                StackPanel r = new() { Orientation = Orientation.Horizontal, Spacing = 10 };
                r.Children.Add(Kit.Spinner());
                r.Children.Add(Kit.Button("Cancel", account.Cancel));
                s.Children.Add(r);
                break;

            // Guards make case order matter. Unknown or SignedIn without the Unavailable phase
            // fall through to the sign-in prompt below.
            case QuavavanAccount.States.Unknown when unavailable:
                s.Children.Add(Kit.Text("Managed apps aren’t available for this account yet. Your other connectors are unaffected.", 12, secondary: true));
                break;

            case QuavavanAccount.States.Starting:
                section("Opening Quavavan…", "");
                s.Children.Add(Kit.Spinner());
                break;

            case QuavavanAccount.States.SignedIn when unavailable:
                // Signed in, yet nothing comes back: a fact about the account,
                // resolved on Quavavan's side (P12) — not a button that changes nothing.
                s.Children.Add(Kit.Text("Quavavan hasn’t turned on managed apps for your account yet. They appear here once it does.", 12, secondary: true));
                break;

            default:
                section("Sign in to Quavavan to use managed apps.",
                    QuavavanAccount.Words.SignInDetail(m.BotName));
                // A failed sign-in keeps the sign-in prompt and adds its message in the critical
                // colour underneath.
                if (account.State is QuavavanAccount.States.Failed { Reason: var bad })
                    s.Children.Add(Kit.Text(bad, 13, color: Kit.Critical));
                // Read-only: signing in here wouldn't change anything, so a
                // disabled button would be theatrics (P30); say why instead.
                if (m.ReadOnly)
                    s.Children.Add(Kit.Text(QuavavanAccount.Words.ReadOnly, 13, secondary: true));
                else s.Children.Add(Kit.Also(Kit.Button("Sign In to Quavavan", account.Start, accent: true),
                    b => b.HorizontalAlignment = HorizontalAlignment.Stretch));
                break;
        }
        return s;
    }
}
