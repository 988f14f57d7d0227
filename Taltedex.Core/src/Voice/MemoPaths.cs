using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Taltedex.Core.Voice;

/// <summary>A folder guard that does nothing.</summary>
public sealed class NoMemoFolderGuard : IMemoFolderGuard
{
	public static readonly NoMemoFolderGuard Instance = new();

	public void Protect(string folder) {}
}

/// <summary>
/// Every path a memo lives at, keyed by a hash of the account id, and the rules for
/// creating, sweeping and removing those folders.
/// </summary>
public sealed class MemoPaths
{
	public MemoPaths(string supportBase, string cachesBase, IMemoFolderGuard? guard = null)
	{
		SupportBase = supportBase;
		CachesBase = cachesBase;
		Guard = guard ?? NoMemoFolderGuard.Instance;
	}

	// MARK: - locations

	public string SupportBase { get; }
	public string CachesBase { get; }
	public IMemoFolderGuard Guard { get; }

	public const string RecordingName = "voice-memo";
	public const string DraftsFile = "drafts.json";
	public const string ShapesFile = "shapes.json";
	/// <summary>
	/// Sweep age in seconds: 86400 is one day.
	/// </summary>
	public const double SweepAge = 86400;
	// MARK: - keys

	/// <summary>The first sixteen hex digits of the account id's SHA-256.</summary>
	public static string AccountKey(string accountId) => Hex(accountId)[..16];

	public static string Hex(string text) =>
		Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

	// MARK: - paths

	/// <summary>The tree of memos: one folder per account key.</summary>
	public string MemosRoot => Path.Combine(SupportBase, "memos");

	public string Memos(string key) => Path.Combine(MemosRoot, key);
	public string Caches(string key) => Path.Combine(CachesBase, "memos", key);

	/// <summary>
	/// Each recording gets its own take folder named by an uppercase GUID:
	/// memos/&lt;key&gt;/&lt;GUID&gt;/voice-memo.&lt;ext&gt;.
	/// </summary>
	public string NewRecording(string key, string ext) => Path.Combine(
		Memos(key),
		Guid.NewGuid().ToString().ToUpperInvariant(),
		$"{RecordingName}.{ext}");

	public bool IsLocal(string path)
	{
		// Both the root as written and the root with links resolved are checked. The separator
		// after the root keeps a sibling such as memos-old from matching, and the root itself is
		// not local.
		foreach (var root in new[] {MemosRoot, Real(MemosRoot)})
		{
			if (path.StartsWith(root + "/", StringComparison.Ordinal)
				|| path.StartsWith(root + "\\", StringComparison.Ordinal))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>Moves a stored path that no longer exists under the current memos root, when the file is there.</summary>
	public string Rebase(string path)
	{
		if (File.Exists(path))
		{
			return path;
		}
		// Both markers are seven characters long, so cut + 7 skips either one. For example,
		// /old/memos/ab12/X/voice-memo.m4a rebases to <MemosRoot>/ab12/X/voice-memo.m4a. The
		// original path is returned when that file is not there.
		var cut = Math.Max(path.LastIndexOf("/memos/", StringComparison.Ordinal), path.LastIndexOf("\\memos\\", StringComparison.Ordinal));
		if (cut < 0)
		{
			return path;
		}
		var rebased = Path.Combine(new[] {MemosRoot}.Concat(path[(cut + "/memos/".Length)..].Split('/', '\\')).ToArray());
		return File.Exists(rebased) ? rebased : path;
	}

	// MARK: - folder rules

	public void ExcludeFromBackup(string folder)
	{
		// Creation errors are ignored, and the guard is called even for a folder that already
		// exists.
		try { Directory.CreateDirectory(folder); } catch (IOException) {} catch (UnauthorizedAccessException) {}
		Guard.Protect(folder);
	}

	public void Sweep(string key, IEnumerable<string> keeping, double age = SweepAge)
	{
		string[] takes;
		try { takes = Directory.GetDirectories(Memos(key)); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }
		// Kept paths match in either their given or their resolved form.
		var kept = new HashSet<string>(keeping.SelectMany(p => new[] {p, Real(p)}), StringComparer.Ordinal);
		var cutoff = DateTime.UtcNow.AddSeconds(-age);
		foreach (var take in takes)
		{
			string[] files;
			// A take folder whose files cannot be listed is judged by its own write time alone.
			try { files = Directory.GetFiles(take); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { files = []; }
			// One kept file spares its whole take folder.
			if (files.Any(f => kept.Contains(f) || kept.Contains(Real(f))))
			{
				continue;
			}
			// A take is deleted only when its newest file and the folder itself are older than the
			// cutoff. With the default age, anything touched in the last day stays.
			var newest = files.Select(File.GetLastWriteTimeUtc).Append(Directory.GetLastWriteTimeUtc(take)).Max();
			if (newest >= cutoff)
			{
				continue;
			}
			try { Directory.Delete(take, recursive: true); } catch (IOException) {} catch (UnauthorizedAccessException) {}
		}
	}

	/// <summary>Creates a missing folder and hands it to the guard.</summary>
	public void Ensure(string folder)
	{
		// Unlike ExcludeFromBackup, a folder that already exists is not handed to the guard again.
		if (Directory.Exists(folder))
		{
			return;
		}
		try { Directory.CreateDirectory(folder); } catch (IOException) { return; } catch (UnauthorizedAccessException) { return; }
		Guard.Protect(folder);
	}

	// MARK: - deletion

	/// <summary>Deletes a local memo file, and its take folder once that folder is empty.</summary>
	public void Remove(string path)
	{
		if (!IsLocal(path))
		{
			return;
		}
		try { File.Delete(path); } catch (IOException) {} catch (UnauthorizedAccessException) {}
		var take = Path.GetDirectoryName(path);
		// The folder is removed only when it sits exactly at memos/<key>/<take>. A file directly
		// in an account folder never takes that account folder with it.
		var account = take is null ? null : Path.GetDirectoryName(take);
		var memos = account is null ? null : Path.GetDirectoryName(account);
		if (take is null || memos is null || !SamePath(memos, MemosRoot))
		{
			return;
		}
		try
		{
			// The delete is not recursive and only happens when the folder is empty.
			if (Directory.Exists(take) && !Directory.EnumerateFileSystemEntries(take).Any())
			{
				Directory.Delete(take);
			}
		}
		catch (IOException) {}
		catch (UnauthorizedAccessException) {}
	}

	/// <summary>Deletes everything kept for one account.</summary>
	public void Purge(string accountId)
	{
		var key = AccountKey(accountId);
		// Both the support tree and the caches tree are keyed by the same hash.
		DeleteTree(Memos(key));
		DeleteTree(Caches(key));
	}

	public void PurgeAll()
	{
		DeleteTree(MemosRoot);
		DeleteTree(Path.Combine(CachesBase, "memos"));
	}

	internal static void DeleteTree(string folder)
	{
		try
		{
			if (Directory.Exists(folder))
			{
				Directory.Delete(folder, recursive: true);
			}
		}
		catch (IOException) {}
		catch (UnauthorizedAccessException) {}
	}

	/// <summary>
	/// Paths compare without regard to case on Windows only.
	/// </summary>
	private static bool SamePath(string a, string b) =>
		string.Equals(
			Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
			Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
			OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal
		);

	/// <summary>The path with every link along it resolved; the path itself when that fails.</summary>
	public static string Real(string path)
	{
		try
		{
			var full = Path.GetFullPath(path);
			var root = Path.GetPathRoot(full) ?? "";
			string current = root;
			// The path is walked one part at a time so a link in the middle of it is resolved too.
			// A relative link target is resolved against the folder reached so far.
			foreach (var part in full[root.Length..].Split(
				Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
			{
				var candidate = Path.Combine(current, part);
				var info = Directory.Exists(candidate) ? (FileSystemInfo) new DirectoryInfo(candidate) : new FileInfo(candidate);
				if (info.Exists && info.LinkTarget is {} linkTarget)
				{
					candidate = info.ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? Path.GetFullPath(Path.Combine(current, linkTarget));
				}
				current = candidate;
			}
			return current;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
		{
			return path;
		}
	}
}
