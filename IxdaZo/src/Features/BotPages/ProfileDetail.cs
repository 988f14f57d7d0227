/*
 * Builds the detail page for one bot profile, looked up by name in the shared ProfilesList. It
 * shows a header with avatar and title, a card of facts, a link to the Instructions editor, and
 * either rename and delete controls or a note saying why they are absent. Row is read from the
 * list on every access, so each Build reflects the list's latest data. Refresh reloads the whole
 * list rather than this page alone.
 */
using System.Collections.Generic;
using System.Linq;
using Taltedex.Core.BotPages;
using IxdaZo.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using ContentDialog = Microsoft.UI.Xaml.Controls.ContentDialog;

namespace IxdaZo.Features.BotPages;

/// <summary>One bot's page: identity, where it lives, what it knows, and how it's run.</summary>
internal sealed class ProfileDetail(ProfilesList list, string name) : Screen
{
    public string Name { get; set; } = name;

    /// <summary>
    /// When the list has no row for Name, this fallback keeps only the name, with no path or
    /// provider, not default and zero skills, so the page still renders.
    /// </summary>
    private ProfileRow Row => list.Row(Name) ?? new ProfileRow(Name, null, false, null, null, 0, null);

    public override string Title => list.TitleOf(Row);
    public override void Refresh() => list.Load();

    public override UIElement Build()
    {
        var row = Row;
        var title = list.TitleOf(row);

        var scroll = Kit.Column(out var column, width: 680);

        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, Margin = new(4, 8, 0, 8) };
        head.Children.Add(new BotHead { Bot = list.Bot(row), DisplayName = title, Width = 56, Height = 56 });
        var heading = Kit.Text(title, 20, bold: true);
        heading.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level1);
        head.Children.Add(heading);
        column.Children.Add(head);

        var facts = new List<UIElement> { Kit.Fact("Bot ID", row.Name) };

        // Model, provider and folder rows appear only when present; Bot ID and the skill count are
        // always shown.
        if (list.ModelName(row) is { } model)
            facts.Add(Kit.Fact("Default Model", model));

        if (row.Provider is { } provider)
            facts.Add(Kit.Fact("Provider", provider));

        facts.Add(Kit.Fact("Skills Installed", row.SkillCount.ToString(System.Globalization.CultureInfo.InvariantCulture)));

        if (row.Path is { } path)
        {
            var where = new StackPanel { Spacing = 3, Children = { Kit.Text("Folder", 14) } };
            var folder = Kit.Mono(path, 12);
            folder.Foreground = Kit.Secondary;
            folder.MaxLines = 4;
            where.Children.Add(folder);
            var folderRow = Kit.Row(where, minHeight: 44);
            // The label and path are separate text blocks, so the row gets one combined name for
            // screen readers.
            AutomationProperties.SetName(folderRow, "Folder, " + path);
            folderRow.ContextFlyout = Kit.CopyMenu(path);
            facts.Add(folderRow);
        }

        column.Children.Add(Kit.Card(facts.ToArray()));
        column.Children.Add(new Border { Height = 18 });

        // The lambda reads Name when clicked, so it uses the current value of the settable Name,
        // not the one at build time.
        var instructions = Kit.LinkRow(Kit.Text("Instructions"), () => Host.Push(new SoulEditor(Name, title)));
        AutomationProperties.SetAutomationId(instructions, "profiles.detail.soul");
        column.Children.Add(Kit.Card(instructions));
        column.Children.Add(Kit.Footer(ProfileName.InstructionsFooter(title)));

        // Exactly one of three endings applies: the default profile can't be edited, writes are
        // unavailable, or the Rename and Delete buttons are shown.
        if (row.IsDefault)
        {
            column.Children.Add(new Border { Height = 12 });
            column.Children.Add(Kit.Footer("The default profile can’t be renamed or deleted."));
        }
        else if (!list.CanWrite)
        {
            // No Rename / Delete at all.
            column.Children.Add(new Border { Height = 12 });
            column.Children.Add(Kit.Footer("You can change this once your gateway is back."));
        }
        else
        {
            // While any rename is in flight, both buttons are disabled, and only the row being
            // renamed shows "Renaming…" and a spinner.
            var renaming = list.Renaming == row.Name;
            // The handlers call Row again at click time rather than using the local row, so they
            // act on the list's current data.
            var edit = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Margin = new(0, 20, 0, 0),
                Children =
                {
                    Kit.Push(renaming ? "Renaming…" : "Rename Bot…", () => list.Rename(Row, this)),
                    Kit.Push("Delete Bot…", () => list.Delete(Row, this), destructive: true),
                },
            };
            ((Control)edit.Children[0]).IsEnabled = ((Control)edit.Children[1]).IsEnabled = list.Renaming is null;
            if (renaming) edit.Children.Add(new ProgressRing { IsActive = true, Width = 16, Height = 16 });
            column.Children.Add(edit);
        }

        return scroll;
    }
}
