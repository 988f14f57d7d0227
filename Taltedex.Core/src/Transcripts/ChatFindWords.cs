/*
 * Supplies the fixed labels of the find-in-chat bar as compile-time constants; being const, their
 * values are copied into every assembly that uses them, so changing one means rebuilding those
 * assemblies.
 */
namespace Taltedex.Core.Transcripts;

/// <summary>Words for the find-in-chat bar.</summary>
public static class ChatFindWords
{
	public const string Placeholder = "Find in Chat";
	public const string Previous = "Previous Match";
	public const string Next = "Next Match";
	public const string Done = "Done";
	public const string Earlier = "Search Earlier Messages";
	public const string EarlierLoading = "Loading Earlier Messages…";
}
