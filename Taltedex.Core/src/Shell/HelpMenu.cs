/*
 * The support title and support address, held as string constants.
 */
namespace Taltedex.Core.Shell;

public static class HelpMenu
{
    public const string SupportTitle = "IxdaZo Support";
    public const string SupportUrl = "https://helpdesk.example/support";
}
