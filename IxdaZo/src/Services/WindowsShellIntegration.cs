using IxdaZo.Shell;

namespace IxdaZo.Services;

/// <summary>
/// The Windows-shell pieces of the app: jump-list verbs, the <c>ixdazo://…</c> URI
/// contract, and inter-app drag-out.
/// </summary>
public static class WindowsShellIntegration
{
    // ---- Jump list verbs ----

    private const string ArgNewChat = "ixdazo://new-chat";
    private const string ArgOpenQuickly = "ixdazo://open-quickly";
    private const string ArgSettings = "ixdazo://settings";
    private const string ArgBotPrefix = "ixdazo://bot/";

    /// <summary>
    /// Tasks (New Chat · Open Quickly · Settings) plus up to five recently-active bots.
    /// Best-effort: failures are logged and skipped.
    /// </summary>
    public static async Task UpdateJumpListAsync(
        IEnumerable<(string Name, string DisplayName)>? recentBots = null)
    {
        // Automation must not mutate the machine's pinned jump list.
        if (Automation.Enabled)
        {
            return;
        }

        try
        {
            if (!Windows.UI.StartScreen.JumpList.IsSupported())
            {
                return;
            }

            var list = await Windows.UI.StartScreen.JumpList.LoadCurrentAsync();
            // Hides the system Recent/Frequent groups. Clearing makes each call replace the whole
            // list, so bots that are no longer recent drop out.
            list.SystemGroupKind = Windows.UI.StartScreen.JumpListSystemGroupKind.None;
            list.Items.Clear();

            var newChat = Windows.UI.StartScreen.JumpListItem.CreateWithArguments(ArgNewChat, "New Chat");
            newChat.Description = "Start a new chat in IxdaZo";
            newChat.GroupName = "Tasks";
            list.Items.Add(newChat);

            var quick = Windows.UI.StartScreen.JumpListItem.CreateWithArguments(ArgOpenQuickly, "Open Quickly");
            quick.Description = "Jump to any bot, chat, or setting";
            quick.GroupName = "Tasks";
            list.Items.Add(quick);

            var settings = Windows.UI.StartScreen.JumpListItem.CreateWithArguments(ArgSettings, "Settings");
            settings.Description = "Open IxdaZo Settings";
            settings.GroupName = "Tasks";
            list.Items.Add(settings);

            if (recentBots is not null)
            {
                // Blank entries still count toward the five, so fewer than five bots can appear.
                foreach (var (name, displayName) in recentBots.Take(5))
                {
                    if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(displayName))
                    {
                        continue;
                    }

                    var item = Windows.UI.StartScreen.JumpListItem.CreateWithArguments(
                        ArgBotPrefix + Uri.EscapeDataString(name),
                        displayName);
                    item.GroupName = "Bots";
                    item.Description = "Open " + displayName;
                    list.Items.Add(item);
                }
            }

            await list.SaveAsync();
        }
        catch (Exception ex)
        {
            // Only the exception type is logged.
            AppLog.Note("shell", "jump list update skipped: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Cold launch / second-instance args from a jump-list verb or explicit URI. Returns true
    /// when the token was recognized and should not also be routed as plain text.
    /// </summary>
    public static bool TryHandleCommandArgument(string? arg)
    {
        if (string.IsNullOrWhiteSpace(arg))
        {
            return false;
        }

        // Matching ignores surrounding whitespace and letter case.
        var trimmed = arg.Trim();

        if (trimmed.Equals(ArgSettings, StringComparison.OrdinalIgnoreCase))
        {
            Navigator.Open("settings");
            return true;
        }
        if (trimmed.Equals(ArgNewChat, StringComparison.OrdinalIgnoreCase))
        {
            Navigator.Open("sessions");
            return true;
        }
        if (trimmed.Equals(ArgOpenQuickly, StringComparison.OrdinalIgnoreCase))
        {
            // Open Quickly currently lands on the same sessions page as New Chat.
            Navigator.Open("sessions");
            return true;
        }
        if (trimmed.StartsWith(ArgBotPrefix, StringComparison.OrdinalIgnoreCase))
        {
            var id = Uri.UnescapeDataString(trimmed[ArgBotPrefix.Length..]);
            // Bot names match case-insensitively. With no client or bot list loaded, nothing
            // matches.
            var bot = AppState.Client?.Bots?.FirstOrDefault(
                b => string.Equals(b.Name, id, StringComparison.OrdinalIgnoreCase));
            if (bot is not null)
            {
                Navigator.Go(new BotChatDestination(bot));
                return true;
            }
        }

        // Unknown tokens and bot links that match no bot fall through to plain-text routing.
        return false;
    }

    // ---- Drag out ----

    /// <summary>
    /// Offers a local file to other apps as a file drop. The provider is invoked inside the
    /// drag-starting handler and must return a local file path; the drag is cancelled when
    /// the file does not exist.
    /// </summary>
    public static void AttachFileDragOut(
        Microsoft.UI.Xaml.UIElement element,
        Func<string> localPathProvider,
        Func<string?>? titleProvider = null)
    {
        element.CanDrag = true;
        element.DragStarting += async (_, args) =>
        {
            var localPath = localPathProvider();
            // Checked before the deferral, so the drag is cancelled synchronously.
            if (string.IsNullOrEmpty(localPath) || !File.Exists(localPath))
            {
                args.Cancel = true;
                return;
            }

            // The handler awaits, so without a deferral the drag would start before the data is
            // set. The deferral is completed on every path.
            var deferral = args.GetDeferral();
            try
            {
                var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(localPath);
                args.Data.SetStorageItems([file]);
                args.Data.RequestedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;

                var title = titleProvider?.Invoke();
                if (!string.IsNullOrEmpty(title))
                {
                    args.Data.Properties.Title = title;
                }
            }
            catch (Exception ex)
            {
                AppLog.Note("shell", "file drag-out skipped: " + ex.GetType().Name);
                // A file that cannot be opened cancels the drag instead of offering an empty
                // package.
                args.Cancel = true;
            }
            finally
            {
                deferral.Complete();
            }
        };
    }
}
