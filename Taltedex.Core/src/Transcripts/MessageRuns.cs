/*
 * Decides how neighbouring chat messages merge into timeline runs and whether a run's closing
 * message shows its time. Joins compares two adjacent messages. At applies it to a message's
 * previous and next entries to mark whether it continues a run and whether it ends one, then asks
 * VisibleInMinute about an ending message's timestamp. When fewer is set, a sender-less message
 * hides its time if a later sender-less assistant reply with visible text falls in the same UTC
 * minute.
 */
using Taltedex.Core.Model;

namespace Taltedex.Core.Transcripts;

/// Groups neighbouring chat messages into runs for a timeline.
public static class MessageRuns
{
  /// Whether two standing messages belong to one run.
  public static bool Joins(ChatMessage a, ChatMessage b)
  {
    // System messages never join, not even with each other.
    if (a.Role != b.Role || a.Role == Role.System) return false;
    if (a.Sender?.Key != b.Sender?.Key) return false;
    // Reactions on the earlier message close its run.
    if (a.Reactions is { Count: > 0 }) return false;
    if (a.Timestamp is not { } earlier || b.Timestamp is not { } later)
      return true;
    // E.g. 10:00:00 then 10:05:00 is 300 seconds apart and joins; 10:05:01 starts a new run.
    return (later - earlier).TotalSeconds <= RunGapSeconds;
  }

  /// The run this standing message belongs to in the moment.
  public static Run At(
    IReadOnlyList<ChatMessage> messages,
    int i,
    bool fewer,
    bool dayAbove = false)
  {
    var message = messages[i];
    var joined =
      !dayAbove &&
        i > 0 &&
        Joins(messages[i - 1], message);
    var ending =
      message.Role != Role.System &&
        (
          i + 1 ==
            messages.Count ||
            !Joins(
              message,
              messages[i + 1])
        );
    var time =
      ending &&
        !message.IsStreaming &&
        message.Timestamp is { } stamp &&
        VisibleInMinute(
          messages,
          i,
          fewer,
          stamp);
    return new(
      joined,
      ending,
      time);
  }

  /// Whether the run's time reads in a minute.
  private static bool VisibleInMinute(
    IReadOnlyList<ChatMessage> messages,
    int i,
    bool fewer,
    DateTimeOffset time)
  {
    var message = messages[i];
    if (!fewer) return true;
    if (
      message.Role ==
      Role.System
    )
      return
        false;
    if (
      message.Sender !=
      null
    )
      return
        true;
    for (
      var n = i + 1;
      n <
        messages.Count &&
          n <=
            i +
              SettlingSpanLimit;
      ++n
    ) {
      var later =
        messages[n];
      if (
        later.Timestamp
          is not {} settling
      )
        continue;
      // Integer division by ticks per minute compares whole UTC minutes, so 10:00:59 and 10:01:00
      // differ and end the scan.
      if (
        settling.UtcTicks /
          MinuteTicks !=
          time.UtcTicks /
            MinuteTicks
      )
        break;
      if (
        later.Role is
            not Role.Assistant ||
          later.Sender !=
            null ||
          later.Error !=
            null ||
          later.Interrupted
      )
        continue;
      // Text made only of whitespace and zero-width spaces does not count as visible.
      if (later.Parts.Any(p =>
        p is TextPart t &&
          t.Text.Any(c =>
            !char.IsWhiteSpace(
              c) &&
              c != ZeroWidthSpace)))
        return false;
    }

    return true;
  }

  /// One continuous run of a timeline.
  public readonly record struct Run(
    bool JoinedAbove,
    bool Ends,
    bool ShowTime);

  private const int
    RunGapSeconds =
    300;
  private const char
    ZeroWidthSpace =
    '\u200B';
  /// <summary>
  /// 60 seconds times 10,000,000 ticks per second.
  /// </summary>
  private const int
    MinuteTicks =
    600000000;
  private const int
    SettlingSpanLimit =
    8;
}
