using Taltedex.Core.Attachments;
using Taltedex.Core.Model;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Taltedex.Core.Chat;

/// <summary>File-backed, per-instance transcript cache.</summary>
/// <remarks>
/// Layout is <c>{root}/{hash(account)}/{profile}/{stored-id}.json</c>. The account directory is the
/// first 16 hex digits of the SHA-256 of the account, so no path contains the account identifier.
/// </remarks>
public sealed class FileTranscriptCache : ITranscriptCache
{
	private string _root;

	const int KeepMessages=40,MaxEntryBytes=256*1024,MaxEntries=64;
	readonly object _lock;
	public FileTranscriptCache(string root) { _root=root; _lock=new(); }

	void Trim()
	{
		// Keeps only the 64 most recently written files across every account and profile and
		// deletes the rest. The full list is built before any delete runs.
		foreach(var f in new DirectoryInfo(_root).EnumerateFiles("*.json",SearchOption.AllDirectories).OrderByDescending(f=>f.LastWriteTimeUtc).ToList().Skip(MaxEntries)) f.Delete();
	}

	string PathFor(string account,string profile,string storedId)
		=>Path.Combine(_root,AccountDir(account),Safe(profile),$"{Safe(storedId)}.json");
	static string AccountDir(string account)
		=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account))).Substring(0,16).ToLowerInvariant();
	static string Safe(string s)
		=>new string(s.Select(c=>char.IsLetterOrDigit(c)||c is ('-'or'.'or'_')?c:'_').ToArray()).TrimStart('.');

	/// <summary>
	/// The last messages written for the chat, null when none are kept or the file can't be read.
	/// </summary>
	public IReadOnlyList<ChatMessage>? Read(string account,string profile,string storedId)
	{
		lock(_lock)
		{
			try
			{
				var path=PathFor(account,profile,storedId);
				if(!File.Exists(path))return null;
				var dtos=JsonSerializer.Deserialize<List<Dto>>(File.ReadAllText(path));
				return dtos?.Select(FromDto).ToList();
			}
			catch(Exception e) when(e is IOException or UnauthorizedAccessException or JsonException or NotSupportedException){return null;}
		}
	}

	/// <summary>
	/// Keeps the newest KeepMessages messages. An entry over MaxEntryBytes is not kept at all, so
	/// an older copy can't stand in for it.
	/// </summary>
	public void Write(string account,string profile,string storedId,IReadOnlyList<ChatMessage> messages)
	{
		lock(_lock)
		{
			var path=PathFor(account,profile,storedId);
			try
			{
				var bytes=JsonSerializer.SerializeToUtf8Bytes(messages.TakeLast(KeepMessages).Select(ToDto).ToList());
				if(bytes.Length>MaxEntryBytes){File.Delete(path);return;}
				Directory.CreateDirectory(Path.GetDirectoryName(path)!);
				File.WriteAllBytes(path,bytes);
				Trim();
			}
			catch(Exception e) when(e is IOException or UnauthorizedAccessException or NotSupportedException){}
		}
	}

	/// <summary>Forgets every transcript kept for the account.</summary>
	public void Purge(string account)
	{
		lock(_lock)
		{
			try{var dir=Path.Combine(_root,AccountDir(account));if(Directory.Exists(dir))Directory.Delete(dir,true);}
			catch(Exception e) when(e is IOException or UnauthorizedAccessException){}
		}
	}

	// ── Dto mapping ─────

	static Dto ToDto(ChatMessage m)
		=>new(m.Id,m.Role,m.Parts.Select(p=>p switch
			{
				TextPart t        =>new PartDto("text",t.Text,null),
				ReasoningPart r   =>new PartDto("reasoning",r.Text,null),
				ToolPart tool     =>new PartDto("tool",null,tool.Call),
				AttachmentPart a  =>new PartDto("attachment",AttachmentCodec.Encode(a),null),
				GeneratedImagePart g=>new PartDto("generated-image",AttachmentCodec.Encode(g),null),
				_                 =>new PartDto("text","",null),
			}).ToList(),m.Timestamp,m.RowId,m.Interrupted);

	static ChatMessage FromDto(Dto d)
	{
		var parts=new List<ChatPart>();
		parts.AddRange(d.Parts.Select(p=>p.Kind switch
		{
			"reasoning"=>(ChatPart)new ReasoningPart(p.Text??""),
			"tool"=>p.Tool is {} t?new ToolPart(t):(ChatPart)new TextPart(p.Text??""),
			// A saved photo comes back as the thing it was. A missing or unrecognised payload
			// falls back to text rather than losing the message outright.
			"attachment" or "generated-image"=>AttachmentCodec.Decode(p.Kind,p.Text)??new TextPart(""),
			_=>new TextPart(p.Text??""),
		}));
		// The two flags between row id and interrupted are not stored, so they always come back
		// false.
		return new ChatMessage(d.Id,d.Role,new ValueList<ChatPart>(parts),d.Timestamp,d.RowId,false,false,d.Interrupted);
	}

	sealed record Dto(string Id,Role Role,List<PartDto> Parts,DateTimeOffset? Timestamp,long? RowId,bool Interrupted);
	sealed record PartDto(string Kind,string? Text,ToolCall? Tool);
}
