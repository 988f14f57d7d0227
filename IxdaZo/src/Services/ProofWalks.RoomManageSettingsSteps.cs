/*
 * Holds the per-walk state objects that the ProofWalks UI walks use for the group room, group
 * management, settings and keyboard-navigation passes. Each class gathers the pages, dialogs,
 * lists and callbacks that one walk touches into public fields. Its members read those fields
 * without setting them, so a walk fills them in before it calls the members. Most members are
 * probes that return null or false until the UI reaches a wanted state, and return the thing found
 * once it has. The string reads pass live UI values to the WalkProof checkers. The async members
 * drive the pointer or keyboard and, where input can't be shown to land, reach the same state
 * through the page's automation calls before confirming the end state.
 */
using Taltedex.Core.Groups;
using Taltedex.Core.Settings;
using Taltedex.Core.Shell;
using IxdaZo.Features.Bots;
using IxdaZo.Features.Groups;
using IxdaZo.Features.Settings;
using IxdaZo.Pages;
using IxdaZo.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace IxdaZo.Services;

internal static partial class ProofWalks
{
    /// <summary>
    /// Holds two fixture rooms, the picker's per-row count, the screenshot callback and the shell.
    /// Each probe below returns its page only while its condition holds, and null otherwise.
    /// </summary>
    private sealed class ClosePicker
    {
        public GroupRoomPage quiet;
        public GroupRoomPage launch;
        public int perRow;
        public Func<string, Task> shot;
        public ShellPage shell;

        /// <summary>
        /// Null unless the quiet room shows its empty state with a non-empty name. A shown empty
        /// state whose name is empty still reads as not ready.
        /// </summary>
        internal GroupRoomPage QuietEmptyShown()
        {
            if (!quiet.EmptyShown || quiet.EmptyName.Length <= 0)
            {
                return null;
            }

            return quiet;
        }

        /// <summary>
        /// Null until the launch room lists at least one typing entry.
        /// </summary>
        internal GroupRoomPage LaunchTyping()
        {
            if (launch.ShownTyping.Count <= 0)
            {
                return null;
            }

            return launch;
        }

        // A roster padded to the picker's per-row count with `none` so positions stay comparable.
        internal List<T> PadToRow<T>(IReadOnlyList<T> seen, T none)
        {
            // Yields exactly perRow items: seen's items in order, with `none` in the gaps. For
            // example, perRow 3, seen [a] and none x give [a, x, x], while five seen items give
            // only the first three. A perRow of 0 gives an empty list.
            return Enumerable.Range(0, perRow).Select<int, T>(delegate (int i)
    {
        if (i >= seen.Count)
        {
            return none;
        }

        return seen[i];
    }).ToList();
        }

        // Clicking the menu item opens the Activity sheet; if the pointer can't reach it,
        // the sheet is opened the way the item does.
        internal async Task OpenActivity(GroupRoomPage page, bool shootMenu)
        {
            // Any InvalidOperationException or TimeoutException raised from here through the menu
            // click goes to the catch below.
            var button = ProofWalks.Need(page, "room.more");
            try
            {
                ProofWalks.Mouse.Click(button);
                // The menu item is found by its "Activity" label, with a limit of ten passed to
                // the wait.
                var menu = await ProofWalks.Until(delegate
                {
                    return ProofWalks.MenuItem("Activity");
                }, "Activity in the room's ⋯", 10);
                if (shootMenu)
                {
                    // Pauses 400 ms after the item appears so the "group-room-menu" shot is taken
                    // once the menu has had time to draw.
                    await Task.Delay(400);
                    await this.shot("group-room-menu");
                }

                ProofWalks.Mouse.Click(menu);
                AppLog.Note("automation", "walk group-room-activity: ⋯ › Activity clicked by pointer");
            }
            catch (Exception e) when (e is InvalidOperationException || e is TimeoutException)
            {
                // With shootMenu set, the error is rethrown, so a run that needs the menu
                // screenshot fails instead of falling back. Without it, the menu is closed and
                // Activity is opened through AutomationActivity.
                if (shootMenu)
                {
                    throw;
                }

                AppLog.Note("automation", "walk group-room-activity: ⋯ › Activity wasn't clicked (" + e.Message + "); opening it as it does");
                page.CloseMore();
                page.AutomationActivity();
            }
            // Even after a pointer click, the sheet gets up to ten seconds, checked every 100 ms,
            // to appear. If it still hasn't, it is opened the same way as in the catch, which
            // covers a click that landed but opened nothing.
            var openBy = DateTime.UtcNow.AddSeconds(10);
            while (GroupActivityDialog.Current == null && DateTime.UtcNow < openBy)
            {
                await Task.Delay(100);
            }
            if (GroupActivityDialog.Current == null)
            {
                AppLog.Note("automation", "walk group-room-activity: the click didn't open Activity; opening it as the item does");
                page.CloseMore();
                page.AutomationActivity();
            }
            // This last wait is given the live dialog, which stays null until the sheet exists.
            await ProofWalks.Until(delegate
    {
        return GroupActivityDialog.Current;
    }, "the Activity sheet", 10);
        }

        // Esc closes Activity; if the keyboard doesn't prove it, Activity is closed as Esc does.
        internal async Task CloseActivity()
        {
            // Key 27 is the Esc virtual-key code. The second delegate is the proof, true once no
            // Activity dialog is current. A false result, whether the key wasn't sent or its
            // effect wasn't proven, falls back to GroupActivityDialog.Close.
            if (!(await ProofWalks.KeysAsync(delegate
                {
                    return ProofWalks.Keys.Press(27);
                },
                    delegate { return GroupActivityDialog.Current == null; },
                    "Esc on Activity")))
            {
                AppLog.Note("automation", "walk group-room-activity: Esc unproven by keyboard; closing Activity as Esc does");
                GroupActivityDialog.Close();
            }
            // Yields the shell only once the dialog is gone, so this wait covers both the keyboard
            // path and the Close path.
            await ProofWalks.Until<ShellPage>(delegate
            {
                if (GroupActivityDialog.Current != null)
                {
                    return null;
                }
                return this.shell;
            }, "the Activity sheet to close", 10);
        }
    }

    /// <summary>
    /// Tracks one walk's group-management dialogs: sheet is the first info dialog, picker the group
    /// picker, page the settings dialog and before an info dialog already seen. The probes use
    /// these to tell a newly opened dialog from the earlier ones.
    /// </summary>
    private sealed class ManageFollow
    {
        public ContentDialog sheet;
        public ContentDialog picker;
        public ContentDialog page;
        public ContentDialog before;
        public ShellPage shell;

        internal FrameworkElement InfoName()
        {
            return ProofWalks.FindIn(this.sheet, "group-info.name");
        }

        internal FrameworkElement PickerBot()
        {
            return ProofWalks.FindIn(this.picker, "group-picker.bot.ivy");
        }

        internal ContentDialog NewInfoDialog()
        {
            // GroupManageFeature.InfoDialog is one shared slot. This returns it only when it is
            // loaded and isn't the recorded sheet, so it detects a fresh info dialog taking the
            // sheet's place.
            var dialog = GroupManageFeature.InfoDialog;
            if (dialog == null || !dialog.IsLoaded || (dialog == this.sheet))
            {
                return null;
            }
            return dialog;
        }

        internal FrameworkElement SettingsName()
        {
            return ProofWalks.FindIn(this.page, "group-settings.name");
        }

        // The walk's "the fields and their buttons" read: the dialog's Title
        // header, the intro, the name box and every action as the dialog stands.
        internal string NamePhotoRead(bool hasPhoto)
        {
            // Title is used only if it is a string; a non-string header reads as null. A missing
            // intro block or name box also reads as null.
            var headerText = this.page.Title as string;
            var introBlock = ProofWalks.FindIn(this.page, "group-settings.intro") as TextBlock;
            var nameBox = ProofWalks.FindIn(this.page, "group-settings.name") as TextBox;
            string introText;
            if (introBlock == null)
            {
                introText = null;
            }
            else
            {
                introText = introBlock.Text;
            }
            string nameText;
            if (nameBox == null)
            {
                nameText = null;
            }
            else
            {
                nameText = nameBox.Text;
            }
            var photo = hasPhoto;
            var actions = new List<string>();
            // Only shown Buttons whose automation id starts with "group-settings." are read, in
            // the order Shown yields them. A button whose Content isn't a string is recorded as an
            // empty label.
            actions.AddRange(ProofWalks.Shown(this.page).OfType<Button>().Where(delegate (Button b)
    {
        return ProofWalks.Id(b).StartsWith("group-settings.", StringComparison.Ordinal);
    }).Select<Button, string>(delegate (Button b)
    {
        return (b.Content as string) ?? "";
    }));
            // The checker also receives IsPrimaryButtonEnabled, together with hasPhoto passed
            // through unchanged.
            return GroupManageWalkProof.NamePhoto(headerText, introText, nameText, photo, actions, this.page.IsPrimaryButtonEnabled);
        }

        internal FrameworkElement RemovePhoto()
        {
            return ProofWalks.FindIn(this.page, "group-settings.remove-photo");
        }

        internal FrameworkElement PhotoPreview()
        {
            // The preview counts only once one of its shown descendants is an Ellipse filled by an
            // ImageBrush. A preview whose ellipse has any other fill still returns null.
            var preview = ProofWalks.FindIn(this.page, "group-settings.photo");
            if (preview == null || !ProofWalks.Shown(preview).OfType<Ellipse>().Any<Ellipse>(delegate (Ellipse e)
            {
                return e.Fill is ImageBrush;
            }))
            {
                return null;
            }

            return preview;
        }

        internal ContentDialog PhotoRemoved()
        {
            // Returns the settings dialog once its remove-photo element can no longer be found,
            // and null while it is still there.
            if (!(ProofWalks.FindIn(this.page, "group-settings.remove-photo") == null))
            {
                return null;
            }

            return this.page;
        }

        internal ContentDialog NextInfoDialog()
        {
            var dialog = GroupManageFeature.InfoDialog;
            // Works like NewInfoDialog but also skips before, so a third info dialog can be told
            // apart from both earlier ones.
            if (dialog == null || !dialog.IsLoaded || (dialog == this.sheet) || (dialog == this.before))
            {
                return null;
            }
            return dialog;
        }

        // The info dialog left the stack.
        internal ShellPage InfoClosed()
        {
            if (!(GroupManageFeature.InfoDialog == null))
            {
                return null;
            }

            return this.shell;
        }
    }

    /// <summary>
    /// Carries one settings walk: the Settings window and page, the screenshot callback, the shell,
    /// the expected row sizes, and the sidebar state that successive reads compare against. That
    /// state covers the start layout, the shown places, the added place, the expected order after
    /// adding, and the moved layout.
    /// </summary>
    private sealed class SettingsPass
    {
        public SettingsWindow window;
        public SettingsPage page;
        public Func<string, Task> shot;
        public ShellPage shell;
        public global::Taltedex.Core.Settings.DensitySizes.SidebarSizes sidebarSizes;
        public global::Taltedex.Core.Settings.DensitySizes.SessionSizes sessionSizes;
        public List<string> shown;
        // The sidebar-layout walk's start layout.
        public SidebarLayout start;
        public List<PlaceInfo> infos;
        public PlaceInfo @add;
        public List<string> added;
        public ListViewItem item;
        public SidebarLayout moved;
        public int lines;
        public Func<ToggleSwitch, bool> addedSwitchMatch;
        public Func<ListViewItem, bool> addedItemMatch;

        internal SettingsPage LoadedPage()
        {
            // Null until the window has a page and that page has loaded. The page is read once
            // into a local so both checks see the same object.
            var captured = this.window.Page;
            if ((captured == null) || !captured.IsLoaded)
            {
                return null;
            }

            return captured;
        }

        internal DependencyObject WindowContent()
        {
            return this.window.Content;
        }

        // The Appearance page, once it's the one showing.
        internal SettingsPage AppearanceShown()
        {
            // Compares against the Appearance category's title, whereas SidebarShown below
            // compares against a literal "Sidebar".
            if (!(this.page.PageTitle == SettingsCategories.Title(SettingsCategory.Appearance)))
            {
                return null;
            }

            return this.page;
        }

        internal FrameworkElement ChatBubblesRow()
        {
            return ProofWalks.FindIn(this.WindowContent(), "settings.chat-bubbles-row");
        }

        internal Task ShootPages()
        {
            return this.shot.Invoke("appearance-pages");
        }

        // The page's corner slider and tint switch.
        internal Slider CornerSlider()
        {
            // Searches only the shown elements under the window's content, matching by automation
            // id. FirstOrDefault returns null while the control isn't shown, so this also works as
            // a probe; TintSwitch below works the same way.
            return ProofWalks.Shown(this.WindowContent()).OfType<Slider>().FirstOrDefault<Slider>(delegate (Slider s)
                {
                    return (ProofWalks.Id(s) == "theme.bubbleCorners");
                });
        }

        internal ToggleSwitch TintSwitch()
        {
            return ProofWalks.Shown(this.WindowContent()).OfType<ToggleSwitch>().FirstOrDefault<ToggleSwitch>(delegate (ToggleSwitch t)
                {
                    return (ProofWalks.Id(t) == "theme.tintedBubbles");
                });
        }

        internal Task ShootChatBubbles()
        {
            return this.shot.Invoke("appearance-chat-bubbles");
        }

        internal Task ShootChatBubblesDesktop()
        {
            return this.shot.Invoke("appearance-chat-bubbles-desktop");
        }

        internal ToggleButton DensityButton()
        {
            return ProofWalks.Shown(this.WindowContent()).OfType<ToggleButton>().FirstOrDefault<ToggleButton>(delegate (ToggleButton b)
                {
                    // The id is built from the raw name of the Compact density, so this finds the
                    // Compact toggle among the density buttons.
                    return (ProofWalks.Id(b) == ("theme.density." + ListDensities.Raw(ListDensity.Compact)));
                });
        }

        // The density pass's measured read of the sidebar rows.
        internal string SidebarRowsRead()
        {
            // Measures the shell's sidebar rows against sidebarSizes, so that field must be set
            // before this is read.
            return AppearanceWalkProof.SidebarRowsAt(ProofWalks.SidebarRows(this.shell), this.sidebarSizes);
        }

        internal WalkFacts SessionsOpen()
        {
            var facts = this.shell.WalkState();
            // Returns the facts only while the open pane is a place whose id is "sessions". A null
            // WalkState also yields null.
            if ((facts == null) || !(facts.Pane == OpenPane.Place) || !(facts.PlaceId == "sessions"))
            {
                return null;
            }

            return facts;
        }

        internal string SessionRowsRead()
        {
            return AppearanceWalkProof.SessionRowsAt(ProofWalks.SessionRows(), this.sessionSizes);
        }

        // The Sidebar page, once it's the one showing.
        internal SettingsPage SidebarShown()
        {
            if (!(this.page.PageTitle == "Sidebar"))
            {
                return null;
            }

            return this.page;
        }

        internal string SidebarPageRead()
        {
            // Passes the shown places and whether the start layout is the default one, as judged
            // against infos.
            return ProofWalks.SidebarPageReads(this.WindowContent(), this.shown, this.start.IsDefault(this.infos));
        }

        internal Task ShootSidebarPage()
        {
            return this.shot.Invoke("appearance-sidebar-page");
        }

        // The added place's switch, while it's still off.
        internal ToggleSwitch AddedSwitch()
        {
            // The match delegate is built from IsAddedSwitchOff once and cached in
            // addedSwitchMatch. The switch stops matching as soon as it is turned on, so after the
            // toggle this returns null.
            return ProofWalks.Shown(this.WindowContent()).OfType<ToggleSwitch>().FirstOrDefault<ToggleSwitch>(this.addedSwitchMatch ?? (this.addedSwitchMatch = IsAddedSwitchOff));
        }

        internal bool IsAddedSwitchOff(ToggleSwitch t)
        {
            // Matches the sidebar row automation id built from the added place's id, so `add` must
            // be set before this runs.
            return ((ProofWalks.Id(t) == Taltedex.Core.Shell.SidebarPage.RowAutomationId(this.@add.Id)) && !t.IsOn);
        }

        internal string AddedRead()
        {
            // Reloads the layout from SidebarDisk, so the check sees what was saved rather than
            // only what the page shows.
            return AppearanceWalkProof.Added(this.shown, SidebarLayout.Load(ProofWalks.SidebarDisk).Shown(this.infos), this.@add.Id);
        }

        internal string AddedOrder()
        {
            // Compares the shell's live sidebar order with added, the expected list once the place
            // is turned on.
            return WalkProof.Order(ProofWalks.SidebarPlaces(this.shell), this.added, "the sidebar's places");
        }

        internal ListViewItem AddedItem()
        {
            // Uses the same caching as AddedSwitch: finds the ListViewItem whose Tag string equals
            // the added place's id.
            return ProofWalks.Shown(this.WindowContent()).OfType<ListViewItem>().FirstOrDefault<ListViewItem>(this.addedItemMatch ?? (this.addedItemMatch = IsAddedItem));
        }

        internal bool IsAddedItem(ListViewItem i)
        {
            return (i.Tag as string == this.@add.Id);
        }

        internal MenuFlyoutItem MoveUpItem()
        {
            // The Move Up item is looked up in the XamlRoot of item, so item must already hold the
            // added row.
            return ProofWalks.MenuItemIn(this.item.XamlRoot, "Move Up");
        }

        internal string MovedUpRead()
        {
            // Reads the saved layout like AddedRead, but checks it against added for a one-step
            // move up of the added place.
            return AppearanceWalkProof.MovedUp(this.added, SidebarLayout.Load(ProofWalks.SidebarDisk).Shown(this.infos), this.@add.Id);
        }

        internal string MovedOrder()
        {
            // The expected order is the moved layout's shown places.
            return WalkProof.Order(ProofWalks.SidebarPlaces(this.shell), this.moved.Shown(this.infos), "the sidebar's places after Move Up");
        }

        internal string MovedPageRead()
        {
            // Uses moved both for the expected places and for whether the page should read as the
            // default layout.
            return ProofWalks.SidebarPageReads(this.WindowContent(), this.moved.Shown(this.infos), this.moved.IsDefault(this.infos));
        }

        internal Task ShootSidebarMoved()
        {
            return this.shot.Invoke("appearance-sidebar-moved");
        }

        // Use Default Tabs.
        internal FrameworkElement DefaultTabsItem()
        {
            return ProofWalks.FindIn(this.WindowContent(), "tab-order.default");
        }

        internal string DefaultsRestored()
        {
            // Returns null when the saved layout is back to the default and a message otherwise;
            // here null means the check passed.
            if (!SidebarLayout.Load(ProofWalks.SidebarDisk).IsDefault(this.infos))
            {
                return "Use Default Tabs left the places changed";
            }

            return null;
        }

        internal string UseDefaultRead()
        {
            // The first argument is always true; the second is whether the Use Default Tabs item
            // is still found in the window.
            return AppearanceWalkProof.UseDefaultShown(true, ProofWalks.FindIn(this.WindowContent(), "tab-order.default") != null);
        }

        // The skill rows' one-liner rule's read: (text, line count, over the cap).
        internal string SkillRowsRead()
        {
            var skillRows = ProofWalks.SkillRows();
            // The skill rows are checked against this.lines as the line cap, so the field must
            // hold it first.
            return AppearanceWalkProof.SkillRowsOneLine(skillRows, AppearanceWalkProof.StandInSkills, this.lines);
        }
    }

    /// <summary>
    /// Holds the group room, the lists hub and the room's composer TextBox for the mentions walk.
    /// Every typing and clearing helper acts on that one box.
    /// </summary>
    private sealed class PickerShot
    {
        public GroupRoomPage page;
        public ListsHub hub;
        public TextBox box;

        internal FrameworkElement Composer()
        {
            return ProofWalks.FindIn(this.page, "chat.composer");
        }

        internal GroupRoomPage MentionsShown()
        {
            if (!this.page.MentionsOpen)
            {
                return null;
            }

            return this.page;
        }

        internal GroupRoomPage MentionRowsShown()
        {
            // Needs the @ list open with at least one row; an open but empty list still reads as
            // not ready.
            if (!this.page.MentionsOpen || (this.page.MentionRows.Count <= 0))
            {
                return null;
            }

            return this.page;
        }

        // The fixture group's activity as (kind, member) pairs, from its last removal onward.
        internal List<ValueTuple<GroupActivityKind, string>> ActivityTail()
        {
            // Reads the activity of the group with id "id:rfixture-launch" from the hub.
            var events = this.hub.Groups.Activity("id:rfixture-launch");
            var all = events.Select((GroupActivityEvent a) => new ValueTuple<GroupActivityKind, string>(a.Kind, a.Member)).ToList();
            // The tail starts at the last Queued event, inclusive. For example, [Joined, Queued,
            // Left, Queued, Joined] gives index 3 and so [Queued, Joined]. With no Queued event,
            // FindLastIndex returns -1, Math.Max turns that into 0, and the whole list is
            // returned.
            var after = all.FindLastIndex((ValueTuple<GroupActivityKind, string> a) => a.Item1 == GroupActivityKind.Queued);
            return all.Skip(Math.Max(0, after)).ToList();
        }

        // Type `words` into the room's box by keyboard; if the keys didn't all land, the rest
        // is typed in at the box's end.
        // `expected` is what the box must read once `words` has landed, when that isn't simply
        // the old text plus `words`.
        internal async Task TypeAsync(string words, string expected = null)
        {
            // The target is fixed before any key is sent, so later changes to the box can't shift
            // it.
            var want = expected ?? (this.box.Text + words);
            this.box.Focus(FocusState.Keyboard);
            // The caret goes to the end so the typed keys append to the text instead of landing
            // mid-text.
            this.box.SelectionStart = this.box.Text.Length;
            // The fallback runs only when the keys weren't proven, the box is still short of want,
            // and its text is a prefix of want. A box that diverged from want gets no fallback and
            // fails the check below.
            if (!(await ProofWalks.KeysAsync(delegate
            {
                return ProofWalks.Keys.Type(words);
            }, delegate
            {
                return this.box.Text == want;
            }, "typing")) && (this.box.Text != want) && want.StartsWith(this.box.Text, StringComparison.Ordinal))
            {
                // Types only the missing tail. For example, with box "Hi " and words "@Re", want
                // is "Hi @Re"; if only "@" landed, the box reads "Hi @" and "Re" is typed.
                this.page.AutomationType(want[this.box.Text.Length..]);
            }
            // Whichever path ran, the box must now equal want exactly, or the walk stops with both
            // texts in the message.
            if (this.box.Text != want)
            {
                throw new InvalidOperationException("the box reads \"" + this.box.Text + "\", not \"" + want + "\"");
            }
        }

        // Clear the box and wait for both it and the @ list to be empty.
        internal async Task ClearAsync()
        {
            // Text is set directly rather than typed. The wait then also needs the @ list closed,
            // not just the text gone.
            this.box.Text = "";
            await ProofWalks.Until(delegate
            {
                if (this.box.Text.Length != 0 || this.page.MentionsOpen)
                {
                    return null;
                }
                return this.page;
            }, "the box and the @ list to clear", 10);
        }

        internal async Task PickedAsync(string how)
        {
            var by = DateTime.UtcNow.AddSeconds(10);
            // AfterPick returns null when the box text, caret and list state look right after a
            // pick. This polls every 100 ms for up to ten seconds.
            while (GroupMentionsWalkProof.AfterPick(this.box.Text, this.page.ComposerCaret, this.page.MentionsOpen) != null &&
                   DateTime.UtcNow < by)
            {
                await Task.Delay(100);
            }
            // The check is made once more after the loop, so a timeout throws with the latest
            // reason prefixed by how.
            var why = GroupMentionsWalkProof.AfterPick(this.box.Text, this.page.ComposerCaret, this.page.MentionsOpen);
            if (why != null)
            {
                throw new InvalidOperationException(how + ": " + why);
            }
            AppLog.Note("automation", "walk group-mentions: " + how + " picked Research");
        }
    }

    /// <summary>
    /// Holds the hub, the shell, the room and its composer box for the unread and composer checks
    /// on the launch fixture group.
    /// </summary>
    private sealed class ExtraRows
    {
        public ListsHub hub;
        public ShellPage shell;
        public GroupRoomPage page;
        public TextBox box;

        internal GroupRowModel LaunchRow()
        {
            // Null when the hub lists no group with id "id:rfixture-launch". Both unread probes
            // treat that as not ready.
            return this.hub.Groups.Rows().FirstOrDefault<GroupRowModel>(delegate (GroupRowModel r) { return r.Id == "id:rfixture-launch"; });
        }

        internal ShellPage RoomClosed()
        {
            if (!(GroupRoomPage.Current == null))
            {
                return null;
            }

            return this.shell;
        }

        internal ShellPage LaunchUnread()
        {
            var row = this.LaunchRow();
            if ((row == null) || !row.Unread)
            {
                return null;
            }

            return this.shell;
        }

        internal GroupRoomPage LaunchRead()
        {
            var row = this.LaunchRow();
            if ((row == null) || row.Unread)
            {
                return null;
            }

            return this.page;
        }

        internal FrameworkElement Composer()
        {
            return ProofWalks.FindIn(this.page, "chat.composer");
        }

        internal bool QuestionTyped()
        {
            // Requires an exact, case-sensitive match of the whole box text.
            return (this.box.Text == "Who has the release notes this week?");
        }

        internal bool BoxEmpty()
        {
            return (this.box.Text.Length == 0);
        }
    }

    /// <summary>
    /// Holds the state of the keyboard-navigation walk: the sidebar pane and target bot, the chat
    /// page with its transcript, row count and box, the Settings window, and the XamlRoot whose
    /// focus is read.
    /// </summary>
    private sealed class Navigation
    {
        public FrameworkElement pane;
        public SidebarBot bot;
        public ChatPage chat;
        public ListView transcript;
        public int rows;
        public TextBox box;
        public SettingsWindow window;
        public UIElement content;
        public ShellPage shell;
        public XamlRoot xamlRoot;

        internal ListViewItem FirstBotItem()
        {
            // The ActualWidth > 0 test skips bot items that are in the tree but have no laid-out
            // width.
            return ProofWalks.Descendants(this.pane).OfType<ListViewItem>().FirstOrDefault<ListViewItem>(delegate (ListViewItem i)
                {
                    return (i.Tag is SidebarBot) && (i.ActualWidth > 0d);
                });
        }

        internal bool IsSidebarItem(string k)
        {
            // True only for a key with the "sidebar." prefix while the focused element is itself a
            // ListViewItem.
            return (k.StartsWith("sidebar.", StringComparison.Ordinal) && this.Focused() is ListViewItem);
        }

        internal bool IsBotItem(ListViewItem i)
        {
            // Matches by bot id rather than by reference, so a different SidebarBot object for the
            // same bot still matches.
            return (i.Tag is SidebarBot bot) && (bot.Bot.Id == this.bot.Bot.Id);
        }

        internal Button SendEnabled()
        {
            // Null while the send button is missing or disabled, so this can be polled until the
            // message can be sent.
            var button = ProofWalks.FindIn(this.chat, "chat.send") as Button;
            if ((button == null) || !button.IsEnabled)
            {
                return null;
            }

            return button;
        }

        internal string SendOutcome()
        {
            // Returns "sent" when the transcript has more than rows items and the box is empty. It
            // returns "refused" when a send-failure element is shown and the box still holds the
            // text. For example, with rows 4, five items and an empty box, the result is "sent";
            // anything else gives null.
            if ((this.transcript.Items.Count <= this.rows) || (this.box.Text.Length != 0))
            {
                if (!((ProofWalks.FindIn(this.chat, "chat.sendFailure") != null) && (this.box.Text == "Sent from the keyboard alone")))
                {
                    return null;
                }

                return "refused";
            }

            return "sent";
        }

        internal UIElement WindowContent()
        {
            return this.window.Content;
        }

        internal FrameworkElement SearchBox()
        {
            return ProofWalks.FindIn(this.content, "settings.search");
        }

        internal ShellPage SettingsClosed()
        {
            if (SettingsWindow.OpenCount != 0)
            {
                return null;
            }

            return this.shell;
        }

        internal WalkFacts TasksOpen()
        {
            var walk = this.shell.WalkState();
            if ((walk == null) || !(walk.Pane == OpenPane.Place) || !(walk.PlaceId == "tasks"))
            {
                return null;
            }

            return walk;
        }

        // Where the keys are: whatever is focused now.
        internal DependencyObject Focused()
        {
            // Focus is read for xamlRoot, so that field must be set. A focused object that isn't a
            // DependencyObject reads as null.
            return FocusManager.GetFocusedElement(this.xamlRoot) as DependencyObject;
        }

        // One navigation key from wherever the focus stands now, read back before the next one is sent.
        internal async Task MoveAsync(FocusNavigationDirection direction, List<string> went, List<string> found)
        {
            var before = Focused();
            var moved = false;
            try
            {
                // The search is limited to the root's content. If the options throw
                // ArgumentException, the move is retried without them.
                moved = FocusManager.TryMoveFocus(direction, new FindNextElementOptions
                {
                    SearchRoot = this.xamlRoot.Content
                });
            }
            catch (ArgumentException)
            {
                moved = FocusManager.TryMoveFocus(direction);
            }
            // Waits 120 ms before focus is read back, so the result of this key is seen before the
            // next one is sent.
            await Task.Delay(120);
            var after = Focused();
            // A move that reports failure, leaves no focus, or keeps the same element counts as
            // trapped. The message lists the path so far.
            if (!moved || (after == null) || (after == before))
            {
                throw new InvalidOperationException(direction + " from " + ProofWalks.FocusKey(before) + " went nowhere (trapped); the focus went: " + string.Join(" → ", went));
            }
            // Records where focus landed, via Reach, which is also given found.
            went.Add(ProofWalks.Reach(after, found));
        }

        // One navigation key into `direction` until `reached` says the focus is where the last
        // key moved it to.
        internal async Task MoveUntilAsync(FocusNavigationDirection direction, Func<string, bool> reached, List<string> went, List<string> found, string what)
        {
            // Tries at most KeyMoves keys and tests only the newest entry in went after each one;
            // MoveAsync can throw sooner on a trap.
            for (var i = 0; i < KeyMoves; i++)
            {
                await this.MoveAsync(direction, went, found);
                if (reached(went[^1]))
                {
                    return;
                }
            }
            // Reached only when every move succeeded but none satisfied reached; the message gives
            // the count, the direction, the target and the path.
            throw new InvalidOperationException(KeyMoves + " " + direction + " moves never reached " + what + "; the focus went: " + string.Join(" → ", went));
        }
    }
}
