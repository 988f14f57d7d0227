/*
 * Defines a labeled display value whose Strong and People flags default to false.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Drafts;

public sealed record DraftField(string Label, string Value,
    bool Strong = false, bool People = false);
