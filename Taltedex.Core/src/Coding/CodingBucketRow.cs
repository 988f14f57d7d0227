/*
 * One session row placed in a pipeline bucket, with its pull-request status, verdict and branch.
 */
namespace Taltedex.Core.Coding;

using Taltedex.Core.Sessions;

public sealed record CodingBucketRow(SessionSummary Session, SessionPRStatus? PrStatus, CodingPipelineBucket Bucket, PRVerdict Verdict, string? Branch, DateTimeOffset SortMoment)
{
	/// <summary>
	/// A null status, or any state other than open, keeps this false even inside the ready-to-merge
	/// bucket.
	/// </summary>
	public bool IsReadyToMerge => Bucket == CodingPipelineBucket.Ready && PrStatus?.State == SessionPRState.Open;

	public bool HasFailingChecks => CodingPipeline.HasFailingChecks(Session, PrStatus);
}
