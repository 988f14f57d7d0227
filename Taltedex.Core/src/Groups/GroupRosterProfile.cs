using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Groups;

// A group member's profile as it matters to a group row: the profile
// name, the "meta" object, the explicit displayname / title lines,
// the profile's linked bot name, its head, and its earlier names.
public sealed record GroupRosterProfile(string Name)
{
	/// <summary>
	/// These five have no initializer and stay null unless set, so a profile may lack meta, names
	/// or head.
	/// </summary>
	public JsonObject Meta { get; init; }
	public string DisplayName { get; init; }
	public string Title { get; init; }
	public string BotName { get; init; }
	public JsonNode Head { get; init; }

	// the member's earlier profile names
	public IReadOnlyList<string> PreviousNames { get; init; } = Array.Empty<string>();
}
