/*
 * One styled text run within a job row, with a tone; Semibold defaults to false.
 */
namespace Taltedex.Core.Jobs;

public sealed record JobRowRun(string Text, JobRowTone Tone, bool Semibold = false);
