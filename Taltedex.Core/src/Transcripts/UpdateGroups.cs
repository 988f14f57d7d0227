/*
 * Turns each chat message into typed rows, then cuts the transcript into runs of small rows that
 * fold together under one collapsible chip. BuildPlan first widens the requested message range
 * across neighbours whose edge rows can fold. It then walks every row, collecting small rows into
 * a run and closing the run at any other row. Rows builds each message's rows lazily and caches
 * them. It also caches the lookback and lookahead judgements (interim replies, superseded cron
 * replies, replies written to a bot) that can make a bot reply count as small. Summary and Opened
 * turn one group into its preview chip and popout, using Items, Rank and shared helpers for
 * titles, previews and time spans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Taltedex.Core.Bots;
using Taltedex.Core.Groups;
using Taltedex.Core.Model;

namespace Taltedex.Core.Transcripts;

/// <summary>
/// Holds no state of its own; every cache lives in a Rows instance that callers pass in.
/// </summary>
public static class UpdateGroups
{
  /// A turn that carries a voice-chat transcript header.
  public static bool IsVoiceTranscript(string text)
  {
    // Null or whitespace text is rejected before TrimStart runs.
    if (string.IsNullOrWhiteSpace(text))
      return false;
    // Leading whitespace is ignored, so an indented header still counts as a voice transcript.
    var s = text.TrimStart();
    return s.StartsWith("[Voice chat transcript", StringComparison.Ordinal)
      && (VoiceHeaderRx.IsMatch(s) || s.StartsWith("[Voice chat transcript", StringComparison.Ordinal));
  }

  /// <summary>
  /// Matches text that opens with, for example, "2 helpers finished" or "Helper timed out". It is
  /// used both to classify system notes and, in IsWorkFinished, to test row titles.
  /// </summary>
  static readonly System.Text.RegularExpressions.Regex HelperFinishedRx = new(
      @"^(?:\d+ )?[Hh]elpers? (?:finished|failed|stopped early|cancelled|interrupted|timed out|stalled)\b",
      System.Text.RegularExpressions.RegexOptions.Compiled);

  // One whole message, kind for kind as the update rows draw it.
  public static IReadOnlyList<UpdateRow> BuildMessageRows(ChatMessage m, Input input)
  {
    // Each row id is the message id plus a kind suffix. Ids must stay unique within a message
    // because group keys and popout member ids are built from them.
    var rows = new List<UpdateRow>();

    // A system message yields at most one row, and the branch order sets the priority: error, then
    // job or scheduled wake, then recovered cron process note, then process headline, then helper
    // report, and otherwise a timeline notice.
    if (m.Role == Role.System)
    {
      var note = m.Text.Trim();
      // An empty note yields no rows; BuildPlan treats a message with zero rows as foldable at
      // both ends.
      if (note.Length == 0)
        return rows;
      if (m.Error != null)
        rows.Add(new UpdateRow($"{m.Id}|err", m.Id, UpdateRowKind.Error, "", note, false, default));
      else if (m.Job != null || TimelineNotes.IsScheduledWake(note))
        rows.Add(new UpdateRow($"{m.Id}|bg", m.Id, UpdateRowKind.BackgroundResult,
          m.Job ?? TimelineNotes.ScheduledWake(note)?.Item1 ?? note, note, false, default, Cron: true));
      else if (CronDeliveries.ProcessNote(note) is { } recovered)
      {
        // When no headline parses out of the recovered note, the title falls back to a fixed label
        // and the body to the recovered text.
        var hl = TimelineNotes.ProcessHeadline(recovered);
        rows.Add(new UpdateRow($"{m.Id}|bg", m.Id, UpdateRowKind.BackgroundResult,
          hl?.Item1 ?? "Background task finished", hl?.Item2 ?? recovered, false, default, Process: true));
      }
      else if (TimelineNotes.ProcessHeadline(note) is var processResult && processResult != null)
        rows.Add(new UpdateRow($"{m.Id}|bg", m.Id, UpdateRowKind.BackgroundResult,
          processResult.Value.Item1, processResult.Value.Item2, false, default, Process: true));
      else if (HelperFinishedRx.IsMatch(note) || string.Equals(note, "Background update", StringComparison.OrdinalIgnoreCase))
        // Old transcripts had neither Cron nor Process. One local subagent/helper report is still background work.
        rows.Add(new UpdateRow($"{m.Id}|bg", m.Id, UpdateRowKind.BackgroundResult,
          note, note, false, default, Glyph: StepGlyph.Subagent));
      else
      {
        var notice = TimelineNotes.Note(note);
        // A hidden notice produces no row at all, like an empty note.
        if (notice.Kind == TimelineNoteKind.Hidden)
          return rows;
        rows.Add(new UpdateRow($"{m.Id}|note", m.Id, UpdateRowKind.Notice, notice.Text, notice.Text, false, default));
      }
      return rows;
    }

    // A user message also yields one row. The order is voice transcript, cron delivery, relay from
    // another bot (Sender set), scheduled wake, and otherwise your own bubble with Mine set.
    if (m.Role == Role.User)
    {
      var text = m.Text.Trim();
      if (IsVoiceTranscript(text))
        rows.Add(new UpdateRow($"{m.Id}|voice", m.Id, UpdateRowKind.BackgroundResult,
          "Voice chat", text, false, default, Voice: true));
      else if (m.Job != null || CronDeliveries.MayBeCron(text))
      {
        // A scheduled result can arrive as a user-shaped card. The stored job or the parsed
        // delivery names the work; otherwise the raw text is the body.
        var cron = CronDeliveries.Parse(text);
        // The title prefers the job stored on the message, then the job parsed from the text, then
        // a fixed label.
        var title = m.Job ?? cron?.Job ?? "Scheduled job";
        var body = cron?.Body ?? text;
        rows.Add(new UpdateRow($"{m.Id}|bg", m.Id, UpdateRowKind.BackgroundResult,
          title, body, false, m.Sender, Cron: true));
      }
      else if (m.Sender != null)
        // Collapsed as "From …" work, never a person bubble.
        rows.Add(new UpdateRow($"{m.Id}|bg", m.Id, UpdateRowKind.BackgroundResult,
          $"From {m.Sender.Name}", text, false, m.Sender, Delivery: true, ReplyToOurDM: m.ReplyToOurDM));
      else if (TimelineNotes.IsScheduledWake(text) && TimelineNotes.ScheduledWake(text) is { } scheduled)
        rows.Add(new UpdateRow($"{m.Id}|bg", m.Id, UpdateRowKind.BackgroundResult,
          scheduled.Item1, scheduled.Item2, false, default, Cron: true));
      else
        rows.Add(new UpdateRow($"{m.Id}|u", m.Id, UpdateRowKind.Bubble, "", text, true));
      return rows;
    }

    // For assistant messages, parts are scanned in order. Reasoning text accumulates, bot DMs and
    // prompt cards become rows during the loop, and the remaining visible tool calls are gathered
    // for a single tool-run row.
    var actions = new List<ToolCall>();
    string thought = null;
    // Numbers the DM rows, so two message_agent calls in one message get the distinct ids "|dm0"
    // and "|dm1".
    var toBot = 0;
    foreach (var p in m.Parts)
    {
      if (p is ReasoningPart rp)
      {
        // Reasoning parts are trimmed and joined with a blank line; whitespace-only parts are
        // skipped.
        if (!string.IsNullOrWhiteSpace(rp.Text))
          thought = thought == null ? rp.Text.Trim() : thought + "\n\n" + rp.Text.Trim();
      }
      else if (p is ToolPart tp)
      {
        ToolCall c = tp.Call;
        if (c.Name == "message_agent")
        {
          // Several argument names are tried in order for the recipient and the body.
          var args = ToolArgs.Of(c);
          var target = ToolArgs.FirstString(args, "target", "profile", "agent", "to", "recipient");
          var body = ToolArgs.FirstString(args, "message", "text", "content", "prompt");
          var sender = target.Length > 0 ? BotDMs.Sender(target, input.Bots) : default;
          // The title falls back from the resolved bot's name to the raw target, then to a generic
          // label.
          var title = sender != null ? $"To {sender.Name}" : target.Length > 0 ? $"To {target}" : "To another bot";
          rows.Add(new UpdateRow($"{m.Id}|dm{toBot++}", m.Id, UpdateRowKind.BackgroundResult,
            title, body, false, sender, SentTo: true));
          continue;
        }
        else if (c.Name is "clarify" or "ask_user" or "draft_message")
          // A card on the timeline of its own, not treated as work.
          rows.Add(new UpdateRow($"{m.Id}|prompt-{c.Id}", m.Id, UpdateRowKind.Prompt, c.Name, c.ArgsText ?? ""));
        else if (!RunSummary.Hidden(c))
          actions.Add(c);
      }
    }
    // A message gets at most one tool-run row, placed after its DM and prompt rows. Row order is
    // therefore DMs and prompts, tools, words, error.
    if (actions.Count > 0)
    {
      // A live tool run is not small, so while the message streams or any call runs, this row
      // breaks a run.
      var running = m.IsStreaming || actions.Any(t => t.State == ToolState.Running);
      // The summary text serves as both title and body, and the glyph is chosen from it.
      var s = RunSummary.Summarize(actions, running);
      rows.Add(new UpdateRow($"{m.Id}|tools", m.Id, UpdateRowKind.ToolRun, s, s, false, default,
        Live: running, Glyph: RunSummary.GlyphFor(s), Tools: actions, Thought: thought));
    }

    // The assistant's words become a bubble unless they are silent, a voice transcript, or parse
    // as a cron delivery.
    var words = m.Text.Trim();
    // Silence lives in the updates as much as the popout.
    if (words.Length > 0 && !TimelineNotes.IsSilentWords(words))
    {
      if (IsVoiceTranscript(words))
        rows.Add(new UpdateRow($"{m.Id}|voice", m.Id, UpdateRowKind.BackgroundResult,
          "Voice chat", words, false, default, Voice: true));
      else if (CronDeliveries.MayBeCron(words) && CronDeliveries.Parse(words) is { } cron)
        rows.Add(new UpdateRow($"{m.Id}|bg", m.Id, UpdateRowKind.BackgroundResult,
          cron.Job, cron.Body, false, m.Sender, Cron: true));
      else
        rows.Add(new UpdateRow($"{m.Id}|a", m.Id, UpdateRowKind.Bubble, input.BotName, words, false, m.Sender));
    }
    // The error row always comes last among the message's rows.
    if (m.Error != null)
      rows.Add(new UpdateRow($"{m.Id}|err", m.Id, UpdateRowKind.Error, "", m.Error, false, default));
    return rows;
  }

  /// <summary>
  /// Finished tool runs, every background result and notices can fold on their own. Bubbles,
  /// prompts, errors and live tool runs cannot; Rows.Small adds the bot replies judged interim or
  /// superseded.
  /// </summary>
  public static bool IsSmall(UpdateRow row) => row.Kind switch
  {
    UpdateRowKind.ToolRun => !row.Live,
    UpdateRowKind.BackgroundResult => true,
    UpdateRowKind.Notice => true,
    _ => false
  };

  /// A turn of yours, or of the bot's own, ending the segment.
  public static bool EndsTalk(UpdateRow row) => row.Kind switch
  {
    UpdateRowKind.Bubble => row.Mine,
    // Our own cron result and voice marker are just as much a turn in the conversation.
    UpdateRowKind.BackgroundResult => row.Cron || row.Voice,
    // A card on the timeline — answered at whatever moment the person chooses.
    UpdateRowKind.Prompt => true,
    _ => false
  };

  /// <summary>
  /// Acts as a boundary for FindInterim's scans. It covers a background row that is none of bot
  /// talk, finished work, cron or voice, and a notice reading exactly "Background update".
  /// </summary>
  public static bool IsGenericUpdateTrigger(UpdateRow row) => row.Kind switch
  {
    UpdateRowKind.BackgroundResult => !IsBotTalk(row) && !IsWorkFinished(row) && !row.Cron && !row.Voice,
    UpdateRowKind.Notice => string.Equals(row.Text.Trim(), "Background update", StringComparison.OrdinalIgnoreCase),
    _ => false
  };

  /// <summary>
  /// Defines the rows FindWritesToBot may step over while looking back for what prompted a reply:
  /// finished tool runs, ordinary notices other than failed turns and "Background update", and
  /// finished work.
  /// </summary>
  public static bool SkipsBeforeBotReply(UpdateRow row) => row.Kind switch
  {
    UpdateRowKind.ToolRun => !row.Live,
    UpdateRowKind.Notice => !TimelineNotes.IsFailedTurn(row.Text)
         && !string.Equals(row.Text.Trim(), "Background update", StringComparison.OrdinalIgnoreCase),
    UpdateRowKind.BackgroundResult => IsWorkFinished(row),
    _ => false
  };

  /// A finished assistant turn that chose no words, or a system note of a silent run.
  public static bool IsSilentReply(ChatMessage m) =>
      m.Role == Role.Assistant && !m.IsStreaming && TimelineNotes.IsSilentWords(m.Text)
      || m.Role == Role.System && m.Job == null && string.Equals(m.Text.Trim(), "Nothing to report — this run was silent", StringComparison.Ordinal);

  /// <summary>
  /// Selects the bot's own words: a bubble that is not yours and carries no sender.
  /// </summary>
  public static bool IsBotsReply(UpdateRow row) =>
      row.Kind == UpdateRowKind.Bubble && !row.Mine && row.Sender == null;

  /// Sent to another bot ("To Curie"), or relayed back to you ("From Curie").
  public static bool IsBotTalk(UpdateRow row) =>
      row.Kind == UpdateRowKind.BackgroundResult && (row.SentTo || (row.Delivery && !row.Cron));

  /// A helper or background process wrapping up.
  public static bool IsWorkFinished(UpdateRow row) =>
      row.Kind == UpdateRowKind.BackgroundResult && !row.Delivery && !row.Cron && !row.Aside && !row.Voice && !row.SentTo
          && (row.Process || HelperFinishedRx.IsMatch(row.Title));

  /// <summary>
  /// Covers bot talk and finished work alike; both count as the exchange that FindInterim looks
  /// for.
  /// </summary>
  public static bool IsTalk(UpdateRow row) => IsBotTalk(row) || IsWorkFinished(row);

  /// <summary>
  /// Senders match by key, or by trimmed name ignoring case, so a sender resolved with another key
  /// still matches.
  /// </summary>
  public static bool SameBot(ChatSender a, ChatSender b) =>
      a.Key == b.Key || string.Equals(a.Name.Trim(), b.Name.Trim(), StringComparison.OrdinalIgnoreCase);

  /// A voice marker, or an expanded aside: it stands alone.
  public static bool StandsAlone(UpdateRow row) =>
      row.Kind == UpdateRowKind.BackgroundResult && (row.Voice || (row.Aside && row.Expanded));

  /// A failed-turn notice right after your own message — shown on its own.
  public static bool FailedYours(Member m, Rows rows)
  {
    // Looks back at most eight messages for the nearest user or assistant message, skipping system
    // messages. The check holds only when that message is a plain user message with no sender and
    // no job.
    var r = rows.At(m.Message)[m.Row];
    if (r.Kind != UpdateRowKind.Notice || !TimelineNotes.IsFailedTurn(r.Text))
      return false;
    var floor = Math.Max(0, m.Message - 8);
    for (var j = m.Message - 1; j >= floor; j--)
    {
      var msg = rows.Input.Messages[j];
      if (msg.Role == Role.User)
        return msg.Sender == null && msg.Job == null;
      if (msg.Role == Role.Assistant)
        return false;
    }
    return false;
  }

  /// <summary>
  /// Used by BuildPlan's range widening, so standalone rows and failed-turn notices stop the
  /// widening even when they are small.
  /// </summary>
  static bool JoinsRun(Member m, Rows rows) =>
      rows.Small(m) && !StandsAlone(rows.At(m.Message)[m.Row]) && !FailedYours(m, rows);

  /// The stable key of a run: its head message, or its head row when small rows precede it.
  public static string Key(Group group, Rows rows)
  {
    // When a small row precedes the head row in its message, that row belongs to an earlier group,
    // so the message id alone would not be unique. Example: head at row 0 gives "m1|grp"; head at
    // row 1 after a small notice gives "m1|tools|grp".
    var head = rows.At(group.Head.Message);
    var anchor = rows.Input.Messages[group.Head.Message].Id;
    var cut = false;
    for (var r = 0; r < group.Head.Row; r++)
    {
      if (rows.Small(new Member(group.Head.Message, r)))
      {
        cut = true;
        break;
      }
    }
    if (!cut)
      return anchor + LineSuffix;
    return head[group.Head.Row].Id + LineSuffix;
  }

  /// How many messages a run may reach beyond the requested range.
  public const int Reach = 160;

  /// A bot reply at least this long, right after your turn, answers you.
  public const int AnswerLength = 600;

  /// <summary>
  /// Appended to group keys, while MemberSuffix is appended to popout member ids; the different
  /// suffixes keep them from colliding with plain row ids.
  /// </summary>
  public const string LineSuffix = "|grp";
  public const string MemberSuffix = "|in";

  /// <summary>
  /// A null count means through the last message. Passing existingRows reuses its cached rows and
  /// judgements across calls on the same Input.
  /// </summary>
  public static Plan BuildPlan(Input input, int startIndex = 0, int? count = null, Rows? existingRows = null)
  {
    var messages = input.Messages;
    // Despite its name this is a count. For example, startIndex 10 with a null count over 25
    // messages gives 15.
    var endIndex = count ?? (messages.Count - startIndex);
    // An empty or out-of-range request returns an empty plan instead of throwing.
    if (endIndex <= 0 || startIndex < 0 || startIndex + endIndex > messages.Count)
      return new Plan();

    var rows = existingRows ?? new Rows(input);
    // Whether a message's edge rows can fold into the stretch around them.
    bool EndsSmall(int i)
    {
      // A message with no rows counts as small at both ends, so empty messages never stop the
      // widening.
      var rs = rows.At(i);
      return rs.Count == 0 || JoinsRun(new Member(i, rs.Count - 1), rows);
    }
    bool StartsSmall(int i) => rows.At(i).Count == 0 || JoinsRun(new Member(i, 0), rows);

    // Widening moves backward while the last row of message from-1 and the first row of message
    // from can both fold, for at most Reach messages. Example: with start 100, if 99 and 100 fold
    // together and 98 and 99 fold together but 97 ends in a bubble, from stops at 98.
    var runEnd = startIndex + endIndex;
    var from = startIndex;
    while (from > 0 && startIndex - from < Reach && EndsSmall(from - 1) && StartsSmall(from))
      from--;
    var to = runEnd - 1;
    // Widening moves forward by the same rule, so a run crossing the requested range is planned
    // whole.
    while (to + 1 < messages.Count && to - (runEnd - 1) < Reach && EndsSmall(to) && StartsSmall(to + 1))
      to++;

    var plan = new Plan();
    var run = new List<Member>();
    // Records the current run as a group, maps each member to the group's index and empties the
    // run; it does nothing when the run is empty.
    void Close()
    {
      if (run.Count == 0)
        return;
      var index = plan.Groups.Count;
      foreach (var member in run)
        plan.ByMember[member] = index;
      // The members are copied into an array because the run list is cleared and reused.
      plan.Groups.Add(new Group(run.ToArray()));
      run.Clear();
    }

    for (var i = from; i <= to; i++)
    {
      var ms = rows.At(i);
      for (var r = 0; r < ms.Count; r++)
      {
        var m = new Member(i, r);
        // Standalone rows and failed-turn notices become single-member groups and close the run
        // before them. Rows that are not small also close the run but join no group, so GroupOf
        // returns null for them.
        if (StandsAlone(ms[r]) || FailedYours(m, rows))
        {
          Close();
          run.Add(m);
          Close();
        }
        else if (rows.Small(m))
          run.Add(m);
        else
          Close();
      }
    }
    // Closes a trailing run that reaches the widened end.
    Close();
    return plan;
  }

  /// <summary>
  /// Orders marks in the chip: relays from bots 5, DMs to bots 4, other background 3, cron 2, tools
  /// 1, notices 0. Items gives the bot's bubbles -1, so they rank last.
  /// </summary>
  public static int Rank(UpdateRow row) => row.Kind switch
  {
    UpdateRowKind.BackgroundResult => row.SentTo ? 4 : row.Delivery ? 5 : row.Cron ? 2 : 3,
    UpdateRowKind.ToolRun => 1,
    _ => 0
  };

  // The rows that speak for a run — each update within it, the tools, the reply — in turn.
  static List<GroupItem> Items(Group group, Rows rows)
  {
    // Notices get a generic glyph; bubbles take the bot's name and its own face when one is set.
    var items = new List<GroupItem>();
    foreach (var m in group.Members)
    {
      var row = rows.At(m.Message)[m.Row];
      switch (row.Kind)
      {
        case UpdateRowKind.BackgroundResult:
          // A background row shows its sender's face when the sender is known, and its glyph
          // otherwise.
          items.Add(new GroupItem(row.Id, row, m.Message, row.Title,
            row.Sender != null ? UpdateMark.OfFace(row.Sender) : UpdateMark.OfGlyph(row.Glyph), Rank(row)));
          break;
        case UpdateRowKind.ToolRun:
          items.Add(new GroupItem(row.Id, row, m.Message, row.Title, UpdateMark.OfGlyph(row.Glyph), 1));
          break;
        case UpdateRowKind.Notice:
          items.Add(new GroupItem(row.Id, row, m.Message, row.Title, UpdateMark.OfGlyph(StepGlyph.Other), 0));
          break;
        case UpdateRowKind.Bubble:
          // The bot's own reply, in its own mark.
          items.Add(new GroupItem(row.Id, row, m.Message, rows.Input.BotName,
            rows.Input.OwnFace != null ? UpdateMark.OfFace(rows.Input.OwnFace) : UpdateMark.OfGlyph(StepGlyph.Other), -1));
          break;
      }
    }
    return items;
  }

  // "With Curie" — who the conversation was among, when the bot replied in the run.
  static string? TalkedWith(IReadOnlyList<GroupItem> all)
  {
    // A "With" title applies only when the bot itself replied within the run.
    if (!all.Any(i => i.Original.IsBubble))
      return null;
    var names = new List<string>();
    foreach (var i in all)
    {
      if (!IsBotTalk(i.Original))
        continue;
      // Without a sender, the name comes from the title: "To Scout: hello" gives the head "To
      // Scout", and removing the prefix leaves "Scout".
      var name = i.Original.Sender?.Name?.Trim() ?? FromToPrefixRx.Replace(Head(i.Title), "").Trim();
      if (name.Length > 0 && !names.Contains(name, StringComparer.Ordinal))
        names.Add(name);
    }
    // Names are distinct by ordinal comparison, so case variants count twice. Three or more names
    // give, for example, "With 3 bots".
    return names.Count switch { 0 => null, 1 => $"With {names[0]}", 2 => $"With {names[0]} and {names[1]}", _ => $"With {names.Count} bots" };
  }

  // A run of one cron job's deliveries and replies names itself by the job.
  static string? CronRunTitle(IReadOnlyList<GroupItem> all)
  {
    // Needs at least one cron row and one bubble. All cron title heads must match ignoring case
    // and surrounding whitespace, and the first head is returned in its original casing.
    var cron = all.Where(i => i.Original.Kind == UpdateRowKind.BackgroundResult && i.Original.Cron).ToList();
    var bubbles = all.Count(i => i.Original.IsBubble);
    if (cron.Count == 0 || bubbles == 0)
      return null;
    var titles = cron.Select(i => Head(i.Title).Trim().ToLowerInvariant()).ToHashSet();
    if (titles.Count != 1)
      return null;
    return Head(cron[0].Title);
  }

  // (preview, updates line) for a run.
  static (string preview, string updates) Counts(IReadOnlyList<GroupItem> all, string? talk)
  {
    // The checks run in priority order: talk, then cron run, then all-relay, then the default. For
    // example, four plain items give ("3 more", "4 updates").
    var firstWords = all.Select(i => Head(i.Title).Split(" · ")[0]).ToList();
    // True when every item is bot talk (rank 4 or 5) and all items share the same lead before " ·
    // ".
    var firstsOnly = all.All(i => i.Rank >= 4) && firstWords.Distinct(StringComparer.Ordinal).Count() == 1;
    var chat = all.Count(i => i.Original.IsBubble || IsBotTalk(i.Original));
    if (talk != null)
      return ($"{chat} messages", $"{chat} messages");
    if (CronRunTitle(all) != null)
    {
      // In a cron run, each bot bubble counts as one earlier run.
      var runs = all.Count(i => i.Original.IsBubble);
      var line = runs == 1 ? "1 earlier run" : $"{runs} earlier runs";
      return (line, line);
    }
    if (firstsOnly)
      return ($"{all.Count} messages", $"{all.Count} messages");
    return ($"{all.Count - 1} more", $"{all.Count} updates");
  }

  /// The run's preview line and its collapsed chip: up to three distinct marks, by rank.
  /// Null when the run has a single row.
  public static (string Preview, UpdatesGroup Updates)? Summary(Group group, Rows rows)
  {
    var all = Items(group, rows);
    if (all.Count <= 1)
      return null;
    // Sorts by rank, highest first; ties put the later item first.
    var byRank = all
      .Select((item, idx) => (item, idx))
      .OrderByDescending(x => x.item.Rank)
      .ThenByDescending(x => x.idx)
      .Select(x => x.item)
      .ToList();
    var talk = TalkedWith(all);
    var cron = talk == null ? CronRunTitle(all) : null;
    var marks = new List<UpdateMark>();
    foreach (var item in byRank)
    {
      if (marks.Count >= 3)
        break;
      // When the title already names the talk or the cron job, the bot's own face is left out of
      // the marks.
      if ((talk != null || cron != null) && item.Original.IsBubble)
        continue;
      // Duplicates are dropped with SameMark, which compares face marks by key, so each bot
      // appears once among at most three marks.
      if (!marks.Any(m => SameMark(m, item.Mark)))
        marks.Add(item.Mark);
    }
    // The title is the talk line, else the cron title, else the head of the top-ranked item, cut
    // to 44 characters.
    var first = Short(talk ?? cron ?? Head(byRank[0].Title));
    // The first element of Counts, such as "3 more", becomes the text after " · " in the preview
    // line.
    var (updates, summaryLine) = Counts(all, talk);
    var sentHead = all.Select(i => Head(i.Title).Split(" · ")[0]).ToList();
    var updatesGroup = new UpdatesGroup(marks, updates, all.Count, true, sentHead, false);
    return ($"{first} · {updates}", updatesGroup);
  }

  /// What the popout shows for a run: its title, detail line, member rows and a hash of
  /// them. Null for a lone row.
  public static UpdatesOpened? Opened(Group group, Rows rows)
  {
    // Lone rows get no popout, as in Summary.
    var all = Items(group, rows);
    if (all.Count <= 1)
      return null;
    var talk = TalkedWith(all);
    var cron = talk == null ? CronRunTitle(all) : null;
    var sentHead = all.Select(i => Head(i.Title).Split(" · ")[0]).Distinct(StringComparer.Ordinal).ToList();
    var firstsOnly = all.All(i => i.Rank >= 4) && sentHead.Count == 1;
    // The title is the talk line, else the cron title, else the shared lead of an all-relay run,
    // else "Updates".
    var title = talk ?? (cron != null ? Short(cron) : firstsOnly ? Short(Head(all[0].Title)) : "Updates");
    // Each member's message supplies its latest timestamp, falling back to its timestamp; undated
    // messages are skipped.
    var dates = group.Members
      .Select(m => rows.Input.Messages[m.Message] is var msg && (msg.LatestTimestamp ?? msg.Timestamp) is { } d ? d : (DateTimeOffset?)null)
      .Where(t => t != null)
      .Select(t => t!.Value)
      .ToList();
    // Member rows carry day labels only when the dates fall on more than one local day.
    var dated = dates.Count >= 2 && LocalDay(dates.Min()) != LocalDay(dates.Max());
    var memberRows = all.Select(item => BuildMember(item, dated, rows.Input)).ToList();
    var detail = Counts(all, talk).updates;
    if (dates.Count > 0)
      detail = $"{detail} · {Span(dates.Min(), dates.Max(), rows.Input.Now)}";
    // Combines title, detail and each member's id, title, full text and time into one value for
    // comparing popout content. System.HashCode is seeded per process, so the value cannot be
    // compared across runs.
    var hashCode = new HashCode();
    hashCode.Add(title);
    hashCode.Add(detail);
    foreach (var r in memberRows)
    {
      hashCode.Add(r.Id);
      hashCode.Add(r.Title);
      hashCode.Add(r.Full);
      hashCode.Add(r.Time);
    }
    return new UpdatesOpened(title, detail, memberRows, hashCode.ToHashCode());
  }

  static UpdateMemberRow BuildMember(GroupItem item, bool dated, Input input)
  {
    var m = input.Messages[item.MessageIndex];
    var time = m.LatestTimestamp ?? m.Timestamp;
    // The day label is null unless the run spans days and this message has a time.
    var day = dated && time != null ? DayName(time.Value, input.Now) : null;
    switch (item.Original.Kind)
    {
      case UpdateRowKind.BackgroundResult:
        return new UpdateMemberRow(item.Id + MemberSuffix, m.Id, item.Mark, Head(item.Title), time, day,
          Preview(item.Original.Text, item.Original.Process), item.Original.Text, item.Original.Process, false);
      case UpdateRowKind.ToolRun:
        // A tool run with more than one call gets a summary line, recomputed with running set to
        // false and with its spaces kept on one line by Counted.
        var one = item.Original.Tools is { Count: > 1 };
        return new UpdateMemberRow(item.Id + MemberSuffix, m.Id, item.Mark, item.Title, time, day,
          one ? Counted(RunSummary.Summarize(item.Original.Tools!, false)) : "", "", false, false,
          item.Original.Tools, item.Original.Thought);
      case UpdateRowKind.Notice:
        // A notice has no preview or full text, and it is the only case that sets the last flag.
        return new UpdateMemberRow(item.Id + MemberSuffix, m.Id, item.Mark, Head(item.Title), time, day, "", "", false, true);
      case UpdateRowKind.Bubble:
        return new UpdateMemberRow(item.Id + MemberSuffix, m.Id, item.Mark, Head(item.Title), time, day,
          Preview(item.Original.Text, false), item.Original.Text, false, false);
      default:
        return new UpdateMemberRow(item.Id + MemberSuffix, m.Id, item.Mark, Head(item.Title), time, day, "", "", false, false);
    }
  }

  /// The subject of a result title — <c>"Result: text"</c> → <c>"Result"</c>; with no
  /// colon, the title unchanged.
  public static string Head(string title)
  {
    // The check is cut > 0, not cut >= 0, so a title beginning with ": " stays whole.
    var cut = title.IndexOf(": ", StringComparison.Ordinal);
    return cut > 0 ? title[..cut] : title;
  }

  /// <summary>
  /// A 50-character title becomes its first 43 characters, trailing spaces trimmed, plus an
  /// ellipsis, so the result is at most 44 characters.
  /// </summary>
  static string Short(string title) => title.Length <= 44 ? title : title[..43].TrimEnd() + "…";
  // Same mark, same badge: the chip holds at most one of each kind.
  static bool SameMark(UpdateMark a, UpdateMark b) =>
      a.Kind != UpdateMarkKind.Face || b.Kind != UpdateMarkKind.Face
          ? a == b
          : a.Face?.Key == b.Face?.Key;

  /// Numbers mustn't wrap apart from the word after them: "27 commands" stays on one line.
  static readonly System.Text.RegularExpressions.Regex DigitSpaceRx =
      new(@"(\d) ", System.Text.RegularExpressions.RegexOptions.Compiled);
  /// <summary>
  /// Every digit followed by a space is joined, so "v2 build" changes too.
  /// </summary>
  public static string Counted(string words) => DigitSpaceRx.Replace(words, "$1\u00A0");

  /// A note's preview — its body as one line: markdown stripped, whitespace collapsed, lines
  /// joined with a dash unless the previous one ends in punctuation. For a process note,
  /// lines starting with <c>&gt;</c> are dropped when other lines remain.
  public static string Preview(string text, bool process = false)
  {
    // The input is capped at 1200 characters before splitting, which bounds the work but may cut a
    // line short.
    var lines = text.Length > 1200 ? text[..1200] : text;
    var segments = new List<string>();
    // Splitting on both '\r' and '\n' with empty entries removed means CRLF text yields no blank
    // segments.
    foreach (var l in lines.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
    {
      var stripped = RosterPreview.StripMarkdown(l);
      var s = WhitespaceRx.Replace(stripped, " ").Trim();
      if (s.Length > 0)
        segments.Add(s);
    }
    // The '>' lines are removed only if some other line remains; when every line starts with '>',
    // all of them are kept.
    if (process)
      if (segments.Any(l => !l.StartsWith('>')))
        segments.RemoveAll(l => l.StartsWith('>'));
    var parts = new System.Text.StringBuilder();
    foreach (var s in segments)
    {
      if (parts.Length > 0)
      {
        var last = parts[^1];
        // After ending punctuation, or before a bullet, segments are joined by a space; otherwise
        // by a dash. For example, "Done." and "Next" give "Done. Next", while "Title" and "Body"
        // give "Title — Body".
        parts.Append(".!?:;,…".Contains(last) || s.StartsWith('•') ? " " : " — ");
      }
      parts.Append(s);
    }
    return parts.ToString();
  }

  static readonly System.Text.RegularExpressions.Regex WhitespaceRx = new(@"\s+", System.Text.RegularExpressions.RegexOptions.Compiled);

  /// "9:30 AM – 10:15 AM", "Yesterday 9:30 AM – 10:15 AM" or "Mar 3 – Today".
  public static string Span(DateTimeOffset first, DateTimeOffset last, DateTimeOffset now)
  {
    // Spans across different local days show only the two day names, for example "Yesterday –
    // Today".
    if (LocalDay(first) != LocalDay(last))
      return $"{DayName(first, now)} – {DayName(last, now)}";
    var a = Clock(first);
    // For "2:03 PM" and "2:11 PM" the last two characters match, so [..^3] removes " PM" from the
    // first, giving "2:03 – 2:11 PM".
    var b = Clock(last);
    // The day prefix is left off when the span falls on today.
    var day = LocalDay(first) == LocalDay(now) ? "" : DayName(first, now) + " ";
    if (a == b)
      return day + a;
    // Shared meridiem collapses to one and keeps the dash: "2:03 – 2:11 PM".
    if (a.Length > 3 && b.Length > 3 && a[^2..] == b[^2..])
      return day + a[..^3] + " – " + b;
    return day + a + " – " + b;
  }

  /// <summary>
  /// Uses the local time zone of the machine running the code.
  /// </summary>
  static DateOnly LocalDay(DateTimeOffset t) => DateOnly.FromDateTime(t.LocalDateTime);

  /// <summary>
  /// A fixed en-US culture makes "tt" produce AM or PM whatever the user's culture, which Span's
  /// meridiem comparison relies on.
  /// </summary>
  static readonly System.Globalization.CultureInfo EnUs = System.Globalization.CultureInfo.GetCultureInfo("en-US");
  static string Clock(DateTimeOffset t) => t.LocalDateTime.ToString("h:mm tt", EnUs);
  /// <summary>
  /// Returns "Today" or "Yesterday", else the month and day, with the year added only when it
  /// differs from the year of now.
  /// </summary>
  static string DayName(DateTimeOffset t, DateTimeOffset now)
  {
    var day = LocalDay(t);
    var today = LocalDay(now);
    if (day == today) return "Today";
    if (day == today.AddDays(-1)) return "Yesterday";
    return t.LocalDateTime.Year != now.LocalDateTime.Year
        ? t.LocalDateTime.ToString("MMM d, yyyy", EnUs)
        : t.LocalDateTime.ToString("MMM d", EnUs);
  }

  /// <summary>
  /// Matches the header, an optional " · " with up to nine digits or colons, the closing bracket,
  /// trailing spaces or tabs, and then a line break or the end of the text.
  /// </summary>
  static readonly System.Text.RegularExpressions.Regex VoiceHeaderRx = new(
      @"^\[Voice chat transcript(?: · ([0-9:]{1,9}))?\][ \t]*(?:\r?\n|$)",
      System.Text.RegularExpressions.RegexOptions.Compiled);
  static readonly System.Text.RegularExpressions.Regex FromToPrefixRx = new(
      @"^(?:From|To) ", System.Text.RegularExpressions.RegexOptions.Compiled);

  /// <summary>
  /// Has value equality, so it works as a dictionary key in Plan and in the Rows caches.
  /// </summary>
  public readonly record struct Member(int Message, int Row);

  /// <summary>
  /// Members are in transcript order, and Head is the first member.
  /// </summary>
  public sealed record Group(IReadOnlyList<Member> Members)
  {
    public Member Head => Members[0];
    public int StartMessage => Members[0].Message;
    public int EndMessage => Members[^1].Message;
  }

  /// <summary>
  /// Only grouped members appear in ByMember, each mapped to its group's index in Groups.
  /// </summary>
  public sealed class Plan
  {
    public List<Group> Groups { get; } = new();
    public Dictionary<Member, int> ByMember { get; } = new();

    public Group? GroupOf(Member m) => ByMember.TryGetValue(m, out var index) ? Groups[index] : null;
  }

  /// <summary>
  /// Now defaults to the UTC time when the Input is constructed; Span and DayName convert it to
  /// local time.
  /// </summary>
  public sealed class Input
  {
    public required IReadOnlyList<ChatMessage> Messages { get; init; }
    public ChatSender? OwnFace { get; init; }
    public bool IsRoom { get; init; }
    public string BotName { get; init; } = "Taltedex";
    public IReadOnlyList<DeliveryMessages.Seat> Bots { get; init; } = Array.Empty<DeliveryMessages.Seat>();
    public bool FewerTimes { get; init; } = true;
    public DateTimeOffset Now { get; init; } = DateTimeOffset.UtcNow;
  }

  /// <summary>
  /// The caches are never cleared, so one Rows belongs to one unchanging Input snapshot.
  /// </summary>
  public sealed class Rows
  {
    public Input Input { get; }

    readonly Dictionary<int, IReadOnlyList<UpdateRow>> _made = new();
    readonly Dictionary<Member, bool> _interims = new();
    readonly Dictionary<Member, bool> _cronSuperseded = new();
    readonly Dictionary<int, bool> _toBot = new();

    public Rows(Input input)
    {
      Input = input;
    }

    /// <summary>
    /// Builds a message's rows on first use and returns the cached list afterwards.
    /// </summary>
    public IReadOnlyList<UpdateRow> At(int index)
    {
      if (_made.TryGetValue(index, out var made))
        return made;
      var built = BuildMessageRows(Input.Messages[index], Input);
      _made[index] = built;
      return built;
    }

    public bool Small(Member m) => IsSmall(At(m.Message)[m.Row]) || Interim(m) || SupersededCron(m);

    public bool SupersededCron(Member m)
    {
      if (_cronSuperseded.TryGetValue(m, out var known))
        return known;
      var found = FindSupersededCron(m);
      _cronSuperseded[m] = found;
      return found;
    }

    /// <summary>
    /// Returns the lowercased head of a cron row's title, or null for other rows or an empty head.
    /// </summary>
    static string? CronJobKey(UpdateRow row)
    {
      if (row.Kind != UpdateRowKind.BackgroundResult || !row.Cron)
        return null;
      var key = Head(row.Title).Trim().ToLowerInvariant();
      return key.Length != 0 ? key : null;
    }

    // A bot reply to a cron delivery that the same job delivers again, and replies to, later.
    bool FindSupersededCron(Member m)
    {
      // Applies only outside rooms, and only to the bot's own reply.
      if (Input.IsRoom || !IsBotsReply(At(m.Message)[m.Row]))
        return false;
      string? job = null;
      // Looks back up to eight messages, each from its last row, for the nearest cron row. Any row
      // that is not small before it means no job and returns false.
      var floor = Math.Max(0, m.Message - 8);
      for (var i = m.Message - 1; i >= floor && job == null; i--)
      {
        var rs = At(i);
        for (var r = rs.Count - 1; r >= 0; r--)
        {
          var key = CronJobKey(rs[r]);
          if (key != null)
          {
            job = key;
            break;
          }
          if (!IsSmall(rs[r]))
            return false;
        }
      }
      if (job == null)
        return false;
      var seen = false;
      var end = Math.Min(Input.Messages.Count, m.Message + Reach + 1);
      for (var i = m.Message + 1; i < end; i++)
      {
        foreach (var row in At(i))
        {
          var key = CronJobKey(row);
          if (key != null && key == job)
            seen = true;
          else if (EndsTalk(row))
            return false;
          else if (seen && IsBotsReply(row))
            return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Memoized per member, like SupersededCron.
    /// </summary>
    public bool Interim(Member m)
    {
      if (_interims.TryGetValue(m, out var known))
        return known;
      var found = FindInterim(m);
      _interims[m] = found;
      return found;
    }

    // A bot reply in the middle of an exchange with other bots or helpers, followed by a later reply.
    bool FindInterim(Member m)
    {
      // A reply addressed to a bot is interim at once, and a long reply answering you never is.
      if (Input.IsRoom || !IsBotsReply(At(m.Message)[m.Row]))
        return false;
      if (WritesToBot(m.Message))
        return true;
      if (AnswersYou(m))
        return false;
      var talked = false;
      var followed = false;
      var stop = false;
      var end = Math.Min(Input.Messages.Count, m.Message + Reach + 1);
      // Scans forward from the row after m, stopping at a turn end or a generic trigger. Some talk
      // must appear, followed by another bot reply that is not itself addressed to a bot.
      for (var i = m.Message; i < end && !stop; i++)
      {
        var rs = At(i);
        for (var r = 0; r < rs.Count; r++)
        {
          if (i == m.Message && r <= m.Row)
            continue;
          var row = rs[r];
          if (EndsTalk(row) || IsGenericUpdateTrigger(row))
          {
            stop = true;
            break;
          }
          if (IsTalk(row))
            talked = true;
          if (talked && IsBotsReply(row) && !WritesToBot(i))
          {
            followed = true;
            stop = true;
            break;
          }
        }
      }
      if (!followed)
        return false;
      // Scans backward from the row before m: the reply is interim only if talk appears before any
      // turn end or generic trigger. Example: your message, "To Scout", reply m, "From Scout",
      // reply — here m is interim.
      var floor = Math.Max(0, m.Message - Reach);
      for (var i = m.Message; i >= floor; i--)
      {
        var rs = At(i);
        // In m's own message the scan starts just above m's row; in earlier messages it starts at
        // the last row.
        for (var r = (i == m.Message ? m.Row : rs.Count) - 1; r >= 0; r--)
        {
          var row = rs[r];
          if (EndsTalk(row) || IsGenericUpdateTrigger(row))
            return false;
          if (IsTalk(row))
            return true;
        }
      }
      return false;
    }

    public bool WritesToBot(int messageIndex)
    {
      if (_toBot.TryGetValue(messageIndex, out var known))
        return known;
      var found = FindWritesToBot(messageIndex);
      _toBot[messageIndex] = found;
      return found;
    }

    /// <summary>
    /// Checks both the built prompt rows and the message's tool list for the prompt tools.
    /// </summary>
    bool MessageAsksUser(int messageIndex)
    {
      var message = Input.Messages[messageIndex];
      if (message.Role != Role.Assistant)
        return false;
      if (At(messageIndex).Any(r => r.Kind == UpdateRowKind.Prompt))
        return true;
      return message.Tools.Any(c => c.Name is "clarify" or "ask_user" or "draft_message");
    }

    // The bot's reply is addressed to another bot that just wrote to us, not to the person.
    bool FindWritesToBot(int messageIndex)
    {
      // A message that is still streaming, or one that asks the user something, is never treated
      // as addressed to a bot.
      if (Input.Messages[messageIndex].IsStreaming || MessageAsksUser(messageIndex))
        return false;
      // Only the first bot reply bubble in the message is tested.
      var reply = At(messageIndex).FirstOrDefault(IsBotsReply);
      if (reply == null)
        return false;
      var workFinished = false;
      // Looks back up to eight messages; a silent reply on the way ends the search with false.
      var floor = Math.Max(0, messageIndex - 8);
      for (var i = messageIndex - 1; i >= floor; i--)
      {
        if (IsSilentReply(Input.Messages[i]))
          return false;
        var rs = At(i);
        for (var r = rs.Count - 1; r >= 0; r--)
        {
          var row = rs[r];
          // Rows that are not bot talk must be skippable, and finished work passing by is
          // remembered.
          if (row.Kind != UpdateRowKind.BackgroundResult || !IsBotTalk(row))
          {
            if (!SkipsBeforeBotReply(row))
              return false;
            if (IsWorkFinished(row))
              workFinished = true;
            continue;
          }
          // The nearest bot talk decides: our own DM, or a reply to our DM, means the reply is for
          // the person.
          if (row.SentTo)
            return false;
          if (row.ReplyToOurDM)
            return false;
          // An unprompted message from a known bot, with no "To" row to it since the last turn and
          // no finished work in between, makes the reply count as addressed to that bot.
          if (!workFinished && row.Sender is { } sender && !Asked(sender, new Member(i, r)))
            return true;
          // Otherwise the sender's name, its profile and the name after "From " are tested against
          // the reply text, or the reply must read as an internal acknowledgement.
          var head = Head(row.Title);
          var names = new List<string>();
          if (row.Sender?.Name is { Length: > 0 } name)
            names.Add(name);
          if (row.Sender?.Profile is { Length: > 0 } profile)
            names.Add(profile);
          if (head.StartsWith("From ", StringComparison.Ordinal))
            names.Add(head["From ".Length..]);
          return BotDMs.SpeaksTo(names, reply.Text) || BotDMs.IsInternalAck(reply.Text);
        }
      }
      return false;
    }

    /// <summary>
    /// Looks back from the row before the given one, up to Reach messages, for a DM to the same
    /// bot; a turn end first means it was not asked.
    /// </summary>
    bool Asked(ChatSender bot, Member before)
    {
      var floor = Math.Max(0, before.Message - Reach);
      for (var i = before.Message; i >= floor; i--)
      {
        var rs = At(i);
        for (var r = (i == before.Message ? before.Row : rs.Count) - 1; r >= 0; r--)
        {
          var row = rs[r];
          if (EndsTalk(row))
            return false;
          if (row.Kind == UpdateRowKind.BackgroundResult && row.SentTo && row.Sender is { } sender && SameBot(sender, bot))
            return true;
        }
      }
      return false;
    }

    /// <summary>
    /// A reply of at least AnswerLength characters answers you when the nearest earlier row that
    /// ends talk comes before any other bot reply. For example, an 800-character reply right after
    /// your message qualifies; a 500-character one never does.
    /// </summary>
    public bool AnswersYou(Member m)
    {
      var row = At(m.Message)[m.Row];
      if (row.Kind != UpdateRowKind.Bubble || row.Text.Length < AnswerLength)
        return false;
      var floor = Math.Max(0, m.Message - Reach);
      for (var i = m.Message; i >= floor; i--)
      {
        var rs = At(i);
        for (var r = (i == m.Message ? m.Row : rs.Count) - 1; r >= 0; r--)
        {
          var earlier = rs[r];
          if (EndsTalk(earlier))
            return true;
          if (IsBotsReply(earlier))
            return false;
        }
      }
      return false;
    }
  }

  /// <summary>
  /// For bubbles, Title is the bot's name and Rank is -1; MessageIndex points back into
  /// Input.Messages for timestamps.
  /// </summary>
  sealed record GroupItem(string Id, UpdateRow Original, int MessageIndex, string Title, UpdateMark Mark, int Rank);
}
