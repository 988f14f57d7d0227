/*
 * A titled group of rows; the bucket may be null, and the group is expanded unless flagged.
 */
namespace Taltedex.Core.Coding;

public sealed record CodingBucketSection(string Id, string Title, CodingPipelineBucket? Bucket, IReadOnlyList<CodingBucketRow> Rows, bool CollapsedByDefault = false);
