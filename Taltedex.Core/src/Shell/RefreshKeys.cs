namespace Taltedex.Core.Shell;

/// Which update ⌘R takes; the menu and the key press both read this
/// one answer. A place refreshes its page when it can and nothing
/// otherwise; every other pane refreshes the lists. Under a sheet
/// nothing is refreshed.
public static class RefreshKeys
{
    public static RefreshTarget Target(OpenPane pane, bool pageRefreshes, bool covered = false)
    {
        // A sheet wins over every pane and over pageRefreshes.
        if (covered) return RefreshTarget.None;

        return pane switch
        {
            OpenPane.Chat => RefreshTarget.Lists,
            OpenPane.Place => pageRefreshes ? RefreshTarget.Page : RefreshTarget.None,
            _ => RefreshTarget.Lists,
        };
    }
}
