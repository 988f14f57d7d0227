using Taltedex.Core.Shell;
using IxdaZo.Pages;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Services;

internal static partial class ProofWalks
{
    /// the sidebar's group chats, read where they're drawn: the rows on the full bar, Launch
    /// Room opened from its own row, then the rows again on the folded rail.
    ///
    /// Reads every row by AUTOMATION ID - the same ones a screen reader's query gets - never
    /// the row text.
    private static async Task SidebarGroupChatsAsync(Func<string, Task> shot)
    {
        if (AppState.Client is null)
        {
            throw new InvalidOperationException("not signed in");
        }

        var shell = ShellPage.Current ?? throw new InvalidOperationException("the shell isn't showing");
        await Until(() => Find("shell.tools"), "the sidebar");

        // the rows are read on the full bar first
        if (Find("shell.tools") is not Grid)
        {
            await FoldAsync(shell, false);
        }

        // The first read gets 30 seconds while group chats may still be arriving. The rail check
        // later gets 10.
        var end = DateTime.UtcNow.AddSeconds(30);
        string? failure;
        // Assigned in the condition, so failure holds the last reason when time runs out.
        while ((failure = WalkProof.SidebarGroupChats(shell.SidebarKeys(), false)) is not null
            && DateTime.UtcNow < end)
        {
            await Task.Delay(250);
        }

        if (failure is not null)
        {
            throw new InvalidOperationException(failure);
        }

        // the row itself: a click on a group chat's row opens THAT room
        var lead = await Until(() => Find("sidebar.room.id:rfixture-launch"), "Launch Room's row");

        // the row's accessible name, which is what a screen reader speaks
        if (AutomationProperties.GetName(lead) != "Launch Room. Ivy: I can take the notes.")
        {
            throw new InvalidOperationException("Launch Room's row reads \""
                + AutomationProperties.GetName(lead) + "\"");
        }

        if (Find("sidebar.room.id:rfixture-weekend") == null)
        {
            throw new InvalidOperationException("no Weekend Plans row");
        }

        // A real click rather than Invoke, because the walk checks what a click opens.
        Mouse.Click(lead);
        await Until(() => GroupRoomPage.Current is { IsLoaded: true, RoomKey: "id:rfixture-launch" } room ? room : null,
            "Launch Room's chat after the click");
        // The marked key carries a room: prefix before the room key.
        if (shell.MarkedKey != "room:id:rfixture-launch")
        {
            throw new InvalidOperationException(
                "a click on a group chat's row marked " + shell.MarkedKey);
        }

        await shot("sidebar-group-chats");

        // the rail: the same rows, folded
        await FoldAsync(shell, true);
        end = DateTime.UtcNow.AddSeconds(10);
        while ((failure = WalkProof.SidebarGroupChats(shell.SidebarKeys(), true)) is not null
            && DateTime.UtcNow < end)
        {
            await Task.Delay(250);
        }

        if (failure is not null)
        {
            throw new InvalidOperationException(failure);
        }

        await Until(() => Find("sidebar.room.id:rfixture-weekend"), "Weekend Plans's head in the rail");
        // Gives the rail time to settle before the shot.
        await Task.Delay(500);
        await shot("sidebar-group-chats-rail");
        // Ends on the full bar.
        await FoldAsync(shell, false);
    }
}
