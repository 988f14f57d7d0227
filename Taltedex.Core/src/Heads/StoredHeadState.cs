using System.Text.Json.Nodes;

namespace Taltedex.Core.Heads;

/// <summary>
/// A bot's head as the gateway holds it when the picker opens: whether one is saved, the stored
/// record (null when none is) and the revision a save must name.
/// </summary>
public sealed record StoredHeadState(bool Saved, JsonNode? Record, int Revision);
