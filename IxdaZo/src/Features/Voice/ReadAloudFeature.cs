/*
 * Wires read-aloud of chat replies into each chat page. Register hooks chat opening, creates one
 * ChatHost per ChatPage and keeps it in the shared Hosts list until that chat closes. Each host
 * adds a toggle row to the chat's More menu and a speaker button to the header. Both reflect the
 * shared-preferences read-replies switch, and the host forwards session, center and switch events
 * onto its dispatcher queue. A single static ReadAloudCenter speaks for all chats, and each host
 * tags its readings with a random Scope so stopping or failing in one chat touches only its own
 * reading. A ReadRepliesWatch per host decides which reply, if any, to read next.
 */
using Taltedex.Core.Chat;
using Taltedex.Core.Model;
using Taltedex.Core.Settings;
using Taltedex.Core.Transcripts;
using Taltedex.Core.Voice;
using IxdaZo.Pages;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using FilePreferences = IxdaZo.Features.Transcript.FilePreferences;

namespace IxdaZo.Features.Voice;

/// <summary>
/// Read-aloud of replies. The global switch lives in the chat menu's Prompts
/// group; while it is on a speaker button sits in the chat header. The menu item
/// and the speaker aren't two switches: both are the switch, read and written
/// through the core.
/// </summary>
public static class ReadAloudFeature
{
  public static void Register()
  {
    ChatExtensions.OnOpen.Add(ctx =>
    {
      // Only chat pages get a host; other pages opened through the same hook are left alone.
      if (ctx.Page is not ChatPage)
        return;
      var host = new ChatHost(ctx);
      // Every access to Hosts takes the same lock.
      lock (Hosts)
        Hosts.Add(host);
      ctx.Closed += () =>
      {
        lock (Hosts)
          Hosts.Remove(host);
        // The host leaves the list before Left runs, so a later failure callback for its scope
        // finds no host and is dropped.
        host.Left();
      };
    });
  }

  /// <summary>
  /// Returns null once the chat owning this scope has closed, so center callbacks for closed chats
  /// go nowhere.
  /// </summary>
  private static ChatHost Host(string scope)
  {
    lock (Hosts)
      return Hosts.FirstOrDefault(h => h.Scope == scope);
  }

  /// <summary>
  /// Matches by reference, so a session maps to a host only while that exact object is open in a
  /// chat.
  /// </summary>
  private static ChatHost Host(ChatSession session)
  {
    lock (Hosts)
      return Hosts.FirstOrDefault(h => ReferenceEquals(h.Session, session));
  }

  /// <summary>
  /// Null means no open chat holds this session, which is distinct from false (open, but this
  /// message isn't being read).
  /// </summary>
  public static bool? IsReading(ChatSession session, string messageId)
  {
    if (Host(session) != null)
      return Center.IsReading(messageId);
    return null;
  }

  public static void Toggle(ChatSession session, string messageId) => Host(session)?.Toggle(messageId);

  /// <summary>
  /// Lowercased phase name, for example Idle becomes "idle".
  /// </summary>
  public static string StateName => Center.State.Phase.ToString().ToLowerInvariant();

  private static bool SwitchOn => VoicePrefs.ReadsRepliesAloud(FilePreferences.Shared);

  internal static event Action<string, string> RepliesRead;

  internal static Action<string> FailureShown { get; set; }

  /// <summary>
  /// Shared by every chat. Reachable is false while AppState.Client is null, and failures are
  /// routed back to the host whose scope started the reading.
  /// </summary>
  public static ReadAloudCenter Center { get; } = new ReadAloudCenter(new WindowsReadAloudVoice())
  {
    Reachable = () => AppState.Client != null,
    OnFailure = (scope, reason) => Host(scope)?.Failed(reason)
  };

  private static readonly List<ChatHost> Hosts = new();

  /// One per chat: its menu row, its header button, its watch over the session.
  private sealed class ChatHost
  {
    private readonly ChatContext _ctx;
    private readonly DispatcherQueue _queue;
    private readonly ReadRepliesWatch _watch;
    /// <summary>
    /// Ids of user messages already seen, seeded from the history at open so that only messages
    /// sent afterwards count as new.
    /// </summary>
    private readonly HashSet<string> _yours;
    private readonly ToggleMenuFlyoutItem _row;
    private readonly Button _speaker;

    public string Scope { get; }

    public ChatSession Session => _ctx.Session;

    public ChatHost(ChatContext ctx)
    {
      _watch = new ReadRepliesWatch();
      // The "N" format gives 32 hex digits without dashes; this id tags this chat's readings in
      // the center.
      Scope = Guid.NewGuid().ToString("N");
      _ctx = ctx;
      // Captured on the constructing thread so that the event handlers below can marshal their
      // work back onto it.
      _queue = DispatcherQueue.GetForCurrentThread();
      var messages = ctx.Session.Messages;
      var yours = new HashSet<string>();
      foreach (var id in messages.Where(m => m.Role == Role.User).Select(m => m.Id))
        yours.Add(id);
      _yours = yours;
      // Gives the watch the existing messages and busy state before any change events are
      // subscribed.
      _watch.Appeared(messages, ctx.Session.Busy);
      ctx.Session.Changed += OnSessionChanged;
      Center.Changed += OnCenterChanged;
      _row = AddMenuRow(ctx.MoreMenu);
      _speaker = AddSpeaker(ctx.HeaderTrailing);
      VoicePrefs.ReadRepliesChanged += OnSwitchChanged;
      // Syncs the row and speaker with the current switch right away.
      ShowSwitch();
    }

    private ToggleMenuFlyoutItem AddMenuRow(MenuFlyout menu)
    {
      var row = new ToggleMenuFlyoutItem
      {
        Text = "Read Replies Aloud",
        Icon = new FontIcon { Glyph = "\uE995" }
      };
      AutomationProperties.SetAutomationId(row, "chat.menu.read-replies");
      row.Click += (_, _) => Say(ReadRepliesAloud.Toggle(FilePreferences.Shared));

      // Place receives the current labels, with null for separators, and answers where in the
      // Prompts group to insert and whether separators are needed on either side. The index++
      // keeps each later insert after the earlier ones.
      var placement = ReadRepliesAloud.Place(menu.Items.Select(MenuLabel).ToList(), "Prompts");
      var index = placement.Index;
      if (placement.SeparatorBefore)
        menu.Items.Insert(index++, new MenuFlyoutSeparator());
      menu.Items.Insert(index++, row);
      if (placement.SeparatorAfter)
        menu.Items.Insert(index, new MenuFlyoutSeparator());

      // The check mark is re-read from preferences on every opening, so a change made elsewhere
      // shows up.
      menu.Opening += (_, _) => row.IsChecked = SwitchOn;
      return row;
    }

    private static string MenuLabel(MenuFlyoutItemBase item)
    {
      if (item is MenuFlyoutSeparator)
        return null;
      // Items that are neither plain nor sub items get an empty label rather than null, which
      // keeps them distinct from separators.
      return (item as MenuFlyoutItem)?.Text ?? (item as MenuFlyoutSubItem)?.Text ?? "";
    }

    private Button AddSpeaker(StackPanel header)
    {
      var off = new MenuFlyoutItem
      {
        Text = "Stop Reading Replies Aloud",
        Icon = new FontIcon { Glyph = "\uE74F" }
      };
      AutomationProperties.SetAutomationId(off, "chat.readAloud.off");
      off.Click += (_, _) => Say(ReadRepliesAloud.TurnOff(FilePreferences.Shared));

      var status = new MenuFlyoutItem { Text = "Replies are read aloud", IsEnabled = false };
      var flyout = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight };
      flyout.Items.Add(status);
      flyout.Items.Add(off);

      // Starts collapsed; ShowSwitch makes it visible when the switch is on.
      var speaker = new Button
      {
        Content = new FontIcon { Glyph = "\uE995", FontSize = 14d },
        Flyout = flyout,
        Visibility = Visibility.Collapsed,
        Style = (Style)Application.Current.Resources["QuietButtonStyle"]
      };
      AutomationProperties.SetAutomationId(speaker, "chat.readAloud");
      AutomationProperties.SetName(speaker, "Read Replies Aloud is on");
      ToolTipService.SetToolTip(speaker, "Read Replies Aloud is on");
      header.Children.Add(speaker);
      return speaker;
    }

    private void Say(string words)
    {
      if (_ctx.Page is ChatPage page)
        page.ShowNotice(words, ReadRepliesAloud.NoticeDuration, false);
    }

    private void OnSwitchChanged(IPreferences prefs, bool on)
    {
      // Changes to any other preference store are ignored.
      if (!ReferenceEquals(prefs, FilePreferences.Shared))
        return;
      _queue.TryEnqueue(() =>
      {
        // The watch learns of the switch first, then this chat's reply readings stop if it was
        // turned off.
        _watch.SwitchChanged(on, Session.Messages, Session.Busy);
        if (!on && Center.StopReplies(Scope))
          AppLog.Note("voice", "read replies aloud: off, the reading stopped");
        ShowSwitch();
      });
    }

    private void ShowSwitch()
    {
      var on = SwitchOn;
      _row.IsChecked = on;
      _speaker.Visibility = ReadRepliesAloud.ShowsIndicator(true, on) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// True while the center is busy with a reading started by this chat.
    /// </summary>
    private bool ReadingHere => Center.State.Phase != ReadAloudPhase.Idle && Center.Scope == Scope;

    private void OnSessionChanged() => _queue.TryEnqueue(SessionChanged);

    private void SessionChanged()
    {
      // Does nothing once Left has run.
      if (!_watch.IsOnScreen)
        return;
      var messages = Session.Messages;
      var sent = false;
      // A pending user message with an unseen id means the user just sent something, which stops
      // this chat's reading. For example, with history u1, a new pending u2 is added to _yours and
      // sent becomes true; on the next change u2 is already known and doesn't trigger again.
      foreach (var message in messages.Where(m => m.Role == Role.User && m.IsPending))
      {
        if (_yours.Add(message.Id))
          sent = true;
      }
      if (sent)
      {
        _watch.MessageSent();
        Center.Stop(Scope);
      }
      if (ReadingHere)
      {
        var reading = Center.State.MessageId;
        // If the message being read has vanished from the list and its id has the
        // "local-assistant-" prefix, the reading is moved onto the newest finished reply so it
        // stays tracked.
        if (reading != null && !messages.Any(m => m.Id == reading) && reading.StartsWith("local-assistant-", StringComparison.Ordinal))
        {
          var newest = SpokenReply.Newest(messages);
          if (newest != null && !newest.Pending)
            Center.Rebind(Scope, reading, newest.MessageId);
        }
      }
      // A non-null result from the watch is the id of a reply to read next.
      var next = _watch.SessionChanged(messages, Session.Busy, SwitchOn, ReadingHere);
      if (next != null)
        ReadReply(next, messages);
    }

    private void ReadReply(string id, IReadOnlyList<ChatMessage> messages)
    {
      // Takes the last assistant message with this id; if it is gone, nothing is read.
      var reply = messages.LastOrDefault(m => m.Id == id && m.Role == Role.Assistant);
      if (reply == null)
        return;
      AppLog.Note("voice", "read replies aloud: reading the newest reply");
      var text = SpokenReply.Of(reply).Text;
      // Listeners get the id and the spoken text before the center starts.
      RepliesRead?.Invoke(id, text);
      Center.Read(id, text, Scope, true);
    }

    private void OnCenterChanged()
    {
      _queue.TryEnqueue(() =>
      {
        // Acts only once the center has gone idle and the chat is still shown, so the watch can
        // pick the next reply.
        if (Center.State.Phase != ReadAloudPhase.Idle || !_watch.IsOnScreen)
          return;
        var messages = Session.Messages;
        var next = _watch.ReadingEnded(messages, SwitchOn);
        if (next != null)
          ReadReply(next, messages);
      });
    }

    public void Toggle(string messageId)
    {
      // Asking again for the message being read stops the reading, whatever scope started it.
      if (Center.State.MessageId == messageId)
      {
        Center.Stop();
        return;
      }
      var reply = Session.Messages.LastOrDefault(m => m.Id == messageId && m.Role == Role.Assistant);
      if (reply == null)
      {
        // Goes through Failed, so the FailureShown hook or the dialog applies here too.
        Failed("There’s nothing to read in this reply.");
        return;
      }
      AppLog.Note("voice", "read aloud: started");
      Center.Toggle(messageId, SpokenReply.Of(reply).Text, Scope);
    }

    public void Left()
    {
      // Unsubscribes every handler, then stops only this chat's reading; other chats keep theirs.
      _watch.Left();
      Session.Changed -= OnSessionChanged;
      Center.Changed -= OnCenterChanged;
      VoicePrefs.ReadRepliesChanged -= OnSwitchChanged;
      Center.Stop(Scope);
    }

    public void Failed(string reason)
    {
      _queue.TryEnqueue(async () =>
      {
        if (!_watch.IsOnScreen)
          return;
        // Without a XamlRoot the page isn't in a live tree, so no dialog can be shown.
        var root = ((UIElement)_ctx.Page).XamlRoot;
        if (root == null)
          return;
        AppLog.Note("voice", "read aloud failed");
        // When set, FailureShown replaces the dialog entirely.
        if (FailureShown != null)
        {
          FailureShown(reason);
          return;
        }
        var dialog = new ContentDialog
        {
          Title = "Couldn’t Read Aloud",
          Content = reason,
          CloseButtonText = "OK",
          XamlRoot = root,
          DefaultButton = ContentDialogButton.Close
        };
        AutomationProperties.SetAutomationId(dialog, "chat.readAloud.failure");
        // If showing the dialog throws either of these exception types, the error is swallowed and
        // the failure remains only in the log.
        try
        {
          await dialog.ShowAsync();
        }
        catch (Exception e) when (e is InvalidOperationException || e is COMException)
        {
        }
      });
    }
  }
}
