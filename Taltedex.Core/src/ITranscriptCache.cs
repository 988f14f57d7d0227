using Taltedex.Core.Model;

namespace Taltedex.Core;

/// <summary>The last page of each chat kept on this device, so an opened chat shows at once
/// while the gateway's copy loads.</summary>
public interface ITranscriptCache
{
    /// <summary>The kept messages, null when none are kept.</summary>
    IReadOnlyList<ChatMessage>? Read(string account, string profile, string storedId);
    void Write(string account, string profile, string storedId, IReadOnlyList<ChatMessage> messages);
}
