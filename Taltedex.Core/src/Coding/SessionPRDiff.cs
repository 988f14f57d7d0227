/*
 * Records holding a pull request's size, check results and per-file changes, with text for showing
 * or speaking the diff counts.
 */
namespace Taltedex.Core.Coding;

public sealed record SessionPRSize(int Files, int Additions, int Deletions)
{
	public string FormattedDelta => $"+{Additions} −{Deletions}";

	/// <summary>
	/// "file" is used only when Files is 1, so (2, 5, 3) reads "5 added, 3 removed across 2 files".
	/// </summary>
	public string SpokenDelta => $"{Additions} added, {Deletions} removed across {Files} {(Files == 1 ? "file" : "files")}";
}

public sealed record SessionPRCheckRun(string Name, SessionPRCheckState State, string? Url = null, string? Summary = null);

public sealed record SessionPRChecks(
	SessionPRCheckState State,
	int Passed,
	int Failed,
	int Running,
	IReadOnlyList<SessionPRCheckRun> Runs)
{
	/// <summary>
	/// Sums the three counters and does not look at Runs.
	/// </summary>
	public int Total => Passed + Failed + Running;
}

public sealed record SessionPRFile(string Path, int Additions, int Deletions, bool Binary = false, string? Patch = null, bool PatchCut = false);
