using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Taltedex.Core.Voice;

/// <summary>
/// JSON documents on disk: read leniently, written atomically through a temporary file,
/// one write after another.
/// </summary>
public static class MemoDisk
{
	internal static readonly JsonSerializerOptions Json = new()
	{
		DefaultIgnoreCondition = JsonIgnoreCondition.Never,
	};

	private static readonly object Gate = new();
	/// <summary>
	/// Each write continues from the previous one, so writes land in the order they were called.
	/// </summary>
	private static Task _tail = Task.CompletedTask;

	public static T? Read<T>(string file) where T : class
	{
		try
		{
			// A missing, unreadable or malformed file all read as null.
			return File.Exists(file) ? JsonSerializer.Deserialize<T>(File.ReadAllBytes(file), Json) : null;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
		{
			return null;
		}
	}

	/// <summary>Serializes now and writes in the background, after every earlier write.</summary>
	public static void Write<T>(T value, string file, MemoPaths paths)
	{
		byte[] data;
		try
		{
			// Serializing on the caller's thread fixes the content at call time, so later changes
			// to value do not reach the file.
			data = JsonSerializer.SerializeToUtf8Bytes(value, Json);
		}
		catch (Exception ex) when (ex is JsonException or NotSupportedException) { return; }
		lock (Gate)
		{
			// With TaskContinuationOptions.None, each step runs even after an earlier one faulted.
			_tail = _tail.ContinueWith(_ =>
			{
				try
				{
					var folder = Path.GetDirectoryName(file)!;
					paths.Ensure(folder);
					// The temporary file sits in the same folder under a unique name, so the move
					// replaces the target in one step. Readers see either the old file or the new
					// one, never a partial one.
					var temp = Path.Combine(folder, $".{Path.GetFileName(file)}.{Guid.NewGuid():N}.tmp");
					File.WriteAllBytes(temp, data);
					File.Move(temp, file, overwrite: true);
				}
				catch (IOException) { } catch (UnauthorizedAccessException) { }
			}, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
		}
	}

	/// <summary>Waits for every pending write.</summary>
	public static void Flush()
	{
		Task tail;
		lock (Gate)
		{
			// Only writes queued up to this point are waited for.
			tail = _tail;
		}
		tail.Wait();
	}
}

/// <summary>A memo kept as a draft, with optional text.</summary>
public sealed record MemoDraft(
	[property: JsonPropertyName("memo")] MemoFile Memo,
	[property: JsonPropertyName("text"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Text = null
);
