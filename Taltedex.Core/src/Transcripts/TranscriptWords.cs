/*
 * Keeps the host-location phrase in mid-sentence and sentence-start casing, plus the tap verb in
 * both casings.
 */
using System.Text.Json;

namespace Taltedex.Core.Transcripts;

/// <summary>Shared host-location words for rendered text and menu surfaces.</summary>
public static class TranscriptWords
{
	public const string HostPhrase = "the computer running Taltedex";
	public const string HostSentence = "The computer running Taltedex";
	public const string Tap = "Click";
	public const string TapLower = "click";
}
