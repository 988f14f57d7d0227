/*
 * Immutable records that carry call, call-status, balance, app, voice-profile and insight data;
 * omitted optional values default to null, with Currency set to "USD" and the Active and Enabled
 * flags set to true.
 */
using System;
using System.Collections.Generic;

namespace Taltedex.Core.PhoneCalls;

public sealed record TelnyxDialed(string CallControlId, string CallLegId, string? CallSessionId = null);
/// <summary>
/// IsAlive and State are independent values; AnsweredAt and EndedAt stay null unless the creator
/// supplies them.
/// </summary>
public sealed record TelnyxCallStatus(string CallControlId, bool IsAlive, string State, string? HangupCause = null, DateTimeOffset? AnsweredAt = null, DateTimeOffset? EndedAt = null);
public sealed record TelnyxBalance(decimal Amount, string Currency = "USD");
public sealed record TelnyxCallControlApp(string Id, string Name, string? OutboundVoiceProfileId = null, bool Active = true);
public sealed record TelnyxVoiceProfile(string Id, string Name, IReadOnlyList<string> WhitelistedDestinations, bool Enabled = true);
public sealed record TelnyxConversationInsight(string Summary, DateTimeOffset? CreatedAt = null);
