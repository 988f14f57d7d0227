/*
 * Small handlers for the tasks page: each one stores a view setting or drag result and then
 * re-renders or calls the store, and they do nothing when no store is loaded.
 */
using System;
using System.Text.Json;
using IxdaZo.Features.Kanban;
using IxdaZo.Services;
using IxdaZo.Shell;
using Taltedex.Core;
using Taltedex.Core.Model;
using Taltedex.Core.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
namespace IxdaZo.Features.Tasks;

public sealed partial class TasksPage
{
    /// <summary>
    /// The prompt is not awaited, so NewList returns before the user answers.
    /// </summary>
    void NewList() { _ = PromptNewListAsync([], null); }
    /// <summary>
    /// Without a store an empty menu comes back, so callers always get a flyout.
    /// </summary>
    MenuFlyout ListFlyout(string id) => _store != null ? ListMenu(_store, id) : new MenuFlyout();
    void SetUpcomingWeek(int offset) { _upcomingWeekOffset = offset; Render(); }
    void SetUpcomingPickedDay(string? day) { _upcomingPickedDay = day; Render(); }
    string? DraggedTaskId() => _dragging;
    void RescheduleBar(string taskId, DateTimeOffset day)
    {
        // The drag is cleared before the store check, so a drop always ends it; only this task
        // moves, keeping its time.
        _dragging = null;
        if (_store != null) _ = _store.RescheduleAsync([taskId], day, includeSubtasks: false, preserveTime: true, tz: Zone);
    }
    void OnReResize(object s, Microsoft.UI.Xaml.SizeChangedEventArgs e) => Render();
    void FocusSearch() => _search.Focus(FocusState.Keyboard);
    /// <summary>
    /// Only a Close result closes the task.
    /// </summary>
    void Escape() { if (_selection.OnEscape() == TodoSelection.EscapeAction.Close) CloseTask(); }
}
