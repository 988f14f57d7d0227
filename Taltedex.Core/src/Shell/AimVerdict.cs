/*
 * Four window verdicts; an unset verdict reads as Main.
 */
namespace Taltedex.Core.Shell;

public enum AimVerdict
{
    Main,
    OwnPopup,
    OtherAppWindow,
    Foreign
}
