/*
 * One provider's matching rows under its friendly header; List never adds an empty section.
 */
namespace Taltedex.Core.Jobs;

public sealed record JobModelPickerSection(string Slug, string Header, IReadOnlyList<JobModelPickerRow> Rows);
