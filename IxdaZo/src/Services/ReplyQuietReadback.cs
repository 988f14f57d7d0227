/*
 * Supplies the Windows side of the shared quiet-notification probe. RequirePlan and Bind pass the
 * platform flag and the environment lookup to Core. Bind also adds a gate built from automation
 * flags, the live client session, Core's reply-walk test and, when asked, tracking of ChatA. The
 * nested reader answers the probe's native questions: user notification state, a WNF profile read
 * and the app's notification setting. It also runs a foreground check that walks from the main
 * window through the shell, chat page, popups and composer focus to the OS foreground handle. The
 * first step that fails picks the result. Probe lines go to the automation log.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.AppNotifications;

namespace IxdaZo.Services {
  // The Windows implementation of Core's quiet reader: native reads and probe
  // bookkeeping for the reply walk.
  internal static class ReplyQuietReadback {
    /// <summary>
    /// Passes the config to Core's check, together with whether the process runs on Windows and the
    /// environment-variable lookup.
    /// </summary>
    internal static void RequirePlan(System.Text.Json.Nodes.JsonNode config) =>
      Taltedex.Core.Notifications.ToastQuietProbe.RequirePlan(
        OperatingSystem.IsWindows(), System.Environment.GetEnvironmentVariable, config);

    /// <summary>
    /// The gate holds only while automation runs beyond app-only mode on a live non-Quavavan client
    /// that Core confirms is on the reply walk. When requireTrackedA is set, notifications must
    /// also track ChatA.
    /// </summary>
    internal static Taltedex.Core.Notifications.ToastQuietProbe Bind(
      System.Text.Json.Nodes.JsonNode config,
      System.Text.Json.Nodes.JsonNode selectedExtra,
      string selectedWalk,
      Taltedex.Core.Net.GatewaySession boundSession) =>
      new Taltedex.Core.Notifications.ToastQuietProbe(
        OperatingSystem.IsWindows(), System.Environment.GetEnvironmentVariable,
        requireTrackedA => Automation.Enabled && !Automation.AppOnly && AppState.Client is { } client
          && !client.Session.IsQuavavan
          && Taltedex.Core.Notifications.ToastQuietProbe.IsReplyWalk(
            config, selectedExtra, selectedWalk, client.Session.Address.ToString(),
            client.Session.Account.Username, boundSession, client.Session,
            client.Questions.Waiting().Count)
          && (!requireTrackedA
              || IxdaZo.Features.Notifications.NotificationsFeature.Tracks(ChatA)),
        new WindowsReader(), line => AppLog.Note("automation", "walk toasts: " + line));

    /// <summary>
    /// Fixture conversation ids. ReadFixtureForeground maps QuietChat.A and B to these, and Bind's
    /// gate checks ChatA when requireTrackedA is set.
    /// </summary>
    private const string ChatA = "20260929_120000_aabbcc02";
    private const string ChatB = "20260929_120000_aabbcc01";

    /// <summary>
    /// Each import is resolved only from System32, and ExactSpelling stops the runtime from trying
    /// A or W suffixed names.
    /// </summary>
    private sealed class WindowsReader : Taltedex.Core.Notifications.IQuietReader {
      [DllImport("user32.dll", ExactSpelling = true)]
      [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
      private static extern nint GetForegroundWindow();
      [DllImport("shell32.dll", ExactSpelling = true)]
      [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
      private static extern int SHQueryUserNotificationState(out int state);
      [DllImport("ntdll.dll", ExactSpelling = true)]
      [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
      private static extern int NtQueryWnfStateData(
        ref ulong name, nint typeId, nint scope,
        out uint stamp, out uint profile, ref uint bytes);

      /// <summary>
      /// An HRESULT of 0 means success and yields the state; any other result yields null, not a
      /// guess.
      /// </summary>
      public int? ReadQuns() =>
        SHQueryUserNotificationState(out var state) == 0 ? state : null;

      // The profile is read as the status the call returned plus the bytes it
      // wrote; Core decides what they mean.
      public Taltedex.Core.Notifications.QuietProfileRead? ReadFocus() {
        // The state name is passed by reference as the call requires. bytes starts at 4, the size
        // of profile, which receives the state data. The call reports the size it wrote back
        // through bytes.
        var name = 973628810547108981UL;
        uint bytes = 4, stamp, profile;
        return new Taltedex.Core.Notifications.QuietProfileRead(NtQueryWnfStateData(
          ref name, System.IntPtr.Zero,
          System.IntPtr.Zero, out stamp, out profile, ref bytes),
          bytes, stamp, profile);
      }

      /// <summary>
      /// When registration's first flag is false, this answers "Unregistered" without querying
      /// AppNotificationManager; otherwise it gives the setting's enum name.
      /// </summary>
      public string ReadAppSetting() =>
        !Features.Notifications.NotificationsFeature.Registration.Item1
          ? "Unregistered"
          : AppNotificationManager.Default.Setting.ToString();

      // One snapshot of the named conversation's foreground state.
      public Taltedex.Core.Notifications.QuietForeground ReadFixtureForeground(Taltedex.Core.Notifications.QuietChat expected) {
        // Only A and B have fixture ids. Any other value returns ExpectedChatUnknown before the
        // window is touched.
        var trace = expected switch {
          Taltedex.Core.Notifications.QuietChat.A => ChatA,
          Taltedex.Core.Notifications.QuietChat.B => ChatB,
          _ => null,
        };
        if (trace is null) return Taltedex.Core.Notifications.QuietForeground.ExpectedChatUnknown;
        if (App.Window is not { } window) return Taltedex.Core.Notifications.QuietForeground.WindowMissing;
        // XAML objects are read only after the dispatcher confirms this thread owns the window;
        // otherwise the result is NotUiThread.
        if (!window.DispatcherQueue.HasThreadAccess) return Taltedex.Core.Notifications.QuietForeground.NotUiThread;
        if (window.SheetShown) return Taltedex.Core.Notifications.QuietForeground.SheetShown;
        if (window.Content is not FrameworkElement content) return Taltedex.Core.Notifications.QuietForeground.ContentNotElement;
        if (content.XamlRoot is not { } mainRoot) return Taltedex.Core.Notifications.QuietForeground.RootMissing;
        if (Pages.ShellPage.Current is not { } shell) return Taltedex.Core.Notifications.QuietForeground.ShellMissing;
        if (!shell.IsLoaded) return Taltedex.Core.Notifications.QuietForeground.ShellNotLoaded;
        // The shell, and later the chat page, must belong to the main window's XamlRoot, so a page
        // hosted in another root does not count.
        if (shell.XamlRoot != mainRoot) return Taltedex.Core.Notifications.QuietForeground.ShellRootMismatch;
        if (shell.KeyState() is not { } keys) return Taltedex.Core.Notifications.QuietForeground.ShellStateMissing;
        if (!keys.Online) return Taltedex.Core.Notifications.QuietForeground.ShellOffline;
        if (keys.Pane is not (Taltedex.Core.Shell.OpenPane.Chat or Taltedex.Core.Shell.OpenPane.BotChat))
          return Taltedex.Core.Notifications.QuietForeground.NotChatPane;
        // Both the shell's stored id and the chat page's stored id must equal the fixture id, and
        // the chat must be tracked by notifications.
        if (keys.StoredId != trace)
          return Taltedex.Core.Notifications.QuietForeground.ShellChatMismatch;
        if (Pages.ChatPage.Current is not { } page) return Taltedex.Core.Notifications.QuietForeground.ChatMissing;
        if (!page.IsLoaded) return Taltedex.Core.Notifications.QuietForeground.ChatNotLoaded;
        if (page.StoredId != trace) return Taltedex.Core.Notifications.QuietForeground.ChatIdMismatch;
        if (page.XamlRoot != mainRoot) return Taltedex.Core.Notifications.QuietForeground.ChatRootMismatch;
        if (!Features.Notifications.NotificationsFeature.Tracks(trace))
          return Taltedex.Core.Notifications.QuietForeground.ChatNotTracked;
        // Any open popup in the main root fails the check, even if everything else is in place.
        if (VisualTreeHelper.GetOpenPopupsForXamlRoot(mainRoot).Any(p => p.IsOpen))
          return Taltedex.Core.Notifications.QuietForeground.OpenPopup;
        // The composer must be a TextBox named "Composer" that is enabled, visible and holds focus
        // in the main root.
        if (page.FindName("Composer") is not TextBox composer) return Taltedex.Core.Notifications.QuietForeground.ComposerNotTextBox;
        if (!composer.IsEnabled) return Taltedex.Core.Notifications.QuietForeground.ComposerDisabled;
        if (composer.Visibility != Visibility.Visible) return Taltedex.Core.Notifications.QuietForeground.ComposerNotVisible;
        if (FocusManager.GetFocusedElement(mainRoot) != composer)
          return Taltedex.Core.Notifications.QuietForeground.ComposerNotFocused;
        // The OS check comes last: the window handle must be non-zero and equal the foreground
        // window before Verified is returned.
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(window);
        if (hwnd == System.IntPtr.Zero) return Taltedex.Core.Notifications.QuietForeground.OwnedHandleMissing;
        if (hwnd != GetForegroundWindow()) return Taltedex.Core.Notifications.QuietForeground.ForegroundNotOwned;
        return Taltedex.Core.Notifications.QuietForeground.Verified;
      }
    }
  }
}
