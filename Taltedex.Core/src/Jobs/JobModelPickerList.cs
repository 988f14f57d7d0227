/*
 * Result of JobModelPicker.List: default-line flags, the unlisted Current row, load state,
 * sections.
 */
namespace Taltedex.Core.Jobs;

using Taltedex.Core.Composer;

public sealed record JobModelPickerList(bool ShowsDefault, bool DefaultChecked, JobModelPickerRow? Current,
    EditorLoad State, IReadOnlyList<JobModelPickerSection> Sections);
