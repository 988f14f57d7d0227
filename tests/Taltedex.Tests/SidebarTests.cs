/*
 * Joins BotStore and SessionStore over one ClientGateway with file-backed device stores, as the
 * sidebar does, and checks which choices are shared and which stay on the device. Pin, hide and
 * unread are written to the gateway and seen by stores using a second directory, while the mute is
 * kept only in the first directory. A second test checks that JsonFileStore values persist to a
 * file and that setting null removes a key.
 */
using Taltedex.Core.Bots;
using Taltedex.Core.Composer;
using Taltedex.Core.Net;
using Taltedex.Core.Sessions;
using Xunit;

namespace Taltedex.Tests;

/// <summary>Job 4: the sidebar's lists as ListsHub joins them (ClientGateway, FileDeviceStore, BotStore, SessionStore).</summary>
public sealed class SidebarTests
{
    [Fact]
    public async Task SidebarListsBotsAndChatsAndKeepsPinMuteHideAndUnread()
    {
        await using var gw = await GatewayFixture.StartAsync();
        gw.AddBot("research", "Research");
        var chatId = gw.AddSession("research", "Plans", ["hello", "hi there"]);
        await using var client = await Signed.InAsync(gw.Url);
        var lists = new ClientGateway(client);
        // Two directories act as two devices: dir is this one and other is the second.
        string dir = Signed.TempDir(), other = Signed.TempDir();
        var bots = new BotStore(lists, new FileDeviceStore(dir));
        var sessions = new SessionStore(lists, new FileDeviceStore(dir));
        await bots.RefreshAsync();
        await sessions.RefreshAsync();
        Assert.Equal(["default", "research"], bots.Rows.Select(b => b.Id).Order());
        var chat = Assert.Single(sessions.LiveSummaries());
        Assert.Equal((chatId, "research"), (chat.Id, chat.Profile));

        var now = DateTimeOffset.UtcNow;
        await bots.SetPinnedAsync("research", "Research", true);
        await bots.SetHiddenAsync("default", "Default", true);
        // The mute is given the current time, so the later MuteOf checks use the same moment and
        // stay within the week.
        bots.SetMute("research", MuteChoice.Week, now);
        await sessions.SetUnreadAsync(chat, true);

        // Another device reads pin, hide and unread from the gateway; the mute stays on this one's disk.
        var fresh = new BotStore(lists, new FileDeviceStore(other));
        await fresh.RefreshAsync();
        Assert.True(fresh.Bot("research").Pinned);
        Assert.True(fresh.Bot("default").Hidden);
        Assert.Null(fresh.MuteOf("research", now));
        // A new BotStore over the first directory still sees the mute, which shows it was written
        // to disk there.
        Assert.NotNull(new BotStore(lists, new FileDeviceStore(dir)).MuteOf("research", now));
        var freshSessions = new SessionStore(lists, new FileDeviceStore(other));
        await freshSessions.RefreshAsync();
        Assert.True(freshSessions.LiveSummaries().Single().Unread);
        // Opening the chat clears the unread flag on the gateway's record.
        await freshSessions.OpenedAsync("research", chatId);
        Assert.False((bool)gw.Session(chatId)!["unread"]!);
    }

    [Fact]
    public void AFileStoreKeepsItsValuesForTheNextInstance()
    {
        var file = Path.Combine(Signed.TempDir(), "prefs.json");
        var store = new JsonFileStore(file);
        store.Set("kept", "1");
        store.Set("dropped", "2");
        // Setting null removes the key, so the reloaded store returns null for it.
        store.Set("dropped", null);
        var again = new JsonFileStore(file);
        Assert.Equal(("1", null), (again.Get("kept"), again.Get("dropped")));
    }
}
