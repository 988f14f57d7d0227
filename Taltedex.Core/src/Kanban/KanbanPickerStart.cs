/*
 * The two starting libraries for a picker, pictures first at zero.
 */
using Taltedex.Core.Insights;

namespace Taltedex.Core.Kanban;

public enum KanbanPickerStart
{
    PicturesLibrary,
    DocumentsLibrary
}
