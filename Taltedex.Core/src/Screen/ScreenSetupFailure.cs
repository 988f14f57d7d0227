/*
 * Eight setup failure reasons; an unset reason reads as NotConnected.
 */
namespace Taltedex.Core.Screen;

public enum ScreenSetupFailure
{
    NotConnected,
    ChatDidNotOpen,
    ChatChanged,
    NotReady,
    ChangedWhilePreparing,
    Installer,
    ChangedBeforeStart,
    NotQueued
}
