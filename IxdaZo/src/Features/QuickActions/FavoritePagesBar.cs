/*
 * Shows a horizontally scrolling strip of toggle pills, one per favourite page, with add and
 * options buttons on the right, and turns each user gesture into an event for the host to act on.
 * The host calls Update with the page list and current id, and Update rebuilds every pill and menu
 * from scratch. BuildPageMenu makes a separate flyout for each pill's context menu and one for the
 * options button, and its items raise the rename, icon, move and delete events. Pills other than
 * main carry drag and drop that passes the dragged page id as text and raises a reorder event on
 * drop.
 */
using Taltedex.Core.QuickActions;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;
using System.Linq;

namespace IxdaZo.Features.QuickActions;

internal sealed class FavoritePagesBar : UserControl
{
  private readonly StackPanel _strip = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
  private readonly Button _addBtn;
  private readonly Button _menuBtn;
  /// <summary>
  /// Holds the last values given to Update, starting as just the main page.
  /// </summary>
  private IReadOnlyList<FavoritePage> _pages = [FavoritePage.Main];
  private string _currentPageId = "main";

  public event Action<string>? PageSelected;
  public event Action? AddPageRequested;
  public event Action<FavoritePage>? RenamePageRequested;
  public event Action<FavoritePage, string?>? ChangeSymbolRequested;
  public event Action<FavoritePage, int>? MovePageRequested;
  public event Action<string, string>? ReorderPageRequested;
  public event Action<FavoritePage>? DeletePageRequested;

  public FavoritePagesBar()
  {
    // Stays collapsed until Update receives more than one page.
    Visibility = Visibility.Collapsed;
    Padding = new Thickness(16, 2, 16, 6);

    var scroller = new ScrollViewer
    {
      Content = _strip,
      HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
      HorizontalScrollMode = ScrollMode.Enabled,
      VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
      VerticalScrollMode = ScrollMode.Disabled,
    };

    _addBtn = new Button
    {
      Content = new FontIcon { Glyph = "\uE710", FontSize = 12 },
      Height = 28,
      Padding = new Thickness(8, 0, 8, 0),
      CornerRadius = new CornerRadius(14),
      VerticalAlignment = VerticalAlignment.Center,
    };
    ToolTipService.SetToolTip(_addBtn, "New Page");
    AutomationProperties.SetAutomationId(_addBtn, "favorites.page.add");
    AutomationProperties.SetName(_addBtn, "New Page");
    // The bar adds no page itself; the host handles the event and is expected to call Update with
    // the new list.
    _addBtn.Click += (_, _) => AddPageRequested?.Invoke();

    _menuBtn = new Button
    {
      Content = new FontIcon { Glyph = "\uE712", FontSize = 12 },
      Height = 28,
      Padding = new Thickness(8, 0, 8, 0),
      CornerRadius = new CornerRadius(14),
      VerticalAlignment = VerticalAlignment.Center,
    };
    ToolTipService.SetToolTip(_menuBtn, "Page Options");
    AutomationProperties.SetAutomationId(_menuBtn, "favorites.page.menu");
    AutomationProperties.SetName(_menuBtn, "Page Options");

    var rightSide = new StackPanel
    {
      Orientation = Orientation.Horizontal,
      Spacing = 4,
      VerticalAlignment = VerticalAlignment.Center,
    };
    rightSide.Children.Add(_addBtn);
    rightSide.Children.Add(_menuBtn);

    // The star column lets the scroller take all remaining width while the buttons keep their
    // natural size, so a long strip scrolls instead of pushing the buttons off.
    var grid = new Grid { ColumnSpacing = 8 };
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    grid.Children.Add(scroller);
    Grid.SetColumn(rightSide, 1);
    grid.Children.Add(rightSide);
    Content = grid;

    AutomationProperties.SetName(this, "Favorite Pages");
  }

  public void Update(IReadOnlyList<FavoritePage> pages, string currentPageId, double sidePadding)
  {
    _pages = pages;
    _currentPageId = currentPageId;
    Padding = new Thickness(sidePadding, 2, sidePadding, 6);
    Visibility = pages.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

    // With one page or none, the strip is not rebuilt and the old pills simply stay hidden; this
    // return also keeps pages[0] below from being read on an empty list.
    if (pages.Count <= 1)
      return;

    _strip.Children.Clear();
    // An unknown id falls back to the first page, so the first pill is selected and the options
    // menu targets that page.
    var current = pages.FirstOrDefault(p => p.Id == currentPageId) ?? pages[0];
    var index = pages.ToList().FindIndex(p => p.Id == current.Id);

    // The options button's menu acts on the current page, at that page's position in the list.
    _menuBtn.Flyout = BuildPageMenu(current, index, pages.Count);

    for (var i = 0; i < pages.Count; i++)
    {
      var page = pages[i];
      var tabIndex = i;
      var selected = page.Id == current.Id;

      var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
      if (!string.IsNullOrEmpty(page.Symbol))
      {
        content.Children.Add(new FontIcon
        {
          Glyph = QuickActionsPage.Glyph(page.Symbol),
          FontSize = 12,
        });
      }
      content.Children.Add(new TextBlock
      {
        Text = page.Name,
        FontSize = 12.5,
        FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal,
      });

      var pill = new Microsoft.UI.Xaml.Controls.Primitives.ToggleButton
      {
        Content = content,
        IsChecked = selected,
        Height = 28,
        Padding = new Thickness(10, 0, 10, 0),
        CornerRadius = new CornerRadius(14),
        ContextFlyout = BuildPageMenu(page, tabIndex, pages.Count),
      };
      AutomationProperties.SetAutomationId(pill, $"favorites.page.{page.Id}");
      AutomationProperties.SetName(pill, page.Name);
      pill.Click += (_, _) =>
      {
        // A ToggleButton flips IsChecked on click, so clicking the already selected pill would
        // uncheck it; forcing true prevents that, while unchecking the other pills waits for the
        // host's next Update.
        pill.IsChecked = true;
        PageSelected?.Invoke(page.Id);
      };

      // Only non-main pills can be dragged or dropped onto, so no drag can move main or move
      // another page onto main's place.
      if (page.Id != "main")
      {
        pill.CanDrag = true;
        pill.AllowDrop = true;
        pill.DragStarting += (_, e) =>
        {
          // The payload is the text "favorite-page:" followed by the page id, which Drop later
          // parses.
          e.Data.SetText($"favorite-page:{page.Id}");
          e.Data.RequestedOperation = DataPackageOperation.Move;
        };

        pill.DragOver += (_, e) =>
        {
          // Every drag over a pill is accepted as a move; Drop filters out foreign data.
          e.AcceptedOperation = DataPackageOperation.Move;
          e.Handled = true;
        };
        pill.Drop += async (_, e) =>
        {
          if (!e.DataView.Contains(StandardDataFormats.Text))
            return;
          var data = await e.DataView.GetTextAsync();
          // Text without this prefix did not come from a pill in this strip and is ignored.
          if (!data.StartsWith("favorite-page:", StringComparison.Ordinal))
            return;
          // For example "favorite-page:p2" gives "p2"; a pill dropped on itself raises nothing.
          var sourceId = data["favorite-page:".Length..];
          if (sourceId != page.Id)
            ReorderPageRequested?.Invoke(sourceId, page.Id);
        };
      }

      _strip.Children.Add(pill);
    }
  }

  /// <summary>
  /// Builds a new menu each call; index is the page's position and total the page count, and both
  /// decide which move items appear.
  /// </summary>
  private MenuFlyout BuildPageMenu(FavoritePage page, int index, int total)
  {
    var menu = new MenuFlyout();

    var rename = new MenuFlyoutItem
    {
      Text = "Rename…",
      Icon = new FontIcon { Glyph = "\uE8AC" },
    };
    rename.Click += (_, _) => RenamePageRequested?.Invoke(page);
    menu.Items.Add(rename);

    var changeIcon = new MenuFlyoutSubItem
    {
      Text = "Icon",
      Icon = new FontIcon { Glyph = "\uE734" },
    };

    var none = new RadioMenuFlyoutItem
    {
      Text = "None",
      GroupName = $"page-icon-{page.Id}",
      IsChecked = string.IsNullOrEmpty(page.Symbol),
    };
    none.Click += (_, _) => ChangeSymbolRequested?.Invoke(page, null);
    changeIcon.Items.Add(none);
    changeIcon.Items.Add(new MenuFlyoutSeparator());

    foreach (var (symbol, label) in FavoritePage.SymbolChoices)
    {
      var capturedSymbol = symbol;
      var item = new RadioMenuFlyoutItem
      {
        Text = label,
        GroupName = $"page-icon-{page.Id}",
        IsChecked = page.Symbol == capturedSymbol,
        Icon = new FontIcon { Glyph = QuickActionsPage.Glyph(capturedSymbol) },
      };
      item.Click += (_, _) => ChangeSymbolRequested?.Invoke(page, capturedSymbol);
      changeIcon.Items.Add(item);
    }

    menu.Items.Add(changeIcon);

    if (page.Id != "main")
    {
      // Move Left is offered only from position 2 onward, so a move never lands on position 0; at
      // position 1 it is left out.
      if (index > 1)
      {
        var moveLeft = new MenuFlyoutItem { Text = "Move Left", Icon = new FontIcon { Glyph = "\uE76B" } };
        moveLeft.Click += (_, _) => MovePageRequested?.Invoke(page, -1);
        menu.Items.Add(moveLeft);
      }
      // Move Right runs from position 1 through total − 2; with 4 pages, positions 1 and 2 get it
      // and position 3 does not.
      if (index >= 1 && index < total - 1)
      {
        var moveRight = new MenuFlyoutItem { Text = "Move Right", Icon = new FontIcon { Glyph = "\uE76C" } };
        moveRight.Click += (_, _) => MovePageRequested?.Invoke(page, 1);
        menu.Items.Add(moveRight);
      }
      menu.Items.Add(new MenuFlyoutSeparator());
      var delete = new MenuFlyoutItem
      {
        Text = "Delete Page…",
        Icon = new FontIcon { Glyph = "\uE74D" },
      };
      // Only raises the event with the page; removing it and refreshing the bar happen in the
      // host.
      delete.Click += (_, _) => DeletePageRequested?.Invoke(page);
      menu.Items.Add(delete);
    }

    return menu;
  }
}
