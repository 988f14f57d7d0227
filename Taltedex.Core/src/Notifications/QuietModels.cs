/*
 * Types for checking whether a chat is truly in the foreground: a reader for foreground, focus and
 * setting state, the verdicts it returns, check points, a walk delegate and toast delivery
 * results.
 */
namespace Taltedex.Core.Notifications;

public interface IQuietReader
{
    QuietForeground ReadFixtureForeground(QuietChat expected);
    int? ReadQuns();
    QuietProfileRead? ReadFocus();
    string ReadAppSetting();
}

public enum QuietChat
{
    A,
    B
}

/// <summary>
/// The zero default is Unreadable and Verified comes last, so an unset verdict never counts as
/// verified.
/// </summary>
public enum QuietForeground
{
    Unreadable,
    ExpectedChatUnknown,
    WindowMissing,
    NotUiThread,
    SheetShown,
    ContentNotElement,
    RootMissing,
    ShellMissing,
    ShellNotLoaded,
    ShellRootMismatch,
    ShellStateMissing,
    ShellOffline,
    NotChatPane,
    ShellChatMismatch,
    ChatMissing,
    ChatNotLoaded,
    ChatIdMismatch,
    ChatRootMismatch,
    ChatNotTracked,
    OpenPopup,
    ComposerNotTextBox,
    ComposerDisabled,
    ComposerNotVisible,
    ComposerNotFocused,
    OwnedHandleMissing,
    ForegroundNotOwned,
    Verified
}

public enum QuietPoint
{
    BeforeFirst,
    BeforeAway,
    AfterAway,
    Entry
}

/// <summary>
/// Takes one flag and returns whether the walk succeeded.
/// </summary>
public delegate bool ReplyWalkBinding(bool requireTrackedA);

public enum ToastDelivery
{
    Shown,
    ListOnly,
    NotShown
}
