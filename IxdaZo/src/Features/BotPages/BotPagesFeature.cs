/*
 * Registers four page types with the shell under their place names, then points shell search at
 * MoreSearchHook.Results.
 */
namespace IxdaZo.Features.BotPages;

public static class BotPagesFeature
{
    public static void Register()
    {
        Shell.Places.Register("profiles", typeof(ProfilesPage));
        Shell.Places.Register("messaging", typeof(MessagingPage));
        Shell.Places.Register("webhooks", typeof(WebhooksPage));
        Shell.Places.Register("import-sessions", typeof(ImportSessionsPage));
        // Plain assignment replaces any search hook set earlier.
        Shell.ShellExtensions.Search = MoreSearchHook.Results;
    }
}
