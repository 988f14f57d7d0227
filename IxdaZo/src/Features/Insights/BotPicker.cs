using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxdaZo.Controls;
using IxdaZo.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using HBot = Taltedex.Core.Model.Bot;

namespace IxdaZo.Features.Insights;

/// <summary>The Bot picker card every bot-scoped More page shows at the top: a row with the selected bot's avatar and a dropdown, visible only when the gateway has more than one bot. Changing the selection remembers it per account and fires <see cref="Changed"/> so the page reloads.</summary>
public sealed class BotPicker : UserControl
{
    public event Action<string>? Changed;

    /// <summary>The selected bot name: "default" until <see cref="SetBots"/> runs or when there are no bots.</summary>
    public string Selection { get; private set; } = "default";

    // Stored under AppPaths.Root, keyed pages.more.bot.page.account.
    private static readonly Taltedex.Core.Composer.IKeyValueStore Store =
        new Taltedex.Core.Composer.JsonFileStore(System.IO.Path.Combine(AppPaths.Root, "insights.json"));

    private readonly ComboBox _box;
    private readonly BotHead _head;
    private readonly string _page;
    private IReadOnlyList<HBot> _bots = Array.Empty<HBot>();

    public BotPicker(string page, string title = "Bot")
    {
        _page = page;
        _head = new BotHead
        {
            Width = 22,
            Height = 22,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        _box = new ComboBox
        {
            MinWidth = 136,
            MinHeight = 28,
            Padding = new Thickness(10, 3, 10, 4),
            VerticalAlignment = VerticalAlignment.Center,   // center with the "Bot" label
            DisplayMemberPath = "DisplayName"
        };
        AutomationProperties.SetName(_box, title);
        AutomationProperties.SetAutomationId(_box, "more.bot-picker");
        _box.SelectionChanged += (_, _) =>
        {
            // SelectedItem is null while ItemsSource is replaced or emptied, and that case is
            // ignored.
            if (_box.SelectedItem is not HBot bot) return;
            UpdateHead(bot);
            // SetBots assigns Selection before setting SelectedItem. The programmatic selection
            // therefore ends here without saving or raising Changed. Only a user pick goes past
            // this point.
            if (bot.Name == Selection) return;
            Selection = bot.Name;
            // With no client, the pick still applies and Changed still fires, but it is not saved.
            if (AppState.Client is { } client) Store.Set(Key(client.AccountId), bot.Name);
            Changed?.Invoke(bot.Name);
        };
        // Avatar then dropdown as one group in the right-hand column.
        var picker = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { _head, _box }
        };
        var row = new Grid { Padding = new Thickness(14, 3, 6, 3), MinHeight = 35 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // the picker's natural width
        row.Children.Add(new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center, FontSize = 13.5 });
        Grid.SetColumn(picker, 1);
        row.Children.Add(picker);
        // Wrapping the row in Kit.Card gives the picker the same card look as the page sections.
        Content = Kit.Card(new[] { (UIElement)row });
    }

    /// <summary>Loads the fetched bot list (default first) plus the account's saved pick: the saved name wins if that bot still exists, else the first. Hides the card when one bot. Returns the selection to fetch.</summary>
    public string SetBots(IReadOnlyList<HBot> bots, string account)
    {
        // OrderBy is stable, so "default" moves to the front and the other bots keep their fetched
        // order.
        _bots = bots.OrderBy(b => b.Name == "default" ? 0 : 1).ToList();
        var saved = Store.Get(Key(account));
        // If the saved name is gone from the list, the first bot is used. If the list is empty,
        // the selection is "default".
        Selection = saved is not null && _bots.Any(b => b.Name == saved) ? saved : _bots.FirstOrDefault()?.Name ?? "default";
        // This is null when the list is empty, which clears the avatar and name.
        var selected = _bots.FirstOrDefault(b => b.Name == Selection);
        _box.ItemsSource = _bots;
        _box.SelectedItem = selected;
        UpdateHead(selected);
        // With zero or one bot there is nothing to choose, so the card is collapsed.
        Visibility = _bots.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        return Selection;
    }

    private void UpdateHead(HBot? bot)
    {
        _head.Bot = bot;
        _head.DisplayName = bot?.DisplayName ?? "";
    }

    /// <summary>
    /// For example, page "usage" and account "a1" give "pages.more.bot.usage.a1".
    /// </summary>
    private string Key(string account) => $"pages.more.bot.{_page}.{account}";
}
