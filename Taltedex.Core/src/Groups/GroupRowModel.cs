using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Groups;

// A row in the groups list: avatar, title, subtitle, time column, the
// unread mark and the kind carried by "Tone".
public sealed record GroupRowModel(string Id, string Name, string Line, GroupRowWords.Tone Tone)
{
	public string Image { get; init; }

	// the members' profiles for the row's face stack
	public IReadOnlyList<Face> Faces { get; init; } = Array.Empty<Face>();

	// null = never
	public DateTimeOffset? Time { get; init; }

	public bool Unread { get; init; }

	public bool Pinned { get; init; }

	public bool Muted { get; init; }

	// how many members
	public int MemberCount { get; init; }

	public bool Running { get; init; }

	public string SectionId { get; init; }
	/// <summary>
	/// Order and PinnedAt stay null when unset, while LastAt falls back to zero.
	/// </summary>
	public int? Order { get; init; }
	public double? PinnedAt { get; init; }
	public double LastAt { get; init; }
	/// <summary>
	/// Starts as an empty string rather than null.
	/// </summary>
	public string Search { get; init; } = "";
	/// <summary>
	/// Defaults to true, so a row that never sets this counts as online.
	/// </summary>
	public bool Online { get; init; } = true;
	public bool Hidden { get; init; }
	// a group chat still being created: its row offers only pin, unread and remove
	public bool Pending { get; init; }

	public sealed record Face(string Profile, JsonNode Head);
}
