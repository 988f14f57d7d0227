/*
 * Turns a parsed order tool call into a WinUI receipt card whose only mutable state is a local
 * lifecycle value captured by a rebuild closure. TryBuild asks ShoppingCards.ParseOrder for an
 * OrderCard and hands it to Build, which creates the outer Border once and defines Render to
 * rebuild everything inside it from the order and the current state. The Cancel and Pay handlers
 * set that state, send their message through sendMessage, and call Render again, so the same
 * Border is always what the host holds. Item rows that resolve to a catalog product become buttons
 * that open ProductDetailDialog, and what the user asks there goes out through the same
 * sendMessage callback. The state is not written anywhere else, so a card rebuilt later through
 * TryBuild starts from whatever initialState the caller passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Taltedex.Core.Model;
using Taltedex.Core.Shopping;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using IxdaZo;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.Shopping;

/// <summary>
/// The native receipt for a `render_order` card: the store and line items (with
/// qty, detail, line price), tax/fee/shipping/total, the ship-to + payment +
/// arrives block, and Cancel / Pay actions that settle the card and post the
/// matching message back into the thread.
/// </summary>
public static class OrderCardView
{
    /// <summary>
    /// Caps the Border's width; together with the left alignment set in Build, a card narrower than
    /// this hugs its content instead of stretching across the thread.
    /// </summary>
    private const double MaxCardWidth = 660;

    /// <summary>
    /// A native order card for <paramref name="call"/>, or <c>null</c> when it
    /// isn't a shopping order (or its invocation can't be parsed). The card starts
    /// open and has no catalog history for item lookup.
    /// </summary>
    public static UIElement? TryBuild(ToolCall call, Action<string>? sendMessage) =>
        TryBuild(call, sendMessage, OrderState.Waiting, null);

    /// <summary>
    /// A native order card for a <c>render_order</c> call, or <c>null</c>. Tapping
    /// Cancel or Pay flips the card to its next state and sends the corresponding
    /// message back into the thread.
    /// </summary>
    /// <param name="initialState">
    /// The card's lifecycle state at build time. A settled state brings the card up
    /// in its post-action form (quiet caption + tinted icon) with its action row gone.
    /// </param>
    /// <param name="catalogHistory">
    /// The session's catalog products, used to resolve each item row to a product
    /// that can be opened in the detail sheet.
    /// </param>
    public static UIElement? TryBuild(
        ToolCall call,
        Action<string>? sendMessage,
        OrderState initialState,
        IReadOnlyList<ProductOption>? catalogHistory)
    {
        // A null from ParseOrder ends here, so Build only ever runs with a non-null parsed order,
        // bound through the property pattern.
        if (ShoppingCards.ParseOrder(call) is not { } order) return null;

        return Build(order, sendMessage, initialState, catalogHistory);
    }

    /// <summary>
    /// Returns the same Border on every path; only its Child is replaced as the state changes, so
    /// the element the caller inserted stays valid.
    /// </summary>
    private static UIElement Build(
        OrderCard order,
        Action<string>? sendMessage,
        OrderState initialState,
        IReadOnlyList<ProductOption>? catalogHistory)
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(16, 6, 16, 6),
            MaxWidth = MaxCardWidth,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = ThemeBrushes.Get("HQPromptCardBrush"),
            BorderBrush = ThemeBrushes.Get("HQPromptEdgeBrush"),
            BorderThickness = new Thickness(1),
        };
        // Set on the outer Border, which Render never recreates, so the id stays stable across
        // state changes while the inner ids are reattached on every rebuild.
        AutomationProperties.SetAutomationId(card, "shopping.order");

        // Captured by Render and by both button handlers; assigning it does nothing visible until
        // Render runs again.
        OrderState state = initialState;

        // Builds a fresh StackPanel on every call and swaps it in at the end, which discards the
        // previous rows, buttons and their handlers. Runs once before Build returns and again
        // after each Cancel or Pay.
        void Render()
        {
            var settled = state != OrderState.Waiting;
            // Paid counts as settled but not as terminal. A Paid card keeps the accent icon
            // background while its text goes quiet; a Cancelled or Replaced card also greys the
            // icon background.
            var terminalSettled = state == OrderState.Cancelled || state == OrderState.Replaced;
            // Used for item titles, prices and the total, so every settled state mutes them in the
            // same way.
            var primary = ThemeBrushes.Get(settled ? "TextFillColorSecondaryBrush" : "TextFillColorPrimaryBrush");

            var stack = new StackPanel { Spacing = 6 };

            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            // Width and height of 26 with a corner radius of 13 make the badge a circle.
            header.Children.Add(new Border
            {
                Width = 26,
                Height = 26,
                CornerRadius = new CornerRadius(13),
                Background = ThemeBrushes.Get(terminalSettled ? "ControlStrongFillColorDisabledBrush" : "AccentFillColorDefaultBrush"),
                Child = new FontIcon
                {
                    Glyph = "\uE7BF",
                    FontSize = 13,
                    Foreground = ThemeBrushes.Get("TextOnAccentFillColorPrimaryBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                },
            });
            // Always uses the primary brush, so the store title stays prominent after the card
            // settles. If Store is empty, the text reads just "Order at ".
            header.Children.Add(new TextBlock
            {
                Text = "Order at " + order.Store,
                FontSize = 14.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = ThemeBrushes.Get("TextFillColorPrimaryBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.WrapWholeWords
            });
            stack.Children.Add(header);

            var items = new StackPanel { Spacing = 4, Margin = new Thickness(0, 4, 0, 0) };
            // Indexed rather than foreach because i feeds the per-row automation id below.
            for (var i = 0; i < order.Items.Count; i++)
            {
                var item = order.Items[i];
                // catalogHistory may be null, as it is from the two-argument TryBuild. A null
                // result leaves the row as plain, non-interactive text.
                var resolved = ShoppingCards.ProductFor(item, order, catalogHistory);
                var tappable = resolved != null;

                var line = new Grid
                {
                    ColumnSpacing = 8
                };
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // The third column exists only to hold the chevron at column 2, so rows that
                // cannot be tapped keep two columns.
                if (tappable) line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var left = new StackPanel { Spacing = 1 };
                left.Children.Add(new TextBlock
                {
                    Text = $"{item.Qty} × {item.Title}",
                    FontSize = 13.5,
                    Foreground = tappable && !settled ? ThemeBrushes.Get("HQTintTextBrush") : primary,
                    TextWrapping = TextWrapping.WrapWholeWords
                });
                // Detail is optional; when present it is clipped to one line with an ellipsis
                // rather than wrapped.
                if (item.Detail.Length > 0)
                {
                    left.Children.Add(new TextBlock
                    {
                        Text = item.Detail,
                        FontSize = 12,
                        Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        MaxLines = 1
                    });
                }
                line.Children.Add(left);

                // A null Price adds no cell, so the Auto column 1 collapses to zero width for that
                // row.
                if (item.Price is { } price)
                {
                    var priceText = new TextBlock
                    {
                        Text = ShoppingCards.FormatPrice(price, order.Currency),
                        FontSize = 13.5,
                        Foreground = primary,
                        VerticalAlignment = VerticalAlignment.Top
                    };
                    Grid.SetColumn(priceText, 1);
                    line.Children.Add(priceText);
                }

                // Rows without a product are added as the bare Grid, skipping both the chevron and
                // the button wrapper.
                if (!tappable)
                {
                    items.Children.Add(line);
                    continue;
                }

                var chevron = new FontIcon
                {
                    Glyph = "\uE76C",
                    FontSize = 10,
                    Foreground = ThemeBrushes.Get("TextFillColorTertiaryBrush"),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(chevron, 2);
                line.Children.Add(chevron);

                // The whole row Grid becomes the button content, and the stretch settings make the
                // hit area span the card's width.
                var button = new Button
                {
                    Content = line,
                    Style = ThemeBrushes.Res<Style>("QuietButtonStyle"),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Padding = new Thickness(4, 3, 4, 3),
                    CornerRadius = new CornerRadius(8),
                };
                AutomationProperties.SetAutomationId(button, $"order.item.{i}");
                AutomationProperties.SetName(button, "Open " + item.Title);
                button.Click += (_, _) =>
                {
                    // The card's XamlRoot is null until the card is in the live tree, so the app
                    // window's content root is the fallback. If both are null, null is passed on
                    // unchanged.
                    var xamlRoot = card.XamlRoot ?? App.Window?.Content?.XamlRoot;
                    // The returned task is discarded, so this handler neither waits for the dialog
                    // nor observes failures from it. resolved is non-null here because only
                    // tappable rows get this handler.
                    _ = ProductDetailDialog.ShowAsync(
                        resolved!,
                        xamlRoot,
                        ask =>
                        {
                            // Nothing is sent when FormatMessage yields null or the card was built
                            // without a sendMessage callback.
                            var message = ShoppingCards.FormatMessage(ask, resolved!);
                            if (message != null) sendMessage?.Invoke(message);
                        });
                };
                items.Children.Add(button);
            }
            stack.Children.Add(items);

            // The charges block, with its margin and spacing, is skipped entirely when there are
            // no charges.
            if (order.Charges.Count > 0)
            {
                var charges = new StackPanel { Spacing = 2, Margin = new Thickness(0, 2, 0, 0) };
                foreach (var charge in order.Charges)
                {
                    var row = new Grid
                    {
                        ColumnSpacing = 8
                    };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.Children.Add(new TextBlock
                    {
                        Text = charge.Label,
                        FontSize = 12.5,
                        Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush")
                    });
                    var amount = new TextBlock
                    {
                        Text = ShoppingCards.ChargeAmountText(charge.Amount, order.Currency),
                        FontSize = 12.5,
                        Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush")
                    };
                    Grid.SetColumn(amount, 1);
                    row.Children.Add(amount);
                    charges.Children.Add(row);
                }
                stack.Children.Add(charges);
            }

            // A one-pixel filled Border acts as the rule between the charges and the total.
            stack.Children.Add(new Border
            {
                Height = 1,
                Margin = new Thickness(0, 4, 0, 2),
                Background = ThemeBrushes.Get("DividerStrokeColorDefaultBrush")
            });

            var total = new Grid { ColumnSpacing = 8 };
            total.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            total.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            total.Children.Add(new TextBlock
            {
                Text = "Total",
                FontSize = 14.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = primary
            });
            // The same TotalText call labels the Pay button, so the total row and the button
            // always show the same figure.
            var totalText = new TextBlock
            {
                Text = ShoppingCards.TotalText(order),
                FontSize = 14.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = primary
            };
            Grid.SetColumn(totalText, 1);
            total.Children.Add(totalText);
            stack.Children.Add(total);

            // Key and value pairs in a fixed order: Ship to, Pay with, Arrives. Only entries with
            // text are added, so the grid rows below have no gaps.
            var meta = new List<(string Key, string Value)>();
            // Empty parts are dropped before joining. Name "A" with address "B" gives "A, B"; name
            // "A" with an empty address gives "A"; both empty gives "", and the Ship to row is
            // skipped.
            var shipLine = string.Join(", ", new[] { order.ShipName, order.ShipAddress }.Where(s => s.Length > 0));
            if (shipLine.Length > 0) meta.Add(("Ship to", shipLine));
            if (order.PayWith.Length > 0) meta.Add(("Pay with", order.PayWith));
            if (order.Arrives.Length > 0) meta.Add(("Arrives", order.Arrives));

            if (meta.Count > 0)
            {
                var grid = new Grid
                {
                    ColumnSpacing = 10,
                    RowSpacing = 3,
                    Margin = new Thickness(0, 6, 0, 0)
                };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                for (var i = 0; i < meta.Count; i++)
                {
                    // One Auto row is added per entry. The key stays in the default column 0 and
                    // the value is moved to column 1.
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    var key = new TextBlock
                    {
                        Text = meta[i].Key,
                        FontSize = 12,
                        Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush")
                    };
                    var value = new TextBlock
                    {
                        Text = meta[i].Value,
                        FontSize = 12,
                        Foreground = ThemeBrushes.Get("TextFillColorPrimaryBrush"),
                        TextWrapping = TextWrapping.WrapWholeWords,
                        MaxLines = 2
                    };
                    Grid.SetRow(key, i);
                    Grid.SetRow(value, i);
                    Grid.SetColumn(value, 1);
                    grid.Children.Add(key);
                    grid.Children.Add(value);
                }
                stack.Children.Add(grid);
            }

            // An optional free-text note, shown muted and capped at three lines.
            if (order.Note.Length > 0)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = order.Note,
                    FontSize = 12,
                    Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
                    TextWrapping = TextWrapping.WrapWholeWords,
                    MaxLines = 3,
                    Margin = new Thickness(0, 4, 0, 0)
                });
            }

            // A non-null status text shows the caption and hides the action row; a null one shows
            // Cancel and Pay. Whether the buttons appear therefore depends on this result, not on
            // the settled flag above.
            if (ShoppingCards.StatusText(state, order) is { } statusText)
            {
                var caption = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Margin = new Thickness(0, 8, 0, 0)
                };
                caption.Children.Add(new FontIcon
                {
                    Glyph = state == OrderState.Approved
                        ? "\uE73E"
                        : state == OrderState.Replaced ? "\uE8AB" : "\uE738",
                    FontSize = 13,
                    Foreground = ThemeBrushes.Get(state == OrderState.Approved
                        ? "HQTintTextBrush"
                        : "TextFillColorTertiaryBrush")
                });
                caption.Children.Add(new TextBlock
                {
                    Text = statusText,
                    FontSize = 12.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
                    TextWrapping = TextWrapping.WrapWholeWords
                });
                stack.Children.Add(caption);
            }
            else
            {
                var actions = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 10, 0, 0)
                };

                var cancel = new Button
                {
                    Content = "Cancel",
                    CornerRadius = new CornerRadius(16),
                    Padding = new Thickness(14, 6, 14, 6),
                    MinHeight = 34,
                    Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                    BorderThickness = new Thickness(0),
                    Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
                    FontWeight = FontWeights.SemiBold
                };
                AutomationProperties.SetAutomationId(cancel, "order.cancel");
                // The order matters: the state is set first so the following Render draws the
                // settled form and replaces this row, and the message is sent before that rebuild.
                cancel.Click += (_, _) =>
                {
                    state = OrderState.Cancelled;
                    sendMessage?.Invoke(ShoppingCards.CancelMessage(order));
                    Render();
                };

                var pay = new Button
                {
                    Content = "Pay " + ShoppingCards.TotalText(order),
                    Style = ThemeBrushes.Res<Style>("AccentButtonStyle"),
                    CornerRadius = new CornerRadius(16),
                    Padding = new Thickness(16, 6, 16, 6),
                    MinHeight = 34,
                    FontWeight = FontWeights.SemiBold
                };
                AutomationProperties.SetAutomationId(pay, "order.pay");
                // Mirrors Cancel: set Paid, send PayMessage, then rebuild, so the replaced content
                // no longer offers either action unless StatusText yields null for Paid.
                pay.Click += (_, _) =>
                {
                    state = OrderState.Approved;
                    sendMessage?.Invoke(ShoppingCards.PayMessage(order));
                    Render();
                };

                actions.Children.Add(cancel);
                actions.Children.Add(pay);
                stack.Children.Add(actions);
            }

            // Replacing Child swaps the content in place while the Border the host holds stays the
            // same.
            card.Child = stack;
        }

        // Called before returning so the card already has content when the caller first inserts
        // it.
        Render();
        return card;
    }
}
