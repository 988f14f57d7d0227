using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Kanban;

public static class KanbanProbe
{
}

/// <summary>
/// What a row's attach control points at, and how the platform picker it spawns is set up: from where,
/// what it lists, and whether it asks for image previews.
/// </summary>
public sealed record KanbanAttachmentChoice(KanbanAttachmentSource Source, string Label, string AutomationId,
    string Glyph, KanbanPickerStart Start, IReadOnlyList<string> FileTypes, bool Thumbnails);
