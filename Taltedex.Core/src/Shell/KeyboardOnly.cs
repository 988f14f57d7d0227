// KeyboardOnly.cs — what the keyboard walk's own definition is, as facts both
// halves can share: chat from a sidebar row around the shell back to that
// row, and Tasks from Search forward into the roster.
//
// What a stop IS here is its KEY — the accessibility identifier the walk reads
// the focus as. `tasks.key.*` is the one shape key: a row's own key, which
// differs per task — see `Matches`.

using System;
using System.Collections.Generic;
using System.Linq;

namespace Taltedex.Core.Shell
{
    /// <summary>One thing Tab can put the focus on, named by the identity it carries and
    /// where Mac's identity is decided (the `Swift` line), so a shell's own mark can
    /// point back at the Mac half that set it.</summary>
    public sealed record KeyStop(string Key, string What, string Swift) { }

    /// <summary>
    /// Each string check returns null on a match, or a description of the first mismatch.
    /// </summary>
    public static class KeyboardOnlyWalkProof
    {
        /// <summary>The chat cycle's first stop: a sidebar row.  A trailing `*` in a stop's Key
        /// prefix-matches instead of naming one identity; everything else stays an exact match.</summary>
        public const string SidebarChat = "sidebar.chat";

        /// <summary>The shape key every conversation row carries, whichever kind it is, so the
        /// proof lands on whichever row its last Tab visits.</summary>
        public const string SidebarAny = "sidebar*";

        /// <summary>The chat's own Tab order: the Chat Actions control, the Inspector,
        /// the message box.</summary>
        public const string ChatActions = "MoreButton";
        public const string Inspector = "InspectorToggle";
        public const string Composer = "chat.composer";

        /// <summary>The Tasks cycle: from Search forward into the roster, whose rows carry
        /// keys under the row prefix.</summary>
        public const string TasksSearch = "tasks.search";
        /// <summary>
        /// TasksForward appends "*" to this prefix, so any "tasks.key." row matches whichever task
        /// it is.
        /// </summary>
        public const string TaskRowPrefix = "tasks.key.";

        /// <summary>The shortcut that opens Settings.</summary>
        public const string SettingsKey = "Ctrl+,";

        /// <summary>Whether a stop's key is the one the walk is holding to. A bare key is an
        /// exact match; one ending in `*` is a prefix — needed where the identity is the row's
        /// own data rather than the screen's, so "the row" can be proven without naming one.</summary>
        public static bool Matches(string stopKey, string key) =>
            stopKey.EndsWith('*')
                ? key.StartsWith(stopKey[..^1], StringComparison.Ordinal)
                : key == stopKey;

        /// <summary>Whether the focus came through the stops' Tab order: each `expected`
        /// stop's first visit after the last one came, so a repeated Tab press on one stop
        /// proves that stop once.</summary>
        public static string Order(IReadOnlyList<string> visited, IReadOnlyList<KeyStop> expected)
        {
            // Each stop is searched for only after the previous stop's match. Repeats and unlisted
            // stops in between are skipped. For example, sidebar.chat, MoreButton, MoreButton,
            // InspectorToggle, chat.composer passes ChatForward.
            int from = 0;
            foreach (var stop in expected)
            {
                int at = -1;
                for (int i = from; i < visited.Count; i++)
                    if (Matches(stop.Key, visited[i])) { at = i; break; }
                if (at < 0)
                {
                    // A stop missing after the cursor is looked for earlier as well, to tell "out
                    // of order" from "never reached".
                    bool before = visited.Take(from).Any(v => Matches(stop.Key, v));
                    return $"{stop.What} ({stop.Key}) {(before ? "came before the stop it follows on the Mac" : "was never reached")}; " +
                        $"the focus went: {string.Join(" → ", visited)}";
                }
                // The next stop must come strictly after this one, so one visit can't satisfy two
                // stops that share a key.
                from = at + 1;
            }
            return null;
        }

        /// <summary>That the stop the focus is on has a size on screen: not zero, not negative,
        /// and wholly inside the window, allowing one pixel for rounding.</summary>
        public static string OnScreen(string key, double width, double height, double left, double top, double windowWidth, double windowHeight)
        {
            if (width <= 0 || height <= 0)
                return $"{key} has the focus but no size ({width}×{height})";
            // One pixel of slack either way: in a 1280-wide window, left -0.5 or a right edge at
            // 1281 passes, while left -1.5 fails.
            if (left < -1 || top < -1 || left + width > windowWidth + 1 || top + height > windowHeight + 1)
                return $"{key} has the focus off screen (at {left:0},{top:0} size {width:0}×{height:0} in a {windowWidth:0}×{windowHeight:0} window)";
            return null;
        }

        /// <summary>Whether the focused stop shows its focus: the system draws it, or it is a
        /// text box that carries a border.</summary>
        public static bool DrawsFocus(bool useSystemFocusVisuals, bool isTextBox, double borderThickness) =>
            useSystemFocusVisuals || isTextBox && borderThickness > 0;

        /// <summary>The chat cycle forward: sidebar row, Chat Actions, Inspector, message box.</summary>
        public static readonly KeyStop[] ChatForward =
        {
            new KeyStop(SidebarChat, "a chat's row in the sidebar", "App/Mac/MacSelection.swift `static var focus: Pane = .sidebar`"),
            new KeyStop(ChatActions, "Chat Actions", "App/Chat/ChatViewController.swift `item.accessibilityLabel = … \"Chat Actions\"`"),
            new KeyStop(Inspector, "Inspector", "App/Chat/ChatViewController.swift `item.accessibilityLabel = \"Inspector\"`"),
            new KeyStop(Composer, "the message box", "App/Chat/ChatViewController.swift `/// … bubbles take no keyboard focus here`"),
        };

        /// <summary>The chat cycle backward: Inspector, Chat Actions, back to a sidebar row.</summary>
        public static readonly KeyStop[] ChatBackward =
        {
            new KeyStop(Inspector, "Inspector", "App/Chat/ChatViewController.swift `[makeInspectorButton()] + items`"),
            new KeyStop(ChatActions, "Chat Actions", "App/Chat/ChatViewController.swift `item.accessibilityIdentifier = \"chat.more\"`"),
            new KeyStop(SidebarAny, "back in the sidebar", "App/Mac/MacSelection.swift `enum Pane { case sidebar, list, detail }`"),
        };

        /// <summary>The Tasks cycle forward: Search, then a task's row.</summary>
        public static readonly KeyStop[] TasksForward =
        {
            new KeyStop(TasksSearch, "Search Tasks", "App/Pages/Tasks/TasksViewController.swift `PageBarCapsule.search(on: self, page: \"tasks\", placeholder: \"Search Tasks\"`"),
            new KeyStop(TaskRowPrefix + "*", "a task's row", "App/Pages/Tasks/TasksViewController.swift `walkOrder`: \"the system's focus used to start on it\""),
        };
    }
}
