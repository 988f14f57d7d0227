/*
 * Turns a tool call's parsed product list into a chat tile and keeps that tile live. TryBuild
 * parses the call, and Build creates one root panel plus local closures that share two pieces of
 * state: the per-product record of sent asks and the list's expanded flag. Rerender clears the
 * root and rebuilds everything from the model and that state. It runs once at build time, again
 * after every ask, and again on each show-more toggle. The card builders only lay out one product
 * and report taps and asks back through the callbacks they are given.
 */
using System;
using System.Collections.Generic;
using Taltedex.Core.Model;
using Taltedex.Core.Shopping;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Shopping;

/// <summary>
/// The shopping tile chat embeds when a ToolCall carries a product-cards
/// envelope. Layout: the note first, then 1 = hero card / 2 = side-by-side
/// pair / 3-8 = horizontal carousel / 9+ = dense list capped at the first few
/// rows with a show-more toggle, then follow-up prompt chips.
/// </summary>
public static class ProductCardsView
{
    /// <summary>
    /// Number of rows the dense list shows while collapsed; the toggle button's "N more" count is
    /// measured from it.
    /// </summary>
    private const int ListFirst = 5;
    /// <summary>
    /// Caps both the whole tile and the carousel's scroll viewer, so a wide chat pane does not
    /// stretch the cards.
    /// </summary>
    private const double MaxCardWidth = 660;

    /// <summary>
    /// Returns null when ParseProducts yields no model, so the caller can fall back to whatever it
    /// shows otherwise. A null sendMessage still builds a working tile: asks are recorded and
    /// re-rendered, but no chat message goes out.
    /// </summary>
    public static UIElement? TryBuild(ToolCall call, Action<string>? sendMessage)
    {
        var model = Taltedex.Core.Shopping.ShoppingCards.ParseProducts(call);
        return model == null ? null : Build(model, sendMessage);
    }

    /// <summary>
    /// All state lives in locals captured by the nested functions below, so each built tile keeps
    /// its own asks and expanded flag. Two tiles built from the same call do not share them.
    /// </summary>
    private static UIElement Build(ProductList model, Action<string>? sendMessage)
    {
        // product id -> asks already sent, shown as done on the cards.
        var asked = new Dictionary<string, HashSet<ShoppingAsk>>(StringComparer.Ordinal);
        // Captured by the show-more click handler, so the list keeps its expanded or collapsed
        // state across every rebuild, including rebuilds caused by asks.
        bool expanded = false;

        // The same root instance is returned once and then only has its children replaced, so the
        // caller's reference stays valid after every Rerender.
        var root = new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Spacing = 8,
            MaxWidth = MaxCardWidth,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left,
            Margin = new Thickness(16, 6, 16, 6),
        };
        AutomationProperties.SetAutomationId(root, "shopping.products");

        // Shared by the hero card's button and the detail dialog. It records the ask, sends the
        // message and rebuilds the tile so the hero card switches from the button to its sent
        // label.
        void Ask(ProductOption product, ShoppingAsk ask)
        {
            var utterance = ShoppingCards.FormatMessage(ask, product);
            // A null message from FormatMessage means nothing is recorded, sent or re-rendered, so
            // the card keeps offering the button.
            if (utterance == null) return;
            if (!asked.TryGetValue(product.Id, out var set))
            {
                set = new HashSet<ShoppingAsk>();
                asked[product.Id] = set;
            }
            // Recording happens before sending, so the rebuild right after sees the ask as done.
            // Repeating an ask leaves the set unchanged, but the message is still sent again.
            set.Add(ask);
            sendMessage?.Invoke(utterance);
            Rerender();
        }

        void Open(ProductOption product)
        {
            // Falls back to the app window's XamlRoot when the tile has none.
            var owner = root.XamlRoot ?? App.Window?.Content?.XamlRoot;
            // With no asks yet, the dialog gets a throwaway empty set that is not stored. A later
            // Ask from the dialog creates and stores its own set. Once a set exists, the dialog
            // receives the same live set that Ask adds to.
            var doneAsks = asked.TryGetValue(product.Id, out var set) ? set : new HashSet<ShoppingAsk>();
            // Dialog asks are routed through Ask bound to this product, so they are tracked and
            // re-rendered exactly like the hero card's button.
            ProductDetailDialog.ShowAsync(product, owner, a => Ask(product, a), doneAsks);
        }

        void Rerender()
        {
            // Every rebuild starts from an empty root. Cards, handlers and the toggle are all
            // created fresh each time, and only the captured state carries over.
            root.Children.Clear();
            if (model.Note.Length > 0)
                root.Children.Add(new TextBlock
                {
                    Text = model.Note,
                    FontSize = 13.5,
                    Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
                    TextWrapping = TextWrapping.Wrap,
                    MaxLines = 2,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });

            // The count picks the layout. With zero products the carousel branch runs and adds an
            // empty scrolling row.
            var n = model.Products.Count;
            if (n == 1)
            {
                var product = model.Products[0];
                // Only the single-card layout receives the sent asks. The pair, carousel and list
                // cards take just an open action, and asks from them go through the dialog.
                var doneAsks = asked.TryGetValue(product.Id, out var s) ? s : new HashSet<ShoppingAsk>();
                root.Children.Add(BuildSingleCard(product, doneAsks, () => Open(product), a => Ask(product, a)));
            }
            else if (n == 2)
            {
                var grid = new Grid { ColumnSpacing = 8 };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                for (var i = 0; i < 2; i++)
                {
                    // The product is copied into a variable declared inside the loop, so each Open
                    // closure captures its own product rather than the shared loop index.
                    var product = model.Products[i];
                    // A null width lets the tile stretch to fill its star column, so the two cards
                    // split the row evenly at a 160-high photo.
                    var tile = (FrameworkElement)BuildTileCard(product, null, 160, () => Open(product));
                    Grid.SetColumn(tile, i);
                    grid.Children.Add(tile);
                }
                root.Children.Add(grid);
            }
            else if (n <= 8)
            {
                var row = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
                foreach (var product in model.Products)
                    row.Children.Add(BuildTileCard(product, 204, 136, () => Open(product)));
                // Vertical scrolling is disabled so the carousel only moves sideways and does not
                // capture vertical scrolling inside the chat.
                root.Children.Add(new ScrollViewer
                {
                    Content = row,
                    HorizontalScrollMode = ScrollMode.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    VerticalScrollMode = ScrollMode.Disabled,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    MaxWidth = MaxCardWidth,
                });
            }
            else
            {
                var list = new StackPanel();
                // This branch only sees nine or more products. For example, with 12 products:
                // collapsed shows 5 rows with 4 dividers between them; expanded shows all 12.
                var shown = expanded ? n : Math.Min(n, ListFirst);
                for (var i = 0; i < shown; i++)
                {
                    // Dividers go only between rows, never above the first. The 70 left inset
                    // equals the row's 12 padding plus its 48 swatch plus 10 column spacing, so
                    // the line starts under the text column.
                    if (i > 0)
                        list.Children.Add(new Border
                        {
                            Height = 1,
                            Margin = new Thickness(70, 0, 0, 0),
                            Background = ThemeBrushes.Get("DividerStrokeColorDefaultBrush"),
                        });
                    var product = model.Products[i];
                    list.Children.Add(BuildListRow(product, () => Open(product)));
                }
                // Always true in this branch, since n is at least nine, so the toggle is always
                // present. With 12 products the collapsed label reads "7 more ›".
                if (n > ListFirst)
                {
                    list.Children.Add(new Border
                    {
                        Height = 1,
                        Margin = new Thickness(70, 0, 0, 0),
                        Background = ThemeBrushes.Get("DividerStrokeColorDefaultBrush"),
                    });
                    var see = new Button
                    {
                        Content = expanded ? "Show Less" : $"{n - ListFirst} more ›",
                        Style = ThemeBrushes.Res<Style>("QuietButtonStyle"),
                        Foreground = ThemeBrushes.Get("HQTintTextBrush"),
                        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                        FontSize = 12.5,
                        Margin = new Thickness(62, 2, 8, 2),
                        HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left,
                    };
                    AutomationProperties.SetAutomationId(see, "shopping.seeAll");
                    // Flipping the captured flag and rebuilding replaces this very button with a
                    // new one carrying the opposite label.
                    see.Click += (_, _) => { expanded = !expanded; Rerender(); };
                    list.Children.Add(see);
                }
                root.Children.Add(new Border
                {
                    Child = list,
                    CornerRadius = new CornerRadius(14),
                    Background = ThemeBrushes.Get("HQPromptCardBrush"),
                    BorderBrush = ThemeBrushes.Get("HQPromptEdgeBrush"),
                    BorderThickness = new Thickness(1),
                });
            }

            // Follow-up chips come after whichever product layout was chosen. They send their
            // prompt text unchanged and, unlike Ask, record nothing and do not rebuild.
            if (model.FollowUps.Count > 0)
            {
                // A wrapping panel, so chips flow onto new lines when the tile is narrower than
                // their total width.
                var flow = new Travel.TravelFlowPanel { Spacing = 6, LineSpacing = 6 };
                foreach (var prompt in model.FollowUps)
                {
                    var chip = new Button
                    {
                        Content = prompt,
                        CornerRadius = new CornerRadius(16),
                        Padding = new Thickness(12, 5, 12, 5),
                        FontSize = 12.5,
                        FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                    };
                    AutomationProperties.SetAutomationId(chip, "shopping.followUp");
                    // The foreach variable is captured per iteration, so each chip sends its own
                    // prompt.
                    chip.Click += (_, _) => sendMessage?.Invoke(prompt);
                    flow.Children.Add(chip);
                }
                root.Children.Add(flow);
            }
        }

        Rerender();
        return root;
    }

    /// <summary>Hero card for a single result.</summary>
    private static UIElement BuildSingleCard(
        ProductOption product, IReadOnlySet<ShoppingAsk> asks, Action onOpen, Action<ShoppingAsk> onAsk)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // A 96 by 96 photo in the auto-width first column. Title, price and footer take the
        // remaining star column.
        var photo = ShoppingUi.PhotoWithBadge(product, 96, 96, 10);
        grid.Children.Add(photo);

        var stack = new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Spacing = 4,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
        };
        stack.Children.Add(new TextBlock
        {
            Text = product.Title,
            FontSize = 14,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = ThemeBrushes.Get("TextFillColorPrimaryBrush"),
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        // The price and rating line is shared with the tile cards, keeping both layouts
        // consistent.
        stack.Children.Add(ShoppingUi.PriceAndRatingLine(product));

        // The store name takes the star column and truncates, while the action stays at its
        // natural width on the right.
        var footer = new Grid { ColumnSpacing = 8, Margin = new Thickness(0, 4, 0, 0) };
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.Children.Add(new TextBlock
        {
            Text = product.Store,
            FontSize = 12.5,
            Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1,
        });

        // Buyable products offer Buy, which sends the Buy ask. Other products offer Notify Me,
        // which sends the WatchStock ask.
        var mainAsk = product.Buyable ? ShoppingAsk.Buy : ShoppingAsk.WatchStock;
        // The same test as asks.Contains(mainAsk). Once the card's main ask has been sent, a
        // static confirmation replaces the button, so it cannot be pressed again from the card.
        if (product.Buyable ? asks.Contains(ShoppingAsk.Buy) : asks.Contains(ShoppingAsk.WatchStock))
        {
            var sent = new Microsoft.UI.Xaml.Controls.StackPanel
            {
                Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
                Spacing = 4,
                VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
            };
            sent.Children.Add(new FontIcon
            {
                Glyph = "\uE73E",
                FontSize = 13,
                Foreground = ThemeBrushes.Get("HQTintTextBrush"),
            });
            sent.Children.Add(new TextBlock
            {
                Text = product.Buyable ? "Asked to buy" : "Watching",
                FontSize = 12.5,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
            });
            Grid.SetColumn(sent, 1);
            footer.Children.Add(sent);
        }
        else
        {
            var act = new Button
            {
                Content = product.Buyable ? "Buy" : "Notify Me",
                Style = ThemeBrushes.Res<Style>("AccentButtonStyle"),
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(14, 5, 14, 5),
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            };
            AutomationProperties.SetAutomationId(act, "shopping.cardBuy");
            // Nested inside the card's tap target: claim the tap before it
            // bubbles up and opens the detail window too.
            act.Tapped += (_, e) => e.Handled = true;
            act.Click += (_, _) => onAsk(mainAsk);
            Grid.SetColumn(act, 1);
            footer.Children.Add(act);
        }
        stack.Children.Add(footer);

        Grid.SetColumn(stack, 1);
        grid.Children.Add(stack);

        // The card is a Border with a Tapped handler rather than a button, because it contains the
        // Buy button and nested buttons would fight over the press.
        var wrapper = new Border
        {
            Child = grid,
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(14),
            Background = ThemeBrushes.Get("HQPromptCardBrush"),
            BorderBrush = ThemeBrushes.Get("HQPromptEdgeBrush"),
            BorderThickness = new Thickness(1),
        };
        wrapper.Tapped += (_, _) => onOpen();
        AutomationProperties.SetAutomationId(wrapper, "shopping.card");
        // The automation name is the product title, so every card shares one automation id but can
        // be told apart by name.
        AutomationProperties.SetName(wrapper, product.Title);
        return wrapper;
    }

    /// <summary>Portrait tile: `width` null fills the parent column (the 2-card
    /// pair); a width gives a fixed carousel card.</summary>
    private static UIElement BuildTileCard(ProductOption product, double? width, double photoHeight, Action onOpen)
    {
        var stack = new Microsoft.UI.Xaml.Controls.StackPanel();
        // Without a width the panel has no fixed size and takes the width of its grid column. The
        // photo also receives the null width.
        if (width != null) stack.Width = width.Value;
        stack.Children.Add(ShoppingUi.PhotoWithBadge(product, width, photoHeight, 0));

        var copy = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 3, Padding = new Thickness(10, 8, 10, 10) };
        copy.Children.Add(new TextBlock
        {
            Text = product.Title,
            FontSize = 13.5,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = ThemeBrushes.Get("TextFillColorPrimaryBrush"),
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        copy.Children.Add(ShoppingUi.PriceAndRatingLine(product));
        copy.Children.Add(new TextBlock
        {
            Text = product.Store,
            FontSize = 12,
            Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
            MaxLines = 1,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        stack.Children.Add(copy);

        // The whole tile is one button with no action inside it, so a click anywhere on it opens
        // the product.
        var card = new Button
        {
            Content = stack,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(14),
            Background = ThemeBrushes.Get("HQPromptCardBrush"),
            BorderBrush = ThemeBrushes.Get("HQPromptEdgeBrush"),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = width == null ? Microsoft.UI.Xaml.HorizontalAlignment.Stretch : Microsoft.UI.Xaml.HorizontalAlignment.Left,
            HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Stretch,
            VerticalContentAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top,
        };
        AutomationProperties.SetAutomationId(card, "shopping.card");
        AutomationProperties.SetName(card, product.Title);
        card.Click += (_, _) => onOpen();
        return card;
    }

    /// <summary>One row of the dense list — a button, so the row is itself the
    /// tap target (no nested buttons to fight).</summary>
    private static UIElement BuildListRow(ProductOption product, Action onOpen)
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // A 48 by 48 swatch with an 8 corner radius. The last argument tells PhotoBox whether the
        // product is out of stock.
        var swatch = ShoppingUi.PhotoBox(product.Image, 48, 48, 8, product.Stock == StockState.Out);
        grid.Children.Add(swatch);

        var copy = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 2, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center };
        var head = new Grid { ColumnSpacing = 8 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(new TextBlock
        {
            Text = product.Title,
            FontSize = 13.5,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = ThemeBrushes.Get("TextFillColorPrimaryBrush"),
            MaxLines = 1,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        // Stock text wins over the product's own badge. An empty Badge string counts as no badge,
        // and then the head shows the title alone.
        var badge = ShoppingCards.StockText(product.Stock)
            ?? (product.Badge.Length > 0 ? product.Badge : null);
        if (badge != null)
        {
            // True when the shown text came from stock state, which gets normal weight in the
            // secondary colour. A product badge instead gets semibold in the tint colour.
            var emphasized = ShoppingCards.StockText(product.Stock) != null;
            var badgeText = new TextBlock
            {
                Text = badge,
                FontSize = 12,
                FontWeight = emphasized ? Microsoft.UI.Text.FontWeights.Normal : Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = ThemeBrushes.Get(emphasized ? "TextFillColorSecondaryBrush" : "HQTintTextBrush"),
            };
            Grid.SetColumn(badgeText, 1);
            head.Children.Add(badgeText);
        }
        copy.Children.Add(head);

        // The store is always present, while price and rating appear only when their formatters
        // return text. With both, the line reads price · store · ★ rating; with neither, just the
        // store.
        var subtitle = new List<string>();
        var price = ShoppingCards.PriceText(product, null);
        if (price != null) subtitle.Add(price);
        subtitle.Add(product.Store);
        var rating = ShoppingCards.RatingText(product.Rating, null, null);
        if (rating != null) subtitle.Add("★ " + rating);
        copy.Children.Add(new TextBlock
        {
            Text = string.Join(" · ", subtitle),
            FontSize = 12,
            Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
            MaxLines = 1,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        Grid.SetColumn(copy, 1);
        grid.Children.Add(copy);

        // The quiet style keeps the row looking flat. Stretch alignment makes the whole width of
        // the row, not only its content, respond to clicks.
        var row = new Button
        {
            Content = grid,
            Style = ThemeBrushes.Res<Style>("QuietButtonStyle"),
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
            HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
            Padding = new Thickness(12, 8, 12, 8),
        };
        AutomationProperties.SetAutomationId(row, "shopping.card");
        AutomationProperties.SetName(row, product.Title);
        row.Click += (_, _) => onOpen();
        return row;
    }
}
