/*
 * The New Goal dialog's own parts: the date shortcuts and the "other date" pickers of its Date menu,
 * the Number dialog, the Date button's label, and the "Who's helping?" chips. Each is built from
 * what the dialog holds at the time and hands changes back through its callbacks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Taltedex.Core.Tasks;
using IxdaZo.Features.Kanban;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace IxdaZo.Features.Tasks;

public sealed partial class TasksPage
{
    /// <summary>The Date button: the day picked by hand, else the day read from the title, else
    /// "Date".</summary>
    private static string GoalDateLabel(DateTimeOffset? manualDate, bool manualDue, string readWords, TimeZoneInfo zone)
    {
        if (manualDue && manualDate is { } picked)
            return "By " + TodoWords.MonthDay(picked, DateTimeOffset.Now, zone);
        var by = readWords.IndexOf("by ", StringComparison.Ordinal);
        if (readWords.StartsWith("From that: ", StringComparison.Ordinal) && by >= 0)
            return "By " + readWords[(by + 3)..].Split(" · ")[0];
        return "Date";
    }

    /// <summary>Menu items for the dialog's menus.</summary>
    private static class KitMenus
    {
        public static MenuFlyoutItem Item(string text, Action run)
        {
            var item = new MenuFlyoutItem { Text = text };
            item.Click += (_, _) => run();
            return item;
        }
    }

    /// <summary>The Date menu's shortcuts: the ends of this month, next month and this year, then
    /// a month and three months on.</summary>
    private static class NaturalDate
    {
        public sealed record Shortcut(string Display, DateTimeOffset DateTime, string AutomationId);

        public static IReadOnlyList<Shortcut> Adjacent(DateTimeOffset now, int count, TimeZoneInfo zone)
        {
            var today = TodoDates.LocalDay(now, zone);
            var monthEnd = new DateTime(today.Year, today.Month, 1).AddMonths(1).AddDays(-1);
            var days = new (string Name, string Id, DateTime Day)[]
            {
                ("End of This Month", "month-end", monthEnd),
                ("End of Next Month", "next-month-end", monthEnd.AddDays(1).AddMonths(1).AddDays(-1)),
                ("In 3 Months", "three-months", today.AddMonths(3)),
                ("End of This Year", "year-end", new DateTime(today.Year, 12, 31)),
            };
            return [.. days.Where(d => d.Day > today).Take(count).Select(d => new Shortcut(
                d.Name + " · " + TodoWords.MonthDay(TodoDates.StartOfDay(d.Day, zone), now, zone),
                TodoDates.StartOfDay(d.Day, zone), "goals.new.due." + d.Id))];
        }
    }

    /// <summary>The Date menu's other ways to a date: a day picked on a calendar, or no date.</summary>
    private static class DateNudge
    {
        public const int MaximumShortcuts = 4;

        public sealed record Action(string Label, string AutomationId, bool Clears);

        public static IReadOnlyList<Action> Actions(int shortcuts) =>
            [new("Pick a Date…", "goals.new.due.pick", false), new("No Date", "goals.new.due.none", true)];

        public static async void Open(Action action, XamlRoot root, DateTimeOffset? current, System.Action<DateTimeOffset?> set)
        {
            if (action.Clears) { set(null); return; }
            var picker = new CalendarDatePicker { Date = current ?? DateTimeOffset.Now.AddMonths(1), HorizontalAlignment = HorizontalAlignment.Stretch };
            var dialog = new ContentDialog
            {
                Title = "Target Date", Content = picker, PrimaryButtonText = "Set", CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
            };
            if (await PageKit.ShowAsync(root, dialog) == ContentDialogResult.Primary && picker.Date is { } date) set(date);
        }
    }

    /// <summary>The Number dialog: a target to reach, from a start, in a unit.</summary>
    private static class GoalMeasureDialog
    {
        /// <summary>What the dialog chose: a measure, or none to take it off.</summary>
        public sealed record Choice(IReadOnlyList<GoalMeasure>? Chosen);

        public static string MeasureLabel(IReadOnlyList<GoalMeasure> measure)
            => measure.FirstOrDefault() is { } m ? GoalViews.MeasureWords(m, false) : "Number";

        /// <summary>Null when cancelled.</summary>
        public static async Task<Choice?> ChooseAsync(XamlRoot root, IReadOnlyList<GoalMeasure>? current)
        {
            var cur = current?.FirstOrDefault();
            var target = new TextBox { Header = "Target", Text = cur?.Target.ToString(CultureInfo.InvariantCulture) ?? "" };
            var start = new TextBox { Header = "Start", Text = cur?.Start.ToString(CultureInfo.InvariantCulture) ?? "0" };
            var unit = new TextBox { Header = "Unit (optional, e.g. testers, $)", Text = cur?.Unit ?? "" };
            var panel = new StackPanel { Spacing = 8, MinWidth = 300 };
            panel.Children.Add(target); panel.Children.Add(start); panel.Children.Add(unit);
            var dialog = new ContentDialog
            {
                Title = "Goal Number", Content = panel, PrimaryButtonText = "Set",
                SecondaryButtonText = cur != null ? "Remove Number" : "", CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
            };
            var result = await PageKit.ShowAsync(root, dialog);
            if (result == ContentDialogResult.Secondary) return new Choice(null);
            if (result != ContentDialogResult.Primary
                || !double.TryParse(target.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var to)) return null;
            if (!double.TryParse(start.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var from)) from = 0;
            return new Choice([new GoalMeasure(unit.Text.Trim(), from, to, from) { At = TodoDates.Now() }]);
        }
    }

    /// <summary>The "Who's helping?" chips: one per bot, the first picked leads. Add is on for a
    /// named goal.</summary>
    private static class GoalTeamChips
    {
        public static (bool Shown, List<UIElement> Chips, string Note, bool CanAdd) Present(bool offersPlan,
            IReadOnlyList<string> bots, IReadOnlyList<string> team, Action<IReadOnlyList<string>> picked, string failure, string title)
        {
            var canAdd = title.Length > 0;
            if (!offersPlan) return (false, [], "", canAdd);
            var chips = new List<UIElement>();
            foreach (var bot in bots)
            {
                var chip = new ToggleButton { IsChecked = team.Contains(bot), Content = PageKit.BotName(bot), CornerRadius = new CornerRadius(14) };
                AutomationProperties.SetAutomationId(chip, "goals.new.who." + bot);
                chip.Click += (_, _) =>
                {
                    var next = team.Where(b => b != bot).ToList();
                    if (chip.IsChecked == true) next.Add(bot);
                    team = next;
                    picked(next);
                };
                chips.Add(chip);
            }
            var note = failure.Length > 0 ? failure : GoalTeamNote(team, PageKit.BotName);
            return (true, chips, note, canAdd);
        }
    }
}
