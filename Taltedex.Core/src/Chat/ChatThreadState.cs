namespace Taltedex.Core.Chat;

using System.Linq;
using Taltedex.Core.Model;

/// <summary>Everything the renderer needs to paint a thread.</summary>
public sealed record ChatThread(
    string Id,
    string StoredId,
    string Title,
    DateTimeOffset StartedAt,
    string AnchorMessageId,
    int? AnchorRow,
    IReadOnlyList<ChatMessage> Messages,
    bool Running,
    string? Problem = null)
{
    /// <summary>The thread's messages without the system lines.</summary>
    public IReadOnlyList<ChatMessage> Spoken =>
        [.. Messages.Where(m => m.Role != Role.System)];
}

/// <summary>A banner shown for a thread that is busy elsewhere.</summary>
public sealed record ThreadBusyBanner(string Title, string Note, string? ThreadKey = null);
