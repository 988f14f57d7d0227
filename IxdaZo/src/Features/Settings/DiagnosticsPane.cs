/*
 * Builds the diagnostics settings page from a snapshot of app and gateway details plus the
 * recent-error list, and offers two actions. Snapshot reads every value at call time. Make calls
 * it once to render the rows, and the copy button calls it again on each click, so the clipboard
 * holds the state at click time rather than when the page was built. The share button copies the
 * log folder into a staging folder on a worker thread, zips that copy into the temp folder and
 * asks Explorer to select the archive. IO, access and process-launch failures during sharing are
 * logged by exception type and go no further.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Taltedex.Core.Settings;
using IxdaZo.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;

namespace IxdaZo.Features.Settings;

/// <summary>
/// The diagnostics view - build, connection and the recent-error list,
/// a copy button and log share.
/// </summary>
internal static class DiagnosticsPane
{
    /// <summary>The labelled rows and the recent-error list the view renders.</summary>
    public static (IReadOnlyList<DiagnosticsReport.Section> Sections,
        IReadOnlyList<DiagnosticsReport.ErrorGroup> Errors) Snapshot()
    {
        // Gateway is read once, so all four connection rows describe the same moment.
        SettingsFeature.GatewayInfo gw = SettingsFeature.Gateway();
        List<DiagnosticsReport.Row> app =
        [
            new("Version", SettingsFeature.AppVersion, null),
            new("Windows", Environment.OSVersion.Version.ToString(), null),
            new("Network", NetworkInterface.GetIsNetworkAvailable() ? "Online" : "Offline", null),
        ];
        // An empty host shows as "Unknown" and a null version as "Unavailable". The bot count is
        // formatted with the invariant culture, so it reads the same on any locale.
        List<DiagnosticsReport.Row> connection =
        [
            new("Address", gw.Host.Length > 0 ? gw.Host : "Unknown", null),
            new("Connection", SettingsWords.StateWords(gw.State), "state"),
            new("Bots", gw.Bots.ToString(System.Globalization.CultureInfo.InvariantCulture), "roster"),
            new("Taltedex", gw.Version ?? "Unavailable", "version"),
        ];
        return (
        [
            new DiagnosticsReport.Section("App", app, null),
            new DiagnosticsReport.Section("Gateway", connection, null),
        ], ErrorLog.Recent());
    }

    /// <summary>Introduces the view and the log files behind it.</summary>
    public static string LogsSummary =>
        "The app keeps a log of what it did and any crashes, on this PC only. No messages or passwords are in it.";

    /// <summary>
    /// Builds the view; the copy button copies the diagnostics report and the
    /// share button zips the logs.
    /// </summary>
    public static FrameworkElement Make()
    {
        (IReadOnlyList<DiagnosticsReport.Section> sections, IReadOnlyList<DiagnosticsReport.ErrorGroup> errs) = Snapshot();

        Button copy = new() { Content = "Copy Diagnostics" };
        AutomationProperties.SetAutomationId(copy, "diagnostics.copy");
        // Each click takes a fresh snapshot instead of reusing the one the view was built from.
        copy.Click += async (_, _) =>
        {
            (IReadOnlyList<DiagnosticsReport.Section> s, IReadOnlyList<DiagnosticsReport.ErrorGroup> e) = Snapshot();
            DataPackage package = new();
            package.SetText(DiagnosticsReport.Text(s, e));
            Clipboard.SetContent(package);
            // The label reads "Copied" for two seconds. The accessible name changes with it, so a
            // screen reader announces the same words. Each click starts its own two-second reset.
            copy.Content = "Copied";
            AutomationProperties.SetName(copy, "Copied");
            await Task.Delay(2000);
            copy.Content = "Copy Diagnostics";
            AutomationProperties.SetName(copy, "Copy Diagnostics");
        };
        Button share = new() { Content = "Share Logs…" };
        // ShareLogsAsync catches its expected IO, access and launch failures itself.
        share.Click += async (_, _) => await ShareLogsAsync();

        StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        actions.Children.Add(copy);
        actions.Children.Add(share);
        StackPanel group = new() { Spacing = 14, Padding = new Thickness(14, 12, 14, 12) };
        TextBlock intro = new()
        {
            Text = "Copy this and send it with a bug report. Passwords, tokens, cookies and web-address details are removed, but error text is included, so read it before you share it.",
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Kit.B("TextFillColorSecondaryBrush"),
        };
        AutomationProperties.SetAutomationId(intro, "diagnostics.intro");
        group.Children.Add(intro);
        group.Children.Add(actions);
        List<UIElement> children = [Kit.Section(null, LogsSummary, group)];
        foreach (DiagnosticsReport.Section section in sections)
        {
            // Each report section becomes a titled group of value rows, with each label passed
            // through TitleCase.
            List<UIElement> rows = [.. section.Rows.Select(r =>
                (UIElement)Kit.Value(DiagnosticsReport.TitleCase(r.Label), r.Value))];
            children.Add(Kit.Section(section.Title, null, rows.ToArray()));
        }
        // With no recent errors, the section shows a single "None since launch." row instead of an
        // empty group.
        List<UIElement> errorRows = errs.Count > 0
            ? [.. errs.Select(g =>
            {
                string meta = DiagnosticsReport.ErrorMeta(g);
                StackPanel panel = new() { Spacing = 2, Padding = new Thickness(14, 8, 14, 8) };
                panel.Children.Add(new TextBlock { Text = g.Message, TextWrapping = TextWrapping.Wrap,
                    IsTextSelectionEnabled = true, FontWeight = FontWeights.Normal });
                // The secondary metadata line is left out when ErrorMeta returns an empty string.
                if (meta.Length > 0)
                {
                    panel.Children.Add(new TextBlock { Text = meta, FontSize = 12,
                        Foreground = Kit.B("TextFillColorSecondaryBrush") });
                }

                return (UIElement)panel;
            })]
            : [Kit.Row(null, "None since launch.")];
        children.Add(Kit.Section("Recent errors", null, errorRows.ToArray()));
        return Kit.Page(children.ToArray());
    }

    /// <summary>
    /// Zips the log folder to the temp folder, then selects the file in
    /// Explorer.
    /// </summary>
    static async Task ShareLogsAsync()
    {
        try
        {
            // The archive name carries the local time to the second, so two shares within the same
            // second target the same path. That is why an existing file is deleted first:
            // CreateFromDirectory throws if the archive already exists.
            string folder = Path.Combine(AppPaths.Root, "logs");
            // Date and time in the name
            string zip = Path.Combine(Path.GetTempPath(),
                $"IxdaZo Logs {DateTime.Now:yyyy-MM-dd HH.mm.ss}.zip");
            await Task.Run(() =>
            {
                // Creating the log folder first means a missing folder yields an empty archive
                // instead of a lookup failure in GetFiles.
                Directory.CreateDirectory(folder);
                if (File.Exists(zip))
                {
                    File.Delete(zip);
                }

                // Stage a copy and zip that: a live log grows while zipping,
                // and the archive must not disagree with itself
                string staging = Path.Combine(Path.GetTempPath(),
                    "IxdaZo-logs-" + Guid.NewGuid().ToString("N"));
                // A GUID-named staging folder keeps separate shares from mixing their copied
                // files.
                Directory.CreateDirectory(staging);
                try
                {
                    // GetFiles lists only the top level, so subfolders of the log folder are not
                    // copied.
                    foreach (string log in Directory.GetFiles(folder))
                    {
                        File.Copy(log, Path.Combine(staging, Path.GetFileName(log)));
                    }

                    ZipFile.CreateFromDirectory(staging, zip);
                }
                finally
                {
                    // The staging copy is removed whether zipping succeeded or threw.
                    Directory.Delete(staging, recursive: true);
                }
            });
            AppLog.Note("screen", "share logs");
            // The /select switch opens Explorer with the archive highlighted. The path is quoted
            // because the file name contains spaces.
            Process.Start("explorer.exe", "/select,\"" + zip + "\"");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            // Only the exception type name is logged, not its message.
            AppLog.Note("screen", "share logs failed: " + ex.GetType().Name);
        }
    }
}
