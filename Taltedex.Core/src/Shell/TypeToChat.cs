namespace Taltedex.Core.Shell;

/// <summary>
/// The shell's type-to-chat rule, said in one place: whether a typed key belongs to the chat box.
/// Nothing here references a UI framework — keys are plain key codes and the screen's state is a
/// <see cref="Scene"/>, so the window's and the pane's catchers can both call the same functions.
/// </summary>
public static class TypeToChat
{
    /// <summary>
    /// The key code an IME reports while it is mid-composition (229).
    /// </summary>
    public const int ImeProcessKey = 229;

    /// <summary>
    /// The key code of a packet key (231): a character delivered without a virtual key of its own.
    /// </summary>
    public const int PacketKey = 231;

    // The OEM keys (VK_OEM_1 and VK_OEM_PERIOD) that still type with Win held down.
    private const int OemSemicolon = 186;
    private const int OemPeriod = 190;

    /// <summary>
    /// Is this key code one a text box answers on — a letter, a digit, the numpad, space, the
    /// OEM punctuation, or either of <see cref="ImeProcessKey"/> and <see cref="PacketKey"/>?
    /// </summary>
    public static bool IsTypingKey(int key) =>
        key is (>= 65 and <= 90)             // A–Z
            or (>= 48 and <= 57)             // 0–9
            or (>= 96 and <= 111)            // numpad
            or 32                            // space
            or (>= OemSemicolon and <= 192)  // OEM_1 … OEM_3
            or (>= 219 and <= 223)           // OEM_4 … OEM_8
            or 226                           // OEM_102
            or ImeProcessKey or PacketKey;

    /// <summary>
    /// Does the key, with these modifiers, type a character? With Win down only the semicolon and
    /// period OEM keys do. Otherwise it must be a typing key; Ctrl+Alt (AltGr) types, Ctrl alone
    /// doesn't, and Alt alone only types with the numpad digits.
    /// </summary>
    public static bool Takes(int key, bool ctrl, bool alt, bool win)
    {
        // Win is tested before anything else, so with Win down Ctrl and Alt don't matter. Both
        // allowed keys sit inside the 186–192 OEM range, so they need no typing-key check.
        if (win) return key is OemSemicolon or OemPeriod;
        if (!IsTypingKey(key)) return false;
        // Ctrl+Alt is how AltGr arrives, so it must be tested before Ctrl alone, or AltGr
        // characters would never type.
        if (ctrl && alt) return true;
        if (ctrl) return false;
        // Numpad digits are 96–105, so Alt with numpad 1 (97) types while Alt with A (65) doesn't;
        // the numpad operators (106–111) with Alt don't type.
        return !alt || key is (>= 96 and <= 105); // Alt belongs to Taltedex — except the numpad digits
    }

    /// <summary>
    /// Is the box a thing a key can land in — shown, accepting input, not read-only?
    /// </summary>
    public static bool BoxReady(bool shown, bool enabled, bool readOnly) => shown && enabled && !readOnly;

    /// <summary>
    /// Forward the typed key to the chat box: the key types (<see cref="Takes"/>), chat is on show,
    /// the window is active, nothing covers it, no question is docked over the box, the box is
    /// ready, and nothing but an unknown or other element has the focus.
    /// </summary>
    public static bool Forwards(int key, bool ctrl, bool alt, bool win, Scene scene) =>
        Takes(key, ctrl, alt, win) && scene.ChatOnShow && scene.WindowActive && !scene.Covered && !scene.BoxDocked && scene.BoxReady &&
        scene.Focused is Focus.Nothing or Focus.Other;

    /// <summary>
    /// What's up on screen, for one forwarding decision.
    /// </summary>
    /// <param name="ChatOnShow">Chat is what's on show.</param>
    /// <param name="WindowActive">The window has the focus.</param>
    /// <param name="Covered">Something covers the window and has the keyboard.</param>
    /// <param name="Focused">What has the focus.</param>
    /// <param name="BoxDocked">A question is docked over the box.</param>
    /// <param name="BoxReady">The box is on screen, accepting input, and not read-only.</param>
    public sealed record Scene(
        bool ChatOnShow,
        bool WindowActive,
        bool Covered,
        Focus Focused,
        bool BoxDocked,
        bool BoxReady);

    /// <summary>What has the focus, coarsely — enough to decide.</summary>
    public enum Focus
    {
        /// Nothing known has the focus.
        Nothing,
        /// Some other element that isn't one of the ones below.
        Other,
        /// The chat box itself.
        TextInput,
        /// A choice box's search.
        ChoiceBox,
        /// A question docked over the box.
        QuestionDock,
    }

    /// <summary>
    /// Pairs a key the window forwarded with the character that follows it, so the character is
    /// relayed to the box once.
    /// </summary>
    public sealed class Relay
    {
        /// <summary>
        /// Every KeyDown overwrites this, so a key that wasn't forwarded clears an earlier forward
        /// and that later character isn't relayed.
        /// </summary>
        private bool _pending;
        /// <param name="forwarded">The window forwarded the key.</param>
        public void KeyDown(bool forwarded) => _pending = forwarded;
        /// <summary>
        /// A character arrived. Relay it if the last key was forwarded and the box didn't catch
        /// the character itself. Either way the pending key is spent.
        /// </summary>
        public bool Character(bool inBox)
        {
            // When the box already caught the character, relaying it too would put it in twice.
            var relay = _pending && !inBox;
            // Cleared whether or not it relays, so one key relays at most one character; a second
            // Character without a new KeyDown returns false.
            _pending = false;
            return relay;
        }
    }
}
