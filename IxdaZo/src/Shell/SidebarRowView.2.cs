using System;
using System.Collections.Generic;
using Taltedex.Core.Bots;
using Taltedex.Core.Model;
using Taltedex.Core.Sessions;
using Taltedex.Core.Settings;
using IxdaZo.Features.Settings;
using IxdaZo.Controls;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using IxdaZo.Features.Bots;
using IxdaZo.Pages;
using Taltedex.Core.Groups;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace IxdaZo.Shell;

/// <summary>
/// The row view for each sidebar item — the expanded layout, the rail item, the
/// chat/more rows, the bot and room rows. Everything a container maps to lives
/// in SidebarItem.
/// </summary>
public static class SidebarRowView
{
    /// <summary>The resource, read through <see cref="ThemeBrushes"/>. The two secondary brushes are
    /// remapped same-appearance, because a rule fires when its target's value is not a solid brush —
    /// Microsoft's resource is an acrylic one. One path, no drift.</summary>
    static Brush Res(string key) => ThemeBrushes.Get(key switch
    {
        "TextFillColorSecondaryBrush" => "HQLabel2Brush",
        "TextFillColorTertiaryBrush" => "HQLabel3Brush",
        var other => other,
    });

    static DensitySizes.SidebarSizes Sizes => DensitySizes.Sidebar(ThemeService.State.Compact);

    /// <summary>One row, whatever its kind. The container is built once — shape,
    /// padding, minimum height, content. A rail item is 40px; the other heights
    /// come from the density sizes.</summary>
    public static ListViewItem Make(SidebarItem item, bool rail, bool named)
    {
        var sizes = Sizes;
        var row = new ListViewItem
        {
            Tag = item,
            Padding = rail ? new Thickness(0) : new Thickness(8, 0, 8, 0),
            MinHeight = item switch
            {
                SidebarDivider => 0,
                SidebarChat or SidebarMore => sizes.ChatRow,
                _ when rail => 40,
                SidebarBot or SidebarRoom => sizes.BotRow,
                SidebarPlace or SidebarAction => sizes.PlaceRow,
                _ => 23.1
            },
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = rail ? HorizontalAlignment.Center : HorizontalAlignment.Stretch,
            IsTabStop = item.Selectable
        };
        row.Content = rail ? RailView(item, named) : OpenView(item, row);
        if (item is not SidebarDivider)
        {
            // MinHeight bounds the selection mark; the ring adds per side.
            SelectionMark.Shape(row);
            row.MinHeight = Math.Max(0, row.MinHeight - 2 - 2);
        }
        if (item is SidebarDivider) row.IsHitTestVisible = false;
        string? tip = rail ? item switch
        {
            SidebarBot bot => bot.Name,
            SidebarRoom room => room.Name,
            SidebarPlace place => place.Title,
            SidebarAction action => action.Title,
            _ => null
        } : null;
        if (tip is not null)
            ToolTipService.SetToolTip(row, tip);
        AutomationName(row, item);
        if (item is SidebarRoom r) AutomationProperties.SetAutomationId(row, SidebarRoom.AutomationId(r.Room));
        return row;
    }

    /// <summary>The row's name, for a screen reader — what it says and the
    /// pill on it. Once: who speaks for this row knows, and a newly
    /// accessible container says more, not less.</summary>
    private static void AutomationName(DependencyObject target, SidebarItem item)
    {
        string? name = item switch
        {
            SidebarBot b => Taltedex.Core.Bots.BotList.AccessibilityLabel(b.Bot, Taltedex.Core.Bots.ListTime.Format(b.Bot.Time), b.Muted),
            SidebarRoom r => BotListRooms.AccessibilityLabel(r.Room),
            SidebarHeader h => h.Title + (h.Collapsed ? ", collapsed" : ""),
            SidebarChat c => WorkingRing.ChatSpokenName(c.Chat),
            SidebarMore m => $"{m.Count} more",
            SidebarPlace p => p.Place.BadgeAccessibility?.Invoke() is { Length: > 0 } count ? $"{p.Title}, {count}" : p.Title,
            SidebarAction a => a.Title,
            _ => null,
        };
        if (name is not null) AutomationProperties.SetName(target, name);
    }

    private static UIElement OpenView(SidebarItem item, ListViewItem row) => item switch
    {
        SidebarHeader h => Header(h),
        SidebarBot b => BotRowView(b, row),
        SidebarRoom r => RoomRowView(r, row),
        SidebarChat c => ChatRow(c),
        SidebarMore m => MoreRow(m),
        SidebarPlace p => PlaceRow(p, row),
        SidebarAction a => ActionRow(a.Title, a.Glyph),
        _ => new Rectangle { Height = 1, Margin = new Thickness(4, 6, 4, 6), Fill = Res("DividerStrokeColorDefaultBrush") }
    };

    private static UIElement Header(SidebarHeader h)
    {
        var grid = new Grid { Padding = new Thickness(2, 0, 4, 0) };
        grid.Children.Add(new TextBlock { Text = h.Title, FontSize = 11.55, FontWeight = FontWeights.SemiBold, Foreground = Res("TextFillColorSecondaryBrush") });
        grid.Children.Add(new FontIcon
        {
            Glyph = h.Collapsed ? "\uE76C" : "\uE70D",
            FontSize = 9,
            Foreground = Res("TextFillColorTertiaryBrush"),
            HorizontalAlignment = HorizontalAlignment.Right
        });
        return grid;
    }

    private static UIElement BotRowView(SidebarBot b, ListViewItem row)
    {
        var bot = b.Bot;
        var density = Sizes;
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        grid.Children.Add(Face(bot, density.Face));

        // A Value isn't Good News, and the colour like the tint on the
        // open bubble reads success.
        var (emphasis, text, tone) = BotList.SecondLine(bot);
        var name = RowName(row, bot.Name, density.Name, BotList.ShowsUnread(bot));
        var middle = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { name } };
        if (BotList.StatusOf(bot) != BotList.RowStatus.Blank)
        {
            TextBlock status;
            var line = new TextBlock { Text = emphasis == null ? text : emphasis + " " + text, FontSize = 11.55, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Res(tone switch { BotList.Tone.Success => "AccentTextFillColorPrimaryBrush", BotList.Tone.Caution => "SystemFillColorCautionBrush", _ => "TextFillColorSecondaryBrush" }) };
            status = line;
            if (BotList.RowShowsSpinner(bot))
            {
                // Wait/Work: a spinner in Settings and the pane, not a dot.
                var spin = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                spin.Children.Add(Spinner(12));
                spin.Children.Add(line);
                middle.Children.Add(spin);
            }
            else middle.Children.Add(line);
        }
        Grid.SetColumn(middle, 1);
        grid.Children.Add(middle);

        var end = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        if (b.Muted) end.Children.Add(new FontIcon { Glyph = "\uE7ED", FontSize = 11, Foreground = Res("TextFillColorTertiaryBrush") });
        if (bot.Hidden) end.Children.Add(new FontIcon { Glyph = "\uED1A", FontSize = 11, Foreground = Res("TextFillColorTertiaryBrush") });
        if (BotList.ShowsUnread(bot)) end.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = Res(b.Muted ? "TextFillColorTertiaryBrush" : "AccentFillColorDefaultBrush") });
        Grid.SetColumn(end, 2);
        grid.Children.Add(end);

        // A row you (dis)appear is a tile card until it's done, and the ring
        // costs a row 6 on each side.
        return WorkingRingView.Wrap(grid, WorkingRing.ShowsBotRing(bot, WorkingRing.IsOn), new Thickness(6, 1, 6, 1));
    }

    /// <summary>A room under Chats: its face, its name, and its own status — the
    /// line for a thing you turned on is how you hold onto it.
    /// The pill its Home carries is one screen away, over there.</summary>
    private static UIElement RoomRowView(SidebarRoom r, ListViewItem row)
    {
        var room = r.Room;
        var density = Sizes;
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        grid.Children.Add(RoomFace(room, density.Face));

        var name = RowName(row, room.Name, density.Name, unread: room.Unread);
        var middle = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { name } };
        var status = BotListRooms.Status(room);
        if (status is not null)
            middle.Children.Add(new TextBlock { Text = status, FontSize = 11.55, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Res("AccentTextFillColorPrimaryBrush") });
        Grid.SetColumn(middle, 1);
        grid.Children.Add(middle);

        var end = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        if (room.Muted) end.Children.Add(new FontIcon { Glyph = "\uE7ED", FontSize = 11, Foreground = Res("TextFillColorTertiaryBrush") });
        if (room.Hidden) end.Children.Add(new FontIcon { Glyph = "\uED1A", FontSize = 11, Foreground = Res("TextFillColorTertiaryBrush") });
        if (room.Unread) end.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = Res(room.Muted ? "TextFillColorTertiaryBrush" : "AccentFillColorDefaultBrush") });
        Grid.SetColumn(end, 2);
        grid.Children.Add(end);

        return grid;
    }

    /// <summary>One face for a room — the shared tile, with the accent dot on its
    /// corner when the room's mark calls for it, and for an unread room where the
    /// caller asks for the unread mark.</summary>
    private static Grid RoomFace(GroupRowModel room, double size, bool unreadMark = false)
    {
        var tile = new Grid
        {
            Width = size, Height = size,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        var bots = ListsHub.Current?.Bots;
        tile.Children.Add(new GroupAvatar(room, size, profile => bots?.Bot(profile)?.Model));
        var mark = BotListRooms.Mark(room);
        if (mark == BotListRooms.FaceMark.Speech || unreadMark && mark == BotListRooms.FaceMark.Unread)
        {
            // The two pills' system marks — point for a room (ChatListRoomItem's Ellipse)
            // and an absorbed room on Home (HomeListPane) — rather than an invented one.
            tile.Children.Add(new Ellipse
            {
                Width = 10, Height = 10,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, -2, -2), StrokeThickness = 1.5,
                Stroke = Res("SolidBackgroundFillColorBaseBrush"),
                Fill = Res("AccentFillColorDefaultBrush"),
            });
        }
        return tile;
    }

    /// <summary>The avatar's face, and on top of it the one thing its bot is doing
    /// — the bot list's, and the pills' too: a !, ..., a ring, or a dot
    /// when nothing's doing, and for a bot you off the list entirely. The behaviour
    /// lives in Taltedex.Core; this is the drawing of each state.</summary>
    private static Grid Face(BotRow bot, double size, bool tile = false)
    {
        var grid = new Grid { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        grid.Children.Add(new Controls.BotHead { Bot = bot.Model, Width = size, Height = size });
        // Waking gets nothing below. A 2px glyph cannot read, and the ring says so
        // for every bot over the same period. "Use dreaming" governs Present only,
        // exactly as the old page did.
        switch (BotList.FaceBadgeOf(bot, tile, WorkingRing.IsOn))
        {
            case BotList.FaceBadge.Attention: grid.Children.Add(AttentionBadge(BotList.BadgeSize(size))); break;
            case BotList.FaceBadge.Waking: grid.Children.Add(WakingBadge(BotList.BadgeSize(size))); break;
            case BotList.FaceBadge.Waiting: grid.Children.Add(WaitingBadge(BotList.WaitingSize(size))); break;
            case BotList.FaceBadge.Working: grid.Children.Add(WorkingBadge(BotList.BadgeSize(size))); break;
            case BotList.FaceBadge.Present: grid.Children.Add(PresenceDot(BotList.PresenceSize(size))); break;
        }
        return grid;
    }

    /// <summary>The ring every badge carries, in the page behind the badge — one of
    /// the two legend brushes, newly applied, so it sits on the page. Not on the
    /// attention mark: an 11px red dot with a card-coloured halo stops being a
    /// strong red one.</summary>
    private static Brush Ring => Res(BotList.BadgeRingBrushKey(BotList.BadgeGround.Page));

    private static Grid RingedDot(double dot, string fill)
    {
        var grid = new Grid
        {
            Width = dot + 4, Height = dot + 4,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, -3, -3),
            IsHitTestVisible = false,
        };
        grid.Children.Add(new Ellipse { Fill = Ring });
        grid.Children.Add(new Ellipse { Width = dot, Height = dot, Fill = Res(fill) });
        AutomationProperties.SetAccessibilityView(grid, AccessibilityView.Raw);
        return grid;
    }

    /// <summary>The dot a bot with an Avatar05 still carries — it has no
    /// speech-bubble fallback, and speaking is where it matters.</summary>
    private static Grid PresenceDot(double dot) => RingedDot(dot, "TextFillColorPrimaryBrush");

    /// <summary>"Menu & Tray", Waiting — the tray's caution dot, on the bot face's
    /// corner, at the same size the page draws it at.</summary>
    private static Grid WaitingBadge(double dot) => RingedDot(dot, "SystemFillColorCautionBrush");

    /// <summary>Work — the accent chip with the three dots, pulsing as the page's are.
    /// The dots are fitted to the badge and the spacing is half that,
    /// from Taltedex.Core; the wave is restarted when the face is Loaded, because a
    /// face can be built outside any window.</summary>
    private static Grid WorkingBadge(double badge)
    {
        var (dot, spacing) = BotList.WorkingDots(badge);
        var grid = new Grid { Width = badge, Height = badge, Margin = new Thickness(2) };
        grid.Children.Add(new Ellipse { Fill = Res("AccentFillColorDefaultBrush") });
        var dots = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = spacing,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        for (int i = 0; i < 3; i++) dots.Children.Add(new Ellipse { Width = dot, Height = dot, Fill = Res("TextOnAccentFillColorPrimaryBrush") });
        grid.Children.Add(dots);
        var waves = new List<Storyboard>();
        grid.Loaded += (_, _) =>
        {
            if (waves.Count > 0 || !new Windows.UI.ViewManagement.UISettings().AnimationsEnabled) return;
            // One clock for all three, offset by their index: staggered starts made
            // the last dot a beat late.
            var now = Environment.TickCount64 / 1000.0;
            for (int i = 0; i < dots.Children.Count; i++)
                try { waves.Add(GroupRoomPage.Wave(dots.Children[i], i, now)); } catch (System.Runtime.InteropServices.COMException) { }
        };
        grid.Unloaded += (_, _) =>
        {
            foreach (var wave in waves) wave.Stop();
            waves.Clear();
            // Release the timeline's override, or the next face starts at 0.35.
            foreach (UIElement child in dots.Children) child.Opacity = 1;
        };
        return RingedBadge(badge, grid);
    }

    /// <summary>The behaviour-carrying face's plate: a circle the size of its badge,
    /// the halo's radius, the page's own surface.</summary>
    private static Grid RingedBadge(double badge, UIElement content)
    {
        var grid = new Grid
        {
            Width = badge + 4, Height = badge + 4,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, -4, -4),
            IsHitTestVisible = false,
        };
        grid.Children.Add(new Ellipse { Fill = Ring });
        grid.Children.Add(content);
        AutomationProperties.SetAccessibilityView(grid, AccessibilityView.Raw);
        return grid;
    }

    /// <summary>"Menu & Tray", Attention — the warning triangle in its CautionBrush,
    /// on the page's own ring now, sized to the face: 11 on a tile, 13 on
    /// the body.</summary>
    private static Grid AttentionBadge(double badge)
    {
        var grid = new Grid { Width = badge, Height = badge, Margin = new Thickness(2) };
        grid.Children.Add(new Ellipse { Fill = Res("SystemFillColorCautionBrush") });
        grid.Children.Add(new TextBlock { Text = "!", FontSize = badge * 0.55, FontWeight = FontWeights.Black, Foreground = new SolidColorBrush(Colors.White), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        return RingedBadge(badge, grid);
    }

    /// <summary>"Menu & Tray", Waking — the spinner Settings' working card runs while
    /// the bot is still asleep: nothing to do yet (prototype 1F4D0). On a flat badge,
    /// as the prototype's is, with only the ring under it.</summary>
    private static Grid WakingBadge(double badge)
    {
        var spinner = Spinner(badge);
        spinner.Margin = new Thickness(2);
        return RingedBadge(badge, spinner);
    }

    /// <summary>A spinner at the given size, draggable chrome and all: IsHitTestVisible
    /// off (ringed badge must not swallow clicks), VerticalAlignment Center (the
    /// control stretches by default), minimums zeroed (the control's own floor is 20px).</summary>
    private static ProgressRing Spinner(double size)
    {
        var spinner = new ProgressRing
        {
            IsActive = true, Width = size, Height = size, MinWidth = 0, MinHeight = 0,
            IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetAccessibilityView(spinner, AccessibilityView.Raw);
        return spinner;
    }

    /// <summary>A session under the open bot — its files or its terminal, with the
    /// agent's word (committed, exited, merged) where it has one and the time
    /// where it doesn't (chat-sessions.pen "Rows"). No avatar of its own; the
    /// tree's elbow is the membership.</summary>
    private static UIElement ChatRow(SidebarChat c)
    {
        var density = Sizes;
        var grid = new Grid { ColumnSpacing = 8, Margin = new Thickness(12, 0, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(TreeLine(last: c.Last));
        var title = new TextBlock { Text = c.Chat.Title, FontSize = density.ChatTitle, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, FontWeight = c.Chat.Unread ? FontWeights.SemiBold : FontWeights.Normal };
        Grid.SetColumn(title, 1);
        grid.Children.Add(title);
        var status = SessionRowWords.StatusWords(c.Chat.Status, c.Chat.Step);
        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        right.Children.Add(new TextBlock
        {
            Text = status ?? Taltedex.Core.Bots.ListTime.Format(c.Chat.LastActive), FontSize = 11.55,
            Foreground = Res(status != null ? "AccentTextFillColorPrimaryBrush" : "TextFillColorSecondaryBrush"),
        });
        if (c.Chat.Unread) right.Children.Add(new Ellipse { Width = 7, Height = 7, Fill = Res("AccentFillColorDefaultBrush") });
        Grid.SetColumn(right, 2);
        grid.Children.Add(right);
        // Its agent is answering: the ring, outside the padding that
        // holds its tree line under the bot row.
        return WorkingRingView.Wrap(grid, WorkingRing.ShowsChatRing(c.Chat, WorkingRing.IsOn), new Thickness(2, 1, 6, 1));
    }

    /// <summary>"All N" — expand the rest (prototype sidebar.pen).</summary>
    private static UIElement MoreRow(SidebarMore m)
    {
        var grid = new Grid { ColumnSpacing = 8, Margin = new Thickness(12, 0, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(TreeLine(last: true));
        var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        label.Children.Add(new TextBlock { Text = $"{m.Count} more", FontSize = 11.935, FontWeight = FontWeights.Medium, Foreground = Res("AccentTextFillColorPrimaryBrush") });
        label.Children.Add(new FontIcon { Glyph = "\uE76C", FontSize = 9, Foreground = Res("AccentTextFillColorPrimaryBrush") });
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);
        return grid;
    }

    /// <summary>The tree mark "Sidebar" pins: the accent at 60% — a 1px line
    /// down its column, and on the last one an elbow bending right.</summary>
    private static UIElement TreeLine(bool last)
    {
        var canvas = new Grid();
        var vertical = new Rectangle
        {
            Width = 1, HorizontalAlignment = HorizontalAlignment.Left,
            Fill = Res("AccentFillColorDefaultBrush"),
            Opacity = 0.6,
            VerticalAlignment = last ? VerticalAlignment.Top : VerticalAlignment.Stretch,
        };
        if (last) vertical.Height = 12;     // down to the elbow's middle
        canvas.Children.Add(vertical);
        canvas.Children.Add(new Rectangle { Height = 1, Width = 10, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Fill = Res("AccentFillColorDefaultBrush"), Opacity = 0.6 });
        return canvas;
    }

    /// <summary>A row's name: semibold once selected, the rest's convention.
    /// Room rows also go semibold while they carry their Unread float, so a
    /// floated room reads as special without selecting it.</summary>
    private static TextBlock RowName(ListViewItem row, string title, double size, bool unread = false)
    {
        void Sync(TextBlock t) => t.FontWeight = new Windows.UI.Text.FontWeight { Weight = (ushort)((unread || row.IsSelected) ? 600 : 400) };
        var name = new TextBlock { Text = title, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = size };
        Sync(name);
        long? token = null;
        name.Loaded += (_, _) =>
        {
            Sync(name);
            token ??= row.RegisterPropertyChangedCallback(SelectorItem.IsSelectedProperty, (_, _) => Sync(name));
        };
        name.Unloaded += (_, _) => { if (token.HasValue) row.UnregisterPropertyChangedCallback(SelectorItem.IsSelectedProperty, token.Value); token = null; };
        return name;
    }

    /// <summary>A place — its badge, or its count, stands where an agent's word
    /// would.</summary>
    private static UIElement PlaceRow(SidebarPlace p, ListViewItem row)
    {
        var density = Sizes;
        var grid = new Grid { ColumnSpacing = 12, Padding = new Thickness(2, 0, 2, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new FontIcon { Glyph = p.Glyph, FontSize = 13.86 });
        var name = RowName(row, p.Title, density.Name);
        Grid.SetColumn(name, 1);
        grid.Children.Add(name);
        var trailing = p.Place.Badge?.Invoke(false) ?? new TextBlock { Text = p.Count, FontSize = 12.32, Foreground = Res("TextFillColorTertiaryBrush") };
        Grid.SetColumn(trailing, 2);
        grid.Children.Add(trailing);
        return grid;
    }

    /// <summary>An action row: a verb, not a destination (prototype sidebar.pen —
    /// "Compose" under GROUPS) — TextSecondary, the icon at the bot
    /// glyphs' 13.</summary>
    private static UIElement ActionRow(string title, string glyph)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Padding = new Thickness(6, 0, 6, 0) };
        p.Children.Add(new FontIcon { Glyph = glyph, FontSize = 13, Foreground = Res("TextFillColorSecondaryBrush") });
        p.Children.Add(new TextBlock { Text = title, FontSize = Sizes.Name, Foreground = Res("TextFillColorSecondaryBrush") });
        return p;
    }

    /// <summary>The rail-width item: face or glyph, centred (prototype "Sidebar"
    /// pUu7p — the rail columns carry no Padding).</summary>
    private static UIElement RailView(SidebarItem item, bool named)
    {
        switch (item)
        {
            case SidebarBot b:
            {
                var stack = new StackPanel
                {
                    Spacing = 2, Padding = new Thickness(0, 4, 0, 4),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Children = { Face(b.Bot, 34, tile: true) }
                };
                // Caption under the collapsed-rail face — the
                // bot's name, to tell two faces apart when hunting.
                if (named) stack.Children.Add(new TextBlock { Text = b.Name, FontSize = 11, MaxWidth = 100, TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Center });
                return stack;
            }
            // Groups may share one face — the notes tile; the
            // caption labels it as it labels a bot.
            case SidebarRoom r:
            {
                var stack = new StackPanel
                {
                    Spacing = 2, Padding = new Thickness(0, 4, 0, 4),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Children = { RoomFace(r.Room, 34, unreadMark: true) }
                };
                if (named) stack.Children.Add(new TextBlock { Text = r.Name, FontSize = 11, MaxWidth = 100, TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Center });
                return stack;
            }
            // A place's own badge in the rail too — the same word, same tone:
            // waiting on you is waiting on you in every width.
            case SidebarPlace p:
            {
                var stack = new StackPanel
                {
                    Spacing = 2, Padding = new Thickness(0, 6, 0, 6),
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
                var icon = new Grid { Children = { new FontIcon { Glyph = p.Glyph, FontSize = 16 } } };
                if (p.Place.Badge?.Invoke(true) is { } badge) icon.Children.Add(badge);
                stack.Children.Add(icon);
                if (named) stack.Children.Add(new TextBlock { Text = p.Title, FontSize = 11, MaxWidth = 100, TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Center });
                return stack;
            }
            case SidebarAction a:
                return new FontIcon { Glyph = a.Glyph, FontSize = 14, Foreground = Res("TextFillColorSecondaryBrush"), Margin = new Thickness(0, 8, 0, 8) };
            default:
                return new Rectangle { Height = 1, Width = 28, Fill = Res("DividerStrokeColorDefaultBrush"), Margin = new Thickness(0, 6, 0, 6) };
        }
    }

}
