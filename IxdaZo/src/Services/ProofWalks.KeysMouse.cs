using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IxdaZo.Pages;
using Taltedex.Core.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Services;

/// <summary>
/// The scripted experimental surfaces of the fixture-prove walk. It is fixture-prove code the ordinary app never reaches,
/// and it asks no operator anything.
/// </summary>
internal static partial class ProofWalks
{
    private sealed partial record RestWrite;

    /// <summary>The keystrokes the app's own code handles that the walk posts.</summary>
    private static class Keys
    {
        public const ushort Enter = 0x0D, Space = 0x20, Escape = 0x1B, Down = 0x28, Right = 0x27, Slash = 0xBF, Shift = 0x10, Control = 0x11, Menu = 0x12;
        public const ushort A = 0x41, F = 0x46, G = 0x47, H = 0x48, I = 0x49, K = 0x4B, N = 0x4E, S = 0x53, W = 0x57, X = 0x58, F3 = 0x72, F10 = 0x79;
        private const uint Extended = 1, KeyUp = 2, Unicode = 4;

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern uint SendInput(uint count, Input[] inputs, int size);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern nint GetForegroundWindow();
        public static nint Handle => WinRT.Interop.WindowNative.GetWindowHandle(App.Window);
        public static bool InFront() => GetForegroundWindow() == Handle;

        /// <summary>Brings the window forward the way a person would, so a key lands on the window it was meant for.</summary>
        public static void Front()
        {
            // In an app-only run the window is never activated.
            if (InFront() || Automation.AppOnly) return;
            App.Window?.Activate();
        }

        /// <summary>True only while the input would go to the window the person is reading, and only while nothing is asking a
        /// question the walk could answer.</summary>
        public static bool Eligible(Window? target)
        {
            target ??= App.Window;
            if (target?.Content is not FrameworkElement view || view.XamlRoot is not XamlRoot root) return false;
            if (ShellPage.Current is not { IsLoaded: true } || AppState.Client is not { } client) return false;
            if (!Automation.Enabled || !(Automation.AppOnly || Automation.Desktop is not null) || !Automation.FixtureAddress((client.Session.Address).ToString())) return false;
            if (client.Questions.Waiting().Count > 0) return false;

            // Open popups sit outside the window's content tree, so they are gathered separately.
            // Every shown element must pass SafeControl, not just the focused one, so a password
            // box or dialog anywhere refuses the input.
            var everything = Shown(view).Concat(VisualTreeHelper.GetOpenPopupsForXamlRoot(root).Where(p => p.IsOpen && p.Child is not null).SelectMany(p => Shown(p.Child))).ToList();
            if (everything.Any(e => !DesktopProof.SafeControl(Id(e), e is PasswordBox, e is ContentDialog))) return false;

            // This walks from the focused element up to the root. Any WebView2 ancestor means keys
            // would land in web content, not in the app's own controls.
            for (DependencyObject? f = FocusManager.GetFocusedElement(root) as DependencyObject; f is not null; f = VisualTreeHelper.GetParent(f))
                if (f is WebView2) return false;
            // The foreground window is compared last, after the tree and popup scans.
            return GetForegroundWindow() == WinRT.Interop.WindowNative.GetWindowHandle(target);
        }

        /// <summary>
        /// Type 1 is a keyboard input. On the unicode path the virtual key stays 0 and the
        /// character travels in the scan field, which is why Type passes each char as the scan
        /// code.
        /// </summary>
        private static Input Key(ushort vk, uint flags, ushort scan = 0) => new() { Type = 1, U = new Union { Key = new KeybdInput { Vk = vk, Scan = scan, Flags = flags } } };

        /// <summary>One mouse button edge. The aim is the SetCursorPos the driver already placed, so these carry no coordinates of their own — they are bare
        /// inputs, and the eligibility check decides whether they may go at all.</summary>
        public static Input MouseButton(uint flags) => new() { Type = 0, U = new Union { Mouse = new MouseInput { Flags = flags } } };

        /// <summary>
        /// SendInput reports how many inputs it inserted, so anything short of the whole batch
        /// counts as failure. Eligibility is checked right before each batch, so a window change
        /// between calls refuses the next batch, not just the first.
        /// </summary>
        public static bool Send(Input[] inputs, Window? target = null) => Eligible(target)
            && SendInput((uint)inputs.Length, inputs, System.Runtime.InteropServices.Marshal.SizeOf<Input>()) == (uint)inputs.Length;

        /// <summary>Types text through the unicode path, which reaches a field without keyboard-layout assumptions.</summary>
        public static bool Type(string text) => Send(text.SelectMany(c => new[] { Key(0, Unicode, c), Key(0, Unicode | KeyUp, c) }).ToArray());

        public static bool Press(ushort vk, bool ctrl = false, bool alt = false, bool shift = false, Window? target = null)
        {
            var inputs = new List<Input>();
            uint extended = vk >= 0x21 && vk <= KeyMoves ? Extended : 0;
            // Modifiers go down in the order ctrl, shift, alt and come up in reverse, so the chord
            // unwinds the way a person's would. Everything goes out in one Send, so a refusal
            // sends nothing and leaves no modifier held.
            if (ctrl) inputs.Add(Key(Control, 0));
            if (shift) inputs.Add(Key(Shift, 0));
            if (alt) inputs.Add(Key(Menu, 0));
            inputs.Add(Key(vk, extended));
            inputs.Add(Key(vk, extended | KeyUp));
            if (alt) inputs.Add(Key(Menu, KeyUp));
            if (shift) inputs.Add(Key(Shift, KeyUp));
            if (ctrl) inputs.Add(Key(Control, KeyUp));
            return Send(inputs.ToArray(), target);
        }

        public struct Input
        {
            public uint Type;
            public Union U;
        }

        public struct KeybdInput
        {
            public ushort Vk;
            public ushort Scan;
            public uint Flags;
            public uint Time;
            public nint Extra;
        }

        public struct MouseInput
        {
            public int Dx;
            public int Dy;
            public uint Data;
            public uint Flags;
            public uint Time;
            public nint Extra;
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
        public struct Union
        {
            [System.Runtime.InteropServices.FieldOffset(0)] public MouseInput Mouse;
            [System.Runtime.InteropServices.FieldOffset(0)] public KeybdInput Key;
        }
    }

    /// <summary>The pointer, for the walk's own pointer moves. The cursor is placed with SetCursorPos and the button goes out through the keyboard's
    /// SendInput path, so it passes through every check the keyboard does. The aim is judged by the top-level window under it, its owners and its
    /// process, so the walk refuses to click into a surface it cannot reach.</summary>
    private static class Mouse
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool ClientToScreen(nint hwnd, ref Point point);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool SetCursorPos(int x, int y);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern nint WindowFromPoint(Point point);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern nint GetAncestor(nint hwnd, uint flags);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern nint GetWindow(nint hwnd, uint command);
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongW")] private static extern int GetWindowLong(nint hwnd, int index);

        private const uint LeftDown = 0x0002, LeftUp = 0x0004;
        private const int VirtualLeft = 76, VirtualTop = 77, VirtualWidth = 78, VirtualHeight = 79, StyleIndex = -16;
        private const uint RootAncestor = 2, Owner = 4; // GA_ROOT, GW_OWNER

        private static global::Taltedex.Core.Shell.AimTarget Target(nint window)
        {
            // The process id is what the judgement compares with Environment.ProcessId.
            GetWindowThreadProcessId(window, out uint processId);
            var owners = new List<long>();
            // Owners only — a sibling is not cover over this window.
            for (nint owner = GetWindow(window, Owner); owner != nint.Zero && owners.Count < 16; owner = GetWindow(owner, Owner))
                owners.Add(owner.ToInt64());
            return new global::Taltedex.Core.Shell.AimTarget(window.ToInt64(), (int)processId, owners, (uint)GetWindowLong(window, StyleIndex));
        }

        private static bool InOpenPopup(FrameworkElement element)
        {
            if (element.XamlRoot is not { } root) return false;
            // An element counts as in a popup when one of its ancestors is the child of an open
            // popup.
            var open = VisualTreeHelper.GetOpenPopupsForXamlRoot(root).Select(p => p.Child).OfType<DependencyObject>().ToHashSet();
            for (DependencyObject? n = element; n is not null; n = VisualTreeHelper.GetParent(n))
                if (open.Contains(n)) return true;
            return false;
        }

        private static (int Left, int Top, int Right, int Bottom) OnScreen(FrameworkElement element)
        {
            // XAML reports device-independent units, so points are scaled to physical pixels
            // before ClientToScreen. At scale 1.5, (100, 40) becomes (150, 60).
            double scale = element.XamlRoot?.RasterizationScale ?? 1.0;
            var move = element.TransformToVisual(null);
            var a = move.TransformPoint(new Windows.Foundation.Point(0, 0));
            var b = move.TransformPoint(new Windows.Foundation.Point(element.ActualWidth, element.ActualHeight));
            var local1 = new Point { X = (int)Math.Round(a.X * scale), Y = (int)Math.Round(a.Y * scale) };
            var local2 = new Point { X = (int)Math.Round(b.X * scale), Y = (int)Math.Round(b.Y * scale) };
            ClientToScreen(Keys.Handle, ref local1);
            ClientToScreen(Keys.Handle, ref local2);
            return (local1.X, local1.Y, local2.X, local2.Y);
        }

        private static (int Left, int Top, int Right, int Bottom)? Visible((int Left, int Top, int Right, int Bottom) box)
        {
            // The virtual screen spans all monitors, and its left or top can be negative when a
            // monitor sits left of or above the primary.
            int home = GetSystemMetrics(VirtualLeft), top = GetSystemMetrics(VirtualTop);
            int right = home + GetSystemMetrics(VirtualWidth), bottom = top + GetSystemMetrics(VirtualHeight);
            int left = Math.Max(box.Left, home), aimTop = Math.Max(box.Top, top);
            int aimRight = Math.Min(box.Right, right), aimBottom = Math.Min(box.Bottom, bottom);
            // The clipped box must be at least 4 pixels each way, or the element counts as off the
            // screen.
            return aimRight - left >= 4 && aimBottom - aimTop >= 4 ? (left, aimTop, aimRight, aimBottom) : null;
        }

        public static void Click(FrameworkElement element)
        {
            // PointAt refuses app-only runs too; this only gives the click a clearer message.
            if (Automation.AppOnly) throw new InvalidOperationException("desktop pointer input is excluded from an app-only run");
            PointAt(element, click: true);
        }

        public static void MoveOffPill() => PointAt(ProofWalks.Need("shell.account"), click: false);

        private static void PointAt(FrameworkElement element, bool click)
        {
            Keys.Front();
            if (Automation.AppOnly || element.XamlRoot != Root.XamlRoot || !Keys.Eligible(App.Window))
                throw new InvalidOperationException("refused pointer outside the foreground fixture window or over a prompt");

            var box = OnScreen(element);
            var visible = Visible(box);
            // The window is moved when less than half the element's width or height is on screen.
            // A 200-wide box with 90 visible gives 180 < 200, so it moves.
            if (visible is null || (visible.Value.Right - visible.Value.Left) * 2 < box.Right - box.Left || (visible.Value.Bottom - visible.Value.Top) * 2 < box.Bottom - box.Top)
            {
                // Moving the window toward the target moves every screen coordinate by the mapped amount. The proof width
                // has right-aligned controls and content clipped at the left boundary, so mapping a left negative
                // coordinate to the visible home corner carries right controls onto the screen.
                var app = App.Window!; var point = new Point();
                // With point starting at (0, 0), this gives the client origin on screen. Shifting
                // by virtual-left minus that X puts the client origin at the virtual screen's
                // top-left corner.
                ClientToScreen(Keys.Handle, ref point);
                app.AppWindow.Move(new(app.AppWindow.Position.X + GetSystemMetrics(VirtualLeft) - point.X,
                    app.AppWindow.Position.Y + GetSystemMetrics(VirtualTop) - point.Y));
                AppLog.Note("automation", $"walk pointer: {Id(element)} was off the screen at ({box.Left},{box.Top})-({box.Right},{box.Bottom}); window moved onto it");
                box = OnScreen(element);
                var repositioned = Visible(box);
                // After the move, any visible part of at least 4 pixels is accepted; the half-size
                // rule is not applied again.
                if (repositioned is null) throw new InvalidOperationException($"{Id(element)} is off the screen at ({box.Left},{box.Top})-({box.Right},{box.Bottom})");
                visible = repositioned.Value;
            }
            int left = visible.Value.Left, top = visible.Value.Top, right = visible.Value.Right, bottom = visible.Value.Bottom;
            // The aim is the centre of the visible part, not of the whole box, so it stays on
            // screen.
            var aim = new Point { X = (left + right) / 2, Y = (top + bottom) / 2 };

            // AIM. The top-level window under the aim is judged before the cursor moves; a refusal names the control, the point
            // and the window, and the aim must not have moved under the judgement.
            nint window = GetAncestor(WindowFromPoint(aim), RootAncestor);
            // The top-level window is judged by its process, its owners and its style against this
            // app's handle and process id.
            var verdict = global::Taltedex.Core.Shell.ClickAim.Judge(Target(window), Keys.Handle.ToInt64(), Environment.ProcessId, InOpenPopup(element));
            if (global::Taltedex.Core.Shell.ClickAim.Refusal(verdict, Id(element), aim.X, aim.Y, window.ToInt64()) is { } refusal) throw new InvalidOperationException(refusal);
            if (verdict == global::Taltedex.Core.Shell.AimVerdict.OwnPopup) AppLog.Note("automation", $"walk pointer: {Id(element)} is in the app's own popup window (0x{window.ToInt64():x})");
            // Everything is re-read just before the cursor moves. If eligibility changed or a
            // different window now sits under the aim, nothing moves.
            if (!Keys.Eligible(App.Window) || GetAncestor(WindowFromPoint(aim), RootAncestor) != window || !SetCursorPos(aim.X, aim.Y))
                throw new InvalidOperationException("pointer target moved");
            if (!click) return;
            // The window under the aim is checked again between the move and the button edges.
            // Send then runs the keyboard's eligibility check a third time.
            if (GetAncestor(WindowFromPoint(aim), RootAncestor) != window || !Keys.Send([Keys.MouseButton(LeftDown), Keys.MouseButton(LeftUp)]))
                throw new InvalidOperationException("the click on " + Id(element) + " wasn't sent");
            AppLog.Note("automation", $"walk pointer: clicked {Id(element)} at ({aim.X},{aim.Y})");
        }

        private struct Point
        {
            public int X;
            public int Y;
        }
    }

    /// <summary>
    /// A read-aloud voice that holds every sentence until it is cancelled, counting each stop. It writes nothing: taking
    /// the voice is not marking the message read, and stopping it marks nothing either.
    /// </summary>
    private sealed class HeldVoice : global::Taltedex.Core.Voice.IReadAloudVoice
    {
        public int Stops;
        public async Task SpeakAsync(IReadOnlyList<string> sentences, Action started, System.Threading.CancellationToken cancel)
        {
            // started runs before the wait, so the caller sees speech begin at once.
            started();
            // A delay of -1 waits until cancel fires. The resulting cancellation exception still
            // propagates to the caller after the finally counts the stop.
            try { await Task.Delay(-1, cancel); }
            finally { System.Threading.Interlocked.Increment(ref Stops); }
        }
    }

    /// <summary>
    /// A voice that records what was passed to it and holds the player until cancelled, so the walk can read back the
    /// words it was given. Nothing audible is played.
    /// </summary>
    private sealed class KeptVoice : global::Taltedex.Core.Voice.IReadAloudVoice
    {
        public readonly List<string> Spoken = new();
        public async Task SpeakAsync(IReadOnlyList<string> sentences, Action started, System.Threading.CancellationToken cancel)
        {
            // The lock guards against speak calls arriving together. Sentences are joined with
            // single spaces, so a read-back compares one string per call.
            lock (Spoken) Spoken.Add(string.Join(" ", sentences));
            started();
            // Unlike HeldVoice, this voice does not count stops.
            await Task.Delay(-1, cancel);
        }
    }

    /// <summary>
    /// The two components a row text is read from.
    /// </summary>
    private readonly record struct DrawnRow(string Name, IReadOnlyList<string> Texts);

    /// <summary>
    /// The in-memory preference pair for the ring walk: it holds the working ring value and refuses any other key.
    /// </summary>
    private sealed class RingWalkPreferences : global::Taltedex.Core.Transcripts.IPreferences
    {
        public string? Value { get; private set; }
        /// <summary>
        /// Any other key throws. Get returns null until the first Set.
        /// </summary>
        public string? Get(string key) => key == "hqn.workingRing" ? Value : throw new ArgumentException(nameof(key));
        public void Set(string key, string? value)
        {
            if (key != "hqn.workingRing") throw new ArgumentException(nameof(key));
            Value = value;
        }
    }
}
