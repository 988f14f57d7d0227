/*
 * Holds the single enum of message popover actions; its default value is Copy.
 */
namespace Taltedex.Core.Transcripts;

/// <summary>
/// One action a message's tap popover can offer.
/// </summary>
public enum MessageMenuItem
{
	Copy, Share, Edit, SelectText, Regenerate, Branch, Steps, Rewind, Retry, Delete, ReadAloud
}
