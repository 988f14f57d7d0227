/*
 * Immutable records for voice profile settings and conversation insight summaries from the
 * telephony account.
 */
namespace Taltedex.Core.PhoneCalls {
  public sealed record samplehostVoiceProfile(string? Id, string Name, IReadOnlyList<string> WhitelistedDestinations, bool Enabled = true);
  public sealed record samplehostConversationInsight(string Summary, DateTimeOffset? CreatedAt = null);
}
