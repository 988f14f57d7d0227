using System.Collections.Generic;
using Taltedex.Core.Models;

namespace Taltedex.Core.Composer;

// ---------------------------------------------------------------------
// The ONE model-and-modes fact set of a chat
// window. A chat window paints two renderers of the same state — the terminal
// tier's GrokTui strips and the native tier's GrokFrame — and that state was
// reachable as loose properties and fields at twelve places. This is the
// single pointer the shared front door passes to both renderers. An
// IMMUTABLE RECORD, not the bag we started from: the
// field-bag postmortem's failure mode was "one field, many fan-outs" and a bag
// has no boundary for it. Mutation is a with-expression — value equality makes
// "same model again" a natural no-op and gives the
// two renderers one comparison instead of twelve fields.
// ---------------------------------------------------------------------
public sealed record ChatModelState(
	string Model = "",
	string Provider = "",
	string ReasoningEffort = "",
	bool Fast = false,
	bool Yolo = false,
	string ApprovalMode = "");

// ---------------------------------------------------------------------
// md-model's menu, as a pure function of its inputs.
// The renderers own the MECHANISM only — one native list, or the terminal
// tier's grouped rows — while what the menu offers and which row is marked
// live LINE-FOR-LINE are this one function's. A
// renderer may be handed a cell count by the mechanism (each renderer
// reading its own count walked the two windows' menus to different
// selections), never a menu of its own.
//
// A flat ModelChoice list is the grammar: a head with a "" Model followed by
// its indented sub-rows, exactly confModelsLines (grok_app_service.py
// L576-L592) — so the groups DECODE from the same list the web app paints and
// nothing travels the wire twice.
// ---------------------------------------------------------------------
public sealed record ModelMenuInput(
	ModelChoice Current,
	IReadOnlyList<ModelChoice> Recents,
	IReadOnlyList<ModelChoice> Favorites,
	IReadOnlyList<string> ReasoningLevels,
	string ReasoningCurrent,
	bool CanTurnOff,
	bool FastSupported,
	bool FastOn,
	// The window's cached catalog is stale and the fetch could not
	// reach the machine — the mode line's offline
	// indicator is this one bool, on both renderers.
	bool Offline,
	// The window's
	// approval mode and yolo flag, carried here so the one composer that owns
	// the mode line reads them for both renderers.
	string ApprovalMode = "",
	bool Yolo = false);
