/*
 * How a call ended locally, and a per-account store that loads, saves and clears call records.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.PhoneCalls;

public enum PhoneLocalEnd
{
    None,
    YouHungUp,
    SafetyStop,
    RingTimeout
}

public interface IPhoneHistoryStore
{
    IReadOnlyList<PhoneCallRecord> Load(string accountId);
    void Save(string accountId, IReadOnlyList<PhoneCallRecord> calls);
    void Clear(string accountId);
}
