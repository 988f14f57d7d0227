/*
 * Adds the kanban page to Places under its key, then registers KanbanWalks.
 */
using IxdaZo.Shell;

namespace IxdaZo.Features.Kanban;

public static class KanbanFeature
{
    public static void Register()
    {
        Places.Register("kanban", typeof(KanbanPage));
        KanbanWalks.Register();
    }
}
