/*
 * Setup check results (Pass by default) and a per-account API key store.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.PhoneCalls;

public enum PhoneSetupCheckState
{
    Pass,
    Warn,
    Fail,
    Unknown
}

public interface IPhoneKeyStore
{
    string ReadKey(string accountId);
    void SaveKey(string accountId, string apiKey);
    void DeleteKey(string accountId);
}
