using System.Text.Json.Nodes;

namespace Taltedex.Core.Groups;

/// <summary>
/// Interrupting a seat by name. The gateway already owns the session under the
/// title the room uses, so this asks it rather than keeping a second correlation
/// that would have to survive a restart to be worth anything.
/// </summary>
public static class GroupInterrupt
{
    /// <summary>Long enough to cover a resume's cold path, short enough to answer from.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// True when the gateway answered the interrupt, whether or not a turn was
    /// running. Anything else — unverified, no session yet, gone — is false.
    /// </summary>
    public static async Task<bool> InterruptAsync(IGroupGateway client, string profile, string storedId)
    {
        try
        {
            // Resumes by stored id to learn the live session id the interrupt has to name.
            var resumed = await client.CallAsync("session.resume", new JsonObject
            {
                ["session_id"] = storedId,
                ["omit_messages"] = true,
                ["profile"] = profile,
            }, Timeout);
            var id = (GroupMember.Str(resumed, "session_id") ?? "").Trim();
            if (id.Length == 0) return false;   // holds no session yet — nothing of this seat's to stop

            var result = await client.CallAsync("session.interrupt", new JsonObject
            {
                ["session_id"] = id,
                ["profile"] = profile,
            }, Timeout);
            var status = GroupMember.Str(result, "status");
            // Either status means the gateway handled the request. Any other status, null
            // included, is false.
            return status == "interrupted" || status == "not_interrupted";
        }
        catch (Exception) { return false; }
    }
}
