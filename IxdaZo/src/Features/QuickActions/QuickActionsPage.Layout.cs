/*
 * Skips the grid redraw on resize unless the layout key or the bento key has changed; the bento
 * key comes from the scroll viewer's width and the text scale. Small selectors then filter goals,
 * projects and groups and map sessions, goals, list sections, boards, pages and pins to id/name
 * tuples.
 */
using Microsoft.UI.Xaml;
using Taltedex.Core.Groups;
using Taltedex.Core.Insights;
using Taltedex.Core.Kanban;
using Taltedex.Core.QuickActions;
using Taltedex.Core.Sessions;
using Taltedex.Core.Tasks;
using IxdaZo.Shell;

namespace IxdaZo.Features.QuickActions;

public sealed partial class QuickActionsPage
{
    // draw the tile grid only when the layout actually changes, so moving the window stays smooth
    void OnSizeChanged(object s, SizeChangedEventArgs e)
    {
        var key = Key();
        // Because text scale feeds this key, a change in text size also forces a redraw even when
        // the width stays the same.
        var bent = QuickTileLayout.BentoKey(_scroll.ActualWidth, TextScale());
        if (_drawnKey == key && _drawnBentoKey == bent)
            return;
        Draw();
    }

    /// <summary>
    /// Only goals in the Active state count as open.
    /// </summary>
    bool OpenGoal(Goal g) => g.State == Taltedex.Core.Tasks.GoalState.Active;
    void NewProfile() => Navigator.Open("profiles", "new");
    bool HasProjectKey(SessionProjectEntry p) => !string.IsNullOrEmpty(p.Key);
    (string path, string label) Src(SessionProjectEntry p) => (p.Key, p.Label);
    bool LabelGroups(GroupRowModel r) => !r.Hidden;
    (string id, string name) Group(GroupRowModel r) => (r.Id, r.Name);
    (string profile, string chatId, string title) Chat(SessionSummary s) => (s.Profile, s.Id, s.Title);
    (string id, string name) Goal(Goal g) => (g.Id, g.Shown);
    (string id, string name) ListSection(TodoUserSection s) => ("list:" + s.Id, s.Name);
    (string id, string name) Board(KanbanBoardMeta b) => (b.Slug, KanbanModel.BoardTitle(b.Slug, b.Name));
    (string id, string name) PageRef(TilePage p) => (p.Id, p.Name);
    (string id, string name) PinRef(TilePin p) => (p.Id, _dashboardTiles.Name(p));
}
