/*
 * Two immutable records: control state with optional parts, and a dispatch made of five strings.
 */
namespace Taltedex.Core.Activity;

using System;
using System.Text.Json.Nodes;

/// <summary>
/// Default construction gives Unknown capability and no snapshot, action or error.
/// </summary>
public sealed record ControlEntry(ControlCapability Capability = ControlCapability.Unknown, ControlSnapshot? Snapshot = null, string? PendingAction = null, string? ActionError = null);

public sealed record ControlDispatch(string Type, string Output, string Notice, string Message, string Display);
