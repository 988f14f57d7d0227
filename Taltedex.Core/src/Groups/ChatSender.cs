using System.Text.Json;
using System.Text.Json.Nodes;
namespace Taltedex.Core.Groups;

/// <summary>
/// A message's sender identity: its key, name, head and profile, plus the member's colour
/// as a hex, or null for a neutral one.
/// </summary>
public sealed record ChatSender(string Key, string Name, JsonNode? Head, string Profile, string? ColorHex);
