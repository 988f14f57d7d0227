/*
 * Turns each sidebar item into a ListViewItem. Make picks a minimum height from the item kind, the
 * layout and the density sizes, then has RailView build the collapsed-rail content or OpenView the
 * wide-list content, and finally adds the selection mark, a rail tooltip and a spoken name. The
 * per-kind builders share small parts: Face and RoomFace draw avatars with corner badges, RowName
 * and BindConnectorEmphasis follow the owning row's selection and hover, and Res resolves every
 * brush by key. Nothing is cached between rows, so each build reads the current density sizes.
 * Parts that animate or follow selection subscribe on Loaded and unsubscribe on Unloaded.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Taltedex.Core.Bots;
using Taltedex.Core.Groups;
using Taltedex.Core.Sessions;
using Taltedex.Core.Settings;
using IxdaZo.Controls;
using IxdaZo.Features.Bots;
using IxdaZo.Features.Settings;
using IxdaZo.Pages;
using Windows.UI;

namespace IxdaZo.Shell;

/// <summary>
/// One sidebar row, built per item kind (the bot right column byte-for-byte; the
/// chat branch mirrors it). Settings sizes read live, so a density change
/// reskins on the next rebuild. Res() translates old generic Taltedex brush keys to the local HQ brushes.
/// </summary>
public static class SidebarRowView
{
    /// <summary>The current theme brush; the theme service swaps the resources under it on a switch.</summary>
    private static Brush? Res(string key)
    {
        // Only the two listed keys are renamed; every other key passes through to ThemeBrushes
        // unchanged, so callers may mix old and local key names freely.
        var local = key switch { "TextFillColorSecondaryBrush" => "HQLabel2Brush", "TextFillColorTertiaryBrush" => "HQLabel3Brush", _ => key };
        return ThemeBrushes.Get(local);
    }

    // The per-track spacing contract (audit pass 2): one source of truth for the
    // row's MinHeight.
    private static DensitySizes.SidebarSizes Sizes => DensitySizes.Sidebar(ThemeService.State.Compact);

    public static ListViewItem Make(SidebarItem item, bool rail, bool named)
    {
        // Read once per row so every height below comes from the same density snapshot; the
        // property itself builds a fresh set on each access.
        var sizes = Sizes;
        // The Tag carries the item back to whoever handles selection or clicks on the row.
        var row = new ListViewItem
        {
            Tag = item,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = rail ? new Thickness(0) : new Thickness(8, 0, 8, 0),
            MinHeight = item is SidebarDivider ? 0 : item is SidebarChat || item is SidebarMore ? sizes.ChatRow
                : rail ? 40 : item is SidebarBot || item is SidebarRoom ? sizes.BotRow
                : item is SidebarPlace || item is SidebarAction ? sizes.PlaceRow : 23.1,
            HorizontalContentAlignment = rail ? HorizontalAlignment.Center : HorizontalAlignment.Stretch,
            IsTabStop = item.Selectable,
        };
        // The open builders take the row itself so titles and connector lines can follow its
        // IsSelected state; rail content does not track selection.
        row.Content = rail ? RailView(item, named) : OpenView(item, row);
        // The one shared low-contrast indicator (audit pass 2, WCAG 1.4.11): a light
        // pill on dark, dark on light - enforced by SelectionMark on every ListView.
        // Skipped for a divider (it exposes nothing and isn't a row to select).
        if (item is not SidebarDivider)
        {
            // The mark is applied before the height trim, and the trim is clamped at 0, so a rail
            // bot goes from 40 to 36 and a header from 23.1 to 19.1.
            SelectionMark.Shape(row);
            row.MinHeight = Math.Max(0, row.MinHeight - 2 - 2);
        }
        // A divider also takes no pointer input, so it can never be hovered or clicked into a
        // selection.
        if (item is SidebarDivider) { row.IsHitTestVisible = false; }
        // Only in the rail, and only for bots, rooms, places and actions, does the row get its
        // visible name or title as a tooltip; other kinds yield null and a null name also skips
        // the tooltip.
        if (rail && (item is SidebarBot or SidebarRoom or SidebarPlace or SidebarAction ? (item is SidebarBot ? ((SidebarBot)item).Name : item is SidebarRoom ? ((SidebarRoom)item).Name : item is SidebarPlace ? ((SidebarPlace)item).Title : ((SidebarAction)item).Title) : null) is { } label)
        {
            ToolTipService.SetToolTip(row, label);
        }
        // Set last, on the row itself, so the spoken name covers whichever content builder ran.
        AutomationName(row, item);
        if (item is SidebarRoom room)
        {
            // A stable per-room id for UI automation (roomsmoke): the inbox/recents chip
            // and the sidebar room row present the same room ("Render test group"), so
            // the walker needs a selector that names only the sidebar row.
            AutomationProperties.SetAutomationId(row, SidebarRoom.AutomationId(room.Room));
        }
        return row;
    }

    /// <summary>A spoken name per kind, beating the visual join (Bot: subtitle+time).</summary>
    private static void AutomationName(DependencyObject target, SidebarItem item)
    {
        // Each kind gets its own phrasing; for example a header titled "Bots" that is collapsed is
        // read as "Bots, collapsed", and a "more" row with Count 4 as "4 more".
        var name = item switch
        {
            SidebarBot b => BotList.AccessibilityLabel(b.Bot, ListTime.Format(b.Bot.LastActive), b.Muted),
            SidebarRoom r => BotListRooms.AccessibilityLabel(r.Room),
            SidebarHeader h => h.Title + (h.Collapsed ? ", collapsed" : ""),
            SidebarChat ch => Taltedex.Core.Settings.WorkingRing.ChatSpokenName(ch.Chat),
            SidebarMore m => $"{m.Count} more",
            SidebarPlace pl => pl.Place.BadgeAccessibility?.Invoke() is { Length: >0 } extra ? pl.Title + ", " + extra : pl.Title,
            SidebarAction a => a.Title,
            _ => null,
        };
        // A divider, or any unmatched kind, maps to null and so keeps no automation name.
        if (name is not null) { AutomationProperties.SetName(target, name); }
    }

    /// <summary>The open-row content per kind, mirroring QuickBotsPanel.IndexView byte-for-byte for a bot.</summary>
    private static UIElement OpenView(SidebarItem item, ListViewItem row)
    {
        // Each case returns a fresh element tree; the row passes itself into the builders that
        // must react to its selection.
        switch (item)
        {
            case SidebarHeader h: return Header(h);
            case SidebarBot b: return BotRowView(b, row);
            case SidebarRoom r: return RoomRowView(r, row);
            case SidebarChat c: return ChatRow(c, row);
            case SidebarMore m: return MoreRow(m, row);
            case SidebarPlace pl: return PlaceRow(pl, row);
            case SidebarAction a: return ActionRow(a.Title, a.Glyph);
            default:
                // SidebarDivider - a plain hairline (SSOT -> Divider/Default).
                return new Rectangle { Height = 1, Fill = Res("DividerStrokeColorDefaultBrush"), Margin = new Thickness(4, 6, 4, 6) };
        }
    }

    /// <summary>The collapsible section header: a small label and a caret.</summary>
    private static UIElement Header(SidebarHeader h)
    {
        // A single-cell grid: the title and the caret share the cell, with the caret pushed to the
        // right edge over the title's area.
        var grid = new Grid { Padding = new Thickness(2, 6, 4, 2) };
        // 10.5 × 1.1 gives 11.55, the same small size used for the sub-lines and timestamps below.
        grid.Children.Add(new TextBlock { Text = h.Title, FontSize = 10.5 * 1.1, FontWeight = FontWeights.Medium, Foreground = Res("TextFillColorSecondaryBrush") });
        // The caret glyph switches with Collapsed, so the header shows its state even without the
        // spoken suffix.
        grid.Children.Add(new FontIcon { Glyph = h.Collapsed ? "\uE76C" : "\uE70D", FontSize = 9, HorizontalAlignment = HorizontalAlignment.Right, Foreground = Res("TextFillColorTertiaryBrush") });
        return grid;
    }

    private static UIElement BotRowView(SidebarBot b, ListViewItem row)
    {
        var bot = b.Bot;
        // The resolved per-track sizes (SSOT spacing contract).
        var sizes = Sizes;
        // Three columns: the face at its natural width, the name block taking the rest, and the
        // indicator strip at its natural width.
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        grid.Children.Add(Face(bot, sizes.Face));

        // Prefix, body and tone are computed up front but used only when the bot's status is not
        // Ok.
        var (prefix, body, tone) = BotList.SecondLine(bot);
        // The name is bold-weighted while the bot shows unread or the row is selected, through
        // RowName.
        var name = RowName(row, bot.Name, sizes.Name, BotList.ShowsUnread(bot));
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { name } };
        // A bot whose status is Ok shows its name alone on a single line; any other status adds
        // the sub-line.
        if (BotList.StatusOf(bot) != BotList.RowStatus.Idle)
        {
            // With a prefix the sub-line reads "prefix body" joined by one space; with none it is
            // the body alone. The tone picks accent, caution or the secondary text brush.
            var sub = new TextBlock { Text = prefix == null ? body : prefix + " " + body, FontSize = 10.5 * 1.1, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = tone == BotList.Tone.Tint ? Res("AccentTextFillColorPrimaryBrush")
                    : tone == BotList.Tone.Attention ? Res("SystemFillColorCautionBrush")
                    : Res("TextFillColorSecondaryBrush") };
            var subContent = (UIElement)sub;
            // The one sanctioned spinner: a working bot's sub-line carries it.
            if (BotList.RowShowsSpinner(bot))
            {
                // The spinner sits at 12 before the text in a horizontal stack, replacing the bare
                // TextBlock as the sub-line content.
                subContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { Spinner(12), sub } };
            }
            text.Children.Add(subContent);
        }
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        // Indicator order is fixed: muted icon, then hidden icon, then the unread dot, each only
        // when its flag holds.
        if (b.Muted) { right.Children.Add(new FontIcon { Glyph = "\uE7ED", FontSize = 11, Foreground = Res("TextFillColorTertiaryBrush") }); }
        if (bot.Hidden) { right.Children.Add(new FontIcon { Glyph = "\uED1A", FontSize = 11, Foreground = Res("TextFillColorTertiaryBrush") }); }
        // A muted bot's unread dot uses the dim tertiary brush instead of the accent, so it still
        // shows but reads as quieter.
        if (BotList.ShowsUnread(bot)) { right.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = Res(b.Muted ? "TextFillColorTertiaryBrush" : "AccentFillColorDefaultBrush") }); }
        Grid.SetColumn(right, 2);
        grid.Children.Add(right);

        // The bot row wears the same breathing working ring as the chats it contains,
        // whenever the working-ring setting says the bot shows it.
        return WorkingRingView.Wrap(grid,
            Taltedex.Core.Settings.WorkingRing.ShowsBotRing(bot, Taltedex.Core.Settings.WorkingRing.IsOn),
            new Thickness(6, 1, 6, 1),
            corner: 4);
    }

    /// <summary>
    /// Same three-column layout as a bot row, but it returns the grid directly, with no
    /// working-ring wrap.
    /// </summary>
    private static UIElement RoomRowView(SidebarRoom r, ListViewItem row)
    {
        var room = r.Room;
        var sizes = Sizes;
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        grid.Children.Add(RoomFace(room, sizes.Face));

        // The name weight follows the room's own Unread flag rather than a bot-list rule.
        var name = RowName(row, room.Name, sizes.Name, room.Unread);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { name } };
        // A null status leaves the room on a single name line; any text shows in accent below the
        // name.
        var status = BotListRooms.Status(room);
        if (status != null)
        {
            text.Children.Add(new TextBlock { Text = status, FontSize = 10.5 * 1.1, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = Res("AccentTextFillColorPrimaryBrush") });
        }
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        if (room.Muted) { right.Children.Add(new FontIcon { Glyph = "\uE7ED", FontSize = 11, Foreground = Res("TextFillColorTertiaryBrush") }); }
        if (room.Hidden) { right.Children.Add(new FontIcon { Glyph = "\uED1A", FontSize = 11, Foreground = Res("TextFillColorTertiaryBrush") }); }
        // Same muted-dims-the-dot rule as the bot row.
        if (room.Unread) { right.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = Res(room.Muted ? "TextFillColorTertiaryBrush" : "AccentFillColorDefaultBrush") }); }
        Grid.SetColumn(right, 2);
        grid.Children.Add(right);

        return grid;
    }

    private static Grid RoomFace(GroupRowModel room, double size, bool unreadMark = false)
    {
        // Fixed square of the given size, centred, so the face lines up whether it is in the open
        // list or the rail.
        var face = new Grid { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        // A troupe member's own portrait under their punched dot (groups parts 1 + 5);
        // a failed or missing portrait falls back to the letter tile.
        var roster = ListsHub.Current?.Bots;
        // The resolver looks up each member profile in the current roster; with no hub, no roster
        // or no matching bot it returns null for that member.
        face.Children.Add(new GroupAvatar(room, size, profile => roster?.Bot(profile) is { } member ? member.Model : null));
        // A pending mark always draws the corner dot; an unread mark draws it only when the caller
        // asks, which the rail does because rail rows have no right-hand unread dot.
        var mark = BotListRooms.Mark(room);
        if (mark == BotListRooms.FaceMark.Working || (unreadMark && mark == BotListRooms.FaceMark.Unread))
        {
            // The dot hangs 2 past the bottom-right corner and its 1.5 stroke in the base
            // background brush cuts it out of the avatar behind it.
            face.Children.Add(new Ellipse
            {
                Width = 10, Height = 10, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, -2, -2), StrokeThickness = 1.5, Stroke = Res("SolidBackgroundFillColorBaseBrush"),
                Fill = Res("AccentFillColorDefaultBrush"),
            });
        }
        return face;
    }

    /// <summary>The face with its badge corner - identical wherever the bot shows.</summary>
    private static Grid Face(BotRow bot, double size, bool tile = false)
    {
        // The BotHead fills the square and the badge, if any, is layered on top in the same grid
        // cell.
        var grid = new Grid { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        grid.Children.Add(new BotHead { Bot = bot.Model, Width = size, Height = size });
        // The badge kind depends on the bot, whether this is a rail tile and the working-ring
        // setting; any kind not listed below adds nothing and leaves a bare face.
        switch (BotList.FaceBadgeOf(bot, tile, Taltedex.Core.Settings.WorkingRing.IsOn, true))
        {
            case BotList.FaceBadge.Attention:
                // Approval, restarting and working badges share BadgeSize; the reply and presence
                // dots use their own sizes from the face size.
                grid.Children.Add(AttentionBadge(BotList.BadgeSize(size)));
                break;
            case BotList.FaceBadge.Waking:
                grid.Children.Add(WakingBadge(BotList.BadgeSize(size)));
                break;
            case BotList.FaceBadge.Waiting:
                grid.Children.Add(WaitingBadge(BotList.WaitingSize(size)));
                break;
            case BotList.FaceBadge.Working:
                grid.Children.Add(WorkingBadge(BotList.BadgeSize(size)));
                break;
            case BotList.FaceBadge.Unread:
                grid.Children.Add(PresenceDot(BotList.PresenceSize(size)));
                break;
        }
        return grid;
    }

    /// <summary>The backing ring color per ground (BotList.BadgeRingBrushKey names the brush).</summary>
    private static Brush? Ring => Res(BotList.BadgeRingBrushKey(BotList.BadgeGround.SidebarPanel));

    /// <summary>A ringed dot (presence or pending reply) sitting low on a face corner.</summary>
    private static Grid RingedDot(double dot, string fill)
    {
        // The grid is the dot plus 4; the first ellipse stretches to fill it and the inner dot is
        // centred, leaving a 2-wide ring all round, e.g. a dot of 8 sits in a 12 ring.
        var badge = new Grid
        {
            Width = dot + 4, Height = dot + 4,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, -3, -3),
            IsHitTestVisible = false,
        };
        badge.Children.Add(new Ellipse { Fill = Ring });
        badge.Children.Add(new Ellipse { Width = dot, Height = dot, Fill = Res(fill) });
        // Raw view keeps the decoration out of the automation tree; the row's spoken name carries
        // the state instead.
        AutomationProperties.SetAccessibilityView(badge, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        return badge;
    }

    private static Grid PresenceDot(double dot) => RingedDot(dot, "TextFillColorPrimaryBrush");

    private static Grid WaitingBadge(double dot) => RingedDot(dot, "SystemFillColorCautionBrush");

    /// <summary>An accent disc ringed into its ground with the 3-dot ellipsis.</summary>
    private static Grid WorkingBadge(double badge)
    {
        // The dot size and gap come from the badge size, so the three dots scale with the face.
        var (dot, gap) = BotList.WorkingDots(badge);
        // The 2 margin inside RingedBadge's badge+4 tile leaves the same 2-wide ring as the dots
        // use.
        var content = new Grid { Width = badge, Height = badge, Margin = new Thickness(2) };
        content.Children.Add(new Ellipse { Fill = Res("AccentFillColorDefaultBrush") });
        var dots = new StackPanel { Orientation = Orientation.Horizontal, Spacing = gap, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        for (var i = 0; i < 3; i++)
        {
            dots.Children.Add(new Ellipse { Width = dot, Height = dot, Fill = Res("TextOnAccentFillColorPrimaryBrush") });
        }
        content.Children.Add(dots);
        // The dots wave only while the badge is loaded and the system allows
        // animation; unloading stops the waves and settles every dot.
        var waves = new List<Storyboard>();
        // Loaded may fire again after an unload; the Count check stops a second set of waves while
        // one is running, and Unloaded empties the list so a later load starts fresh.
        content.Loaded += (_, _) =>
        {
            if (waves.Count > 0 || !TypingDots.Animates(new Windows.UI.ViewManagement.UISettings().AnimationsEnabled)) { return; }
            // Tick count in seconds is passed with each dot's index so the waves are placed
            // against a shared clock rather than each starting from zero.
            var now = Environment.TickCount64 / 1000d;
            for (var i = 0; i < dots.Children.Count; i++)
            {
                // A dot whose wave throws a COMException is skipped and stays still; the other
                // dots still get their waves.
                try
                {
                    waves.Add(GroupRoomPage.Wave(dots.Children[i], i, now));
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                }
            }
        };
        content.Unloaded += (_, _) =>
        {
            // Stopping every stored storyboard and clearing the list means nothing keeps running
            // for an unloaded badge.
            foreach (var wave in waves) { wave.Stop(); }
            waves.Clear();
            // Opacity is set back to 1 on each dot, so a dot stopped part-way through a wave is
            // left fully visible.
            foreach (var child in dots.Children) { child.Opacity = 1; }
        };
        return RingedBadge(badge, content);
    }

    /// <summary>A content badge (working/approval) ringed into its mat.</summary>
    private static Grid RingedBadge(double badge, UIElement content)
    {
        // Built like RingedDot, but with a 4 outward offset instead of 3, since these badges are
        // larger discs.
        var tile = new Grid
        {
            Width = badge + 4, Height = badge + 4,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, -4, -4),
            IsHitTestVisible = false,
        };
        // The ring ellipse stretches to the tile; the content, with its own 2 margin, sits centred
        // inside it.
        tile.Children.Add(new Ellipse { Fill = Ring });
        tile.Children.Add(content);
        AutomationProperties.SetAccessibilityView(tile, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        return tile;
    }

    /// <summary>The caution approval badge: amber disc carrying a white exclamation.</summary>
    private static Grid AttentionBadge(double badge)
    {
        // The 2 margin leaves the ring band, as in WorkingBadge.
        var content = new Grid { Width = badge, Height = badge, Margin = new Thickness(2) };
        content.Children.Add(new Ellipse { Fill = Res("SystemFillColorCautionBrush") });
        content.Children.Add(new TextBlock
        {
            Text = "!", FontSize = badge * 0.55, FontWeight = FontWeights.Black,
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        });
        return RingedBadge(badge, content);
    }

    private static Grid WakingBadge(double badge)
    {
        // The spinner fills the badge area; the 2 margin leaves the ring band as for the other
        // content badges.
        var ring = Spinner(badge);
        ring.Margin = new Thickness(2);
        return RingedBadge(badge, ring);
    }

    /// <summary>The one sanctioned spinner (a waiting bot reads as activity in motion -
    /// never a static glyph): a live indeterminate ring.</summary>
    private static ProgressRing Spinner(double size)
    {
        // Min sizes are zeroed so the explicit Width and Height, such as 12 in a bot sub-line, are
        // not raised by a minimum; IsActive starts it spinning as soon as it is built.
        var ring = new ProgressRing { IsActive = true, Width = size, Height = size, MinWidth = 0, MinHeight = 0,
            IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAccessibilityView(ring, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        return ring;
    }

    /// <summary>The sidebar chat row (bug 002): Unified/PerBot connector graph + title +
    /// status or timestamp + unread dot.</summary>
    private static UIElement ChatRow(SidebarChat c, ListViewItem row)
    {
        // Sizes and the connector style are read once here so the row and its connector line
        // agree.
        var sizes = Sizes;
        var style = BotChatsStylePrefs.Current;
        // The left margin of 10 indents chats under their bot; the first column is a fixed 18 for
        // the connector line.
        var grid = new Grid { ColumnSpacing = 6, Margin = new Thickness(10, 0, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The connector is tinted from the bot's model and row, so all chats of one bot share a
        // colour.
        var botColor = BotChatsLineView.BotTintColor(c.BotModel, c.Bot);
        var line = new BotChatsLineView(c.First, c.Last, false, style, BotChatsLineView.StatusOf(c.Chat),
            botColor, lineX: 5, reach: 10.5, tail: 3);
        // The connector emphasis follows this row's hover and selection, through handlers that
        // live only while the line is loaded.
        BindConnectorEmphasis(row, line);
        grid.Children.Add(line);
        var name = new TextBlock { Text = c.Chat.Title, FontSize = sizes.ChatTitle, TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center, FontWeight = c.Chat.Unread ? FontWeights.Medium : FontWeights.Normal };
        if (c.ShowsPin)
        {
            // A pinned chat wears a subtle leading pin glyph - Unified or PerBot; the
            // glyph is hidden from automation (the spoken name owns it).
            var block = new Grid { ColumnSpacing = 5, VerticalAlignment = VerticalAlignment.Center };
            block.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            block.ColumnDefinitions.Add(new ColumnDefinition());
            var pin = new FontIcon { Glyph = "\uE718", FontSize = 10, Foreground = Res("TextFillColorTertiaryBrush"), VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
            AutomationProperties.SetAccessibilityView(pin, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
            block.Children.Add(pin);
            Grid.SetColumn(name, 1);
            block.Children.Add(name);
            Grid.SetColumn(block, 1);
            grid.Children.Add(block);
        }
        else
        {
            Grid.SetColumn(name, 1);
            grid.Children.Add(name);
        }
        // A null status phrase means the chat is idle, and the right column then shows its
        // last-active time in the secondary brush instead.
        var status = SessionRowWords.StatusWords(c.Chat.Status, c.Chat.Step);
        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        right.Children.Add(new TextBlock { Text = status ?? ListTime.Format(c.Chat.LastActive), FontSize = 10.5 * 1.1,
            Foreground = Res(status != null ? "AccentTextFillColorPrimaryBrush" : "TextFillColorSecondaryBrush") });
        // A 7 dot, one smaller than the bot and room unread dots.
        if (c.Chat.Unread) { right.Children.Add(new Ellipse { Width = 7, Height = 7, Fill = Res("AccentFillColorDefaultBrush") }); }
        Grid.SetColumn(right, 2);
        grid.Children.Add(right);
        // The Unified rail stretches to the row edge, so adjacent rows would read as
        // one continuous bar. A faint hairline closes each non-trailing row's link to
        // the next (bug 002). The hairline (column 1, span 2) starts clear of the
        // Unified rail.
        if (style == BotChatsStyleKind.Rail && !c.Last)
        {
            // Half opacity and bottom alignment keep the hairline faint and on the row's lower
            // edge; spanning columns 1 and 2 keeps it out of the connector column.
            var divider = new Rectangle { Height = 1, Fill = Res("DividerStrokeColorDefaultBrush"), Opacity = 0.5, VerticalAlignment = VerticalAlignment.Bottom, IsHitTestVisible = false };
            Grid.SetColumn(divider, 1);
            Grid.SetColumnSpan(divider, 2);
            grid.Children.Add(divider);
        }
        // A chat that is mid-turn reads as activity in motion - wearing the sanctioned
        // breathing working ring, so it says the same thing it does on a bot row.
        return WorkingRingView.Wrap(grid,
            Taltedex.Core.Settings.WorkingRing.ShowsChatRing(c.Chat, Taltedex.Core.Settings.WorkingRing.IsOn),
            new Thickness(2, 1, 6, 1),
            corner: 4);
    }

    /// <summary>The "+N more" sibling cut (bug 002); hover/focus/selection
    /// emphasises the parent connector segment, never the sibling chats.</summary>
    private static UIElement MoreRow(SidebarMore m, ListViewItem row)
    {
        // Same indent and fixed 18 connector column as a chat row, with no right-hand column.
        var grid = new Grid { ColumnSpacing = 6, Margin = new Thickness(10, 0, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var botColor = BotChatsLineView.BotTintColor(m.BotModel, m.Bot);
        // The line always ends here and always uses the quiet node status, whatever the hidden
        // chats are doing.
        var line = new BotChatsLineView(m.First, true, true, BotChatsStylePrefs.Current,
            BotChatNodeStatus.Quiet, botColor, lineX: 5, reach: 10.5, tail: 3);
        BindConnectorEmphasis(row, line);
        grid.Children.Add(line);
        var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        // The count is shown as "N more" with a caret, both in the accent brush so the row reads
        // as a link.
        label.Children.Add(new TextBlock { Text = $"{m.Count} more", FontSize = 11.935, FontWeight = FontWeights.Medium,
            Foreground = Res("AccentTextFillColorPrimaryBrush") });
        label.Children.Add(new FontIcon { Glyph = "\uE76C", FontSize = 9, Foreground = Res("AccentTextFillColorPrimaryBrush") });
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);
        return grid;
    }

    /// <summary>Hover/selected emphasis for the parent connector. The handlers ride
    /// the line's Loaded/Unloaded pair, so an unloaded row holds no subscription.</summary>
    private static void BindConnectorEmphasis(ListViewItem row, BotChatsLineView line)
    {
        // The hover flag is shared by the closures below, and Update ORs it with the row's
        // selection, so either one keeps the connector emphasised.
        bool hovered = false;
        void Update() => line.SetEmphasized(hovered || row.IsSelected);
        void Entered(object sender, PointerRoutedEventArgs e) { hovered = true; Update(); }
        void Exited(object sender, PointerRoutedEventArgs e) { hovered = false; Update(); }
        long? token = null;
        // Update runs on every load so a reused or re-shown row picks up the current selection at
        // once.
        line.Loaded += (_, _) =>
        {
            row.PointerEntered += Entered;
            row.PointerExited += Exited;
            // The ??= keeps a second Loaded without an Unloaded from registering a second
            // selection callback.
            token ??= row.RegisterPropertyChangedCallback(ListViewItem.IsSelectedProperty, (_, _) => Update());
            Update();
        };
        line.Unloaded += (_, _) =>
        {
            row.PointerEntered -= Entered;
            row.PointerExited -= Exited;
            // The token is cleared after unregistering so the next Loaded registers again.
            if (token is { } t) { row.UnregisterPropertyChangedCallback(ListViewItem.IsSelectedProperty, t); }
            token = null;
        };
    }

    /// <summary>A normal row title (bug 003): selected/unread rows carry a Medium row
    /// title, read and idle a Normal one; a sidebar selection is in-app state, so it
    /// updates immediately rather than waiting for a window-activation notification.</summary>
    private static TextBlock RowName(ListViewItem row, string title, double size, bool unread = false)
    {
        // The title trims with an ellipsis at its column edge and takes the density size passed
        // in.
        var name = new TextBlock { Text = title, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = size };
        long? subscription = null;
        // Weight 500 for an unread or selected row and 400 otherwise, re-read each call so it
        // tracks the row's current IsSelected.
        void SetWeight() => name.FontWeight = new global::Windows.UI.Text.FontWeight { Weight = (ushort)(unread || row.IsSelected ? 500 : 400) };
        // Set once at build so the title shows the right weight even before it is loaded.
        SetWeight();
        name.Loaded += (_, _) =>
        {
            SetWeight();
            // Registered at most once per load cycle; the callback reapplies the weight whenever
            // the row's selection flips.
            subscription ??= row.RegisterPropertyChangedCallback(ListViewItem.IsSelectedProperty, (_, _) => SetWeight());
        };
        name.Unloaded += (_, _) =>
        {
            // Dropping the callback on unload means the row holds no reference to a title that is
            // off screen; the token is cleared so the next load re-registers.
            if (subscription is { } token) { row.UnregisterPropertyChangedCallback(ListViewItem.IsSelectedProperty, token); }
            subscription = null;
        };
        return name;
    }

    /// <summary>The fixed Navigate group (app-home-ia ia.md): a one-line place row,
    /// glyph + title + optional count.</summary>
    private static UIElement PlaceRow(SidebarPlace p, ListViewItem row)
    {
        var sizes = Sizes;
        // Three columns: the glyph at its natural width, the title taking the rest, and the badge
        // or count at its natural width.
        var grid = new Grid { ColumnSpacing = 12, Padding = new Thickness(2, 0, 2, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // 12.6 × 1.1 gives a glyph of 13.86.
        grid.Children.Add(new FontIcon { Glyph = p.Glyph, FontSize = 12.6 * 1.1 });
        // Place titles get selection-driven weight through RowName but are never treated as
        // unread.
        var title = RowName(row, p.Title, sizes.Name);
        Grid.SetColumn(title, 1);
        grid.Children.Add(title);
        // The place's shared badge (Places.BadgeContent, ia.md Need attention); a place
        // without one shows its plain count in a light tone.
        var badge = p.Place.Badge?.Invoke(false)
            ?? new TextBlock { Text = p.Count, FontSize = 11.2 * 1.1, Foreground = Res("TextFillColorTertiaryBrush") };
        Grid.SetColumn(badge, 2);
        grid.Children.Add(badge);
        return grid;
    }

    /// <summary>A create action (bug 037): a quiet row - a glyph and a dim label,
    /// so it never reads as a place, a room, or a nav destination (not tinted accent).</summary>
    private static UIElement ActionRow(string title, string glyph)
    {
        // Glyph and label share one secondary brush so the row stays visually quieter than places
        // and rooms.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Padding = new Thickness(6, 0, 6, 0) };
        row.Children.Add(new FontIcon { Glyph = glyph, FontSize = 13, Foreground = Res("TextFillColorSecondaryBrush") });
        // The label uses the same density name size as place and bot titles, read at build time.
        row.Children.Add(new TextBlock { Text = title, FontSize = Sizes.Name, Foreground = Res("TextFillColorSecondaryBrush") });
        return row;
    }

    /// <summary>
    /// Rail content is centred and stacked; the name caption under a face or glyph appears only
    /// when named is true.
    /// </summary>
    private static UIElement RailView(SidebarItem item, bool named)
    {
        switch (item)
        {
            case SidebarBot b:
                {
                    var stack = new StackPanel { Spacing = 2, Padding = new Thickness(0, 4, 0, 4), HorizontalAlignment = HorizontalAlignment.Center };
                    // Faces in the rail are fixed at 34 and drawn as tiles, which changes the
                    // badge choice in FaceBadgeOf.
                    stack.Children.Add(Face(b.Bot, 34, tile: true));
                    // Captions are capped at 100 wide and trimmed, keeping the narrow rail from
                    // widening.
                    if (named) { stack.Children.Add(new TextBlock { Text = b.Name, FontSize = 11, MaxWidth = 100, TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Center }); }
                    return stack;
                }
            case SidebarRoom room:
                {
                    var stack = new StackPanel { Spacing = 2, Padding = new Thickness(0, 4, 0, 4), HorizontalAlignment = HorizontalAlignment.Center };
                    // Rail rooms ask for the unread corner dot because there is no right-hand
                    // indicator column here.
                    stack.Children.Add(RoomFace(room.Room, 34, unreadMark: true));
                    if (named) { stack.Children.Add(new TextBlock { Text = room.Name, FontSize = 11, MaxWidth = 100, TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Center }); }
                    return stack;
                }
            case SidebarPlace p:
                {
                    var stack = new StackPanel { Spacing = 2, Padding = new Thickness(0, 6, 0, 6), HorizontalAlignment = HorizontalAlignment.Center };
                    // A one-cell grid so the badge, when present, is layered over the glyph.
                    var icon = new Grid();
                    icon.Children.Add(new FontIcon { Glyph = p.Glyph, FontSize = 16 });
                    // The same shared badge in the collapsed rail - a glanceable
                    // overlay, no count digits enter the narrow column.
                    if (p.Place.Badge?.Invoke(true) is FrameworkElement dot)
                    {
                        icon.Children.Add(dot);
                    }
                    stack.Children.Add(icon);
                    if (named) { stack.Children.Add(new TextBlock { Text = p.Title, FontSize = 11, MaxWidth = 100, TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Center }); }
                    return stack;
                }
            case SidebarAction a:
                // Actions show only their glyph in the rail; the title reaches the user through
                // the tooltip and spoken name set in Make.
                return new FontIcon { Glyph = a.Glyph, FontSize = 14, Foreground = Res("TextFillColorSecondaryBrush"), Margin = new Thickness(0, 8, 0, 8) };
            default:
                // Every kind not matched above, the divider included, becomes a short 28-wide
                // hairline centred in the rail.
                return new Rectangle { Height = 1, Width = 28, Margin = new Thickness(0, 6, 0, 6), Fill = Res("DividerStrokeColorDefaultBrush") };
        }
    }
}
