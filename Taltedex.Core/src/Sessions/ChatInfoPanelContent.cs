using System.Collections.Generic;

namespace Taltedex.Core.Sessions;

/// <summary>
/// The info panel state: the chat's Name and profile id, its info rows in display order,
/// and the clipboard content the copy control takes — built once, beside the rows, so
/// the row set and the clipboard text cannot drift.
/// </summary>
public sealed record ChatInfoPanelContent(
    string Name,
    string Profile,
    IReadOnlyList<ChatInfoRow> Rows,
    string CopyText);
