namespace Taltedex.Core.Groups;

using System.Text.Json.Nodes;
using Taltedex.Core.BotPages;
using Taltedex.Core.Bots;

/// One group chat's user-visible writes: create, rename, change members,
/// delete. It owns no state of its own: each mutation rewrites the installed
/// bots' config meta through [IGroupMetaWriter] first — the membership roster
/// lives there — then commits to the [GroupStore] (identity cache + offline
/// mirror). Rename and roster edits bump [GroupRoom.SyncRevision]; delete
/// removes the local mirror, writes a tombstone for other devices, and
/// removes the roster references. Every failure is a [BotWriteException]
/// the pages show verbatim.
public sealed partial class GroupManager
{
    IGroupMetaWriter writer;
    GroupSync? sync;

    public GroupManager(GroupStore store, IGroupMetaWriter writer, GroupSync? sync = null)
    {
        this.writer = writer;
        this.sync = sync;
        Store = store;
    }

    /// The identity cache and offline mirror every roster write commits to.
    public GroupStore Store { get; }

    /// The shared write path: one config read-modify-write on the installed
    /// bot, typed failure. [change] reads the bot's current names and returns
    /// the ones to set, or null if nothing needs writing.
    Task Write(
        string profile,
        string title,
        Func<JsonObject, List<string>?> change
    ) =>
        writer.WriteAsync(
            profile,
            title,
            meta =>
            {
                // A null list stays null, telling the writer this bot needs no write.
                var names = change(meta);
                // Only the names are patched; the rest of the meta is left to GroupKeys.Patch.
                return names == null ? null : GroupKeys.Patch(names);
            }
        );

    /// <summary>
    /// Every failure leaves under the current operation's title. A BotWriteException keeps its
    /// reason and detail. Any other exception gets its reason from ReasonOf and its message as the
    /// detail.
    /// </summary>
    static BotWriteException Failure(Exception error, string title) =>
        error is BotWriteException bot
            ? new BotWriteException(title, bot.Reason, bot.Detail)
            : new BotWriteException(
                title,
                BotWriteException.ReasonOf(error),
                error.Message
            );

    /// Every installed bot naming [name], in the writer's order.
    List<string> ProfilesNaming(string name) =>
        [.. writer.ProfileNames.Where(p => GroupKeys.Groups(writer.CurrentMeta(p)).Contains(name))];

    /// The names a new or renamed group must avoid: the cached room set plus
    /// every installed bot's roster, current so a CLI-renamed collision is caught.
    HashSet<string> TakenNames()
    {
        // Copied into a new set, so the union below never touches the store's names.
        var taken = Store.RoomNames.ToHashSet();
        foreach (var profile in writer.ProfileNames)
        {
            taken.UnionWith(GroupKeys.Groups(writer.CurrentMeta(profile)));
        }

        return taken;
    }

    /// The name problem for a group whose name may now be [raw], as the page
    /// shows it beside the field; null when the name is usable. It is worded
    /// like [CreateAsync]'s failure.
    public string? NameProblem(string key, string raw)
    {
        var name = GroupKeys.CleanName(raw);
        // An empty name or the room's own name reports no problem, since RenameAsync treats both
        // as no change.
        if (name.Length == 0 || Store.Room(key)?.Name == name)
        {
            return null;
        }

        return TakenNames().Contains(name) ? new GroupNameTakenException(name).Message : null;
    }

    /// Change a group chat's name in every installed bot's roster. A partial
    /// failure restores any bot already rewritten, leaving the set as it was.
    public async Task RenameAsync(string key, string raw)
    {
        var room = Store.Room(key);
        if (room == null)
        {
            return;
        }

        var name = GroupKeys.CleanName(raw);
        if (name.Length == 0 || name == room.Name)
        {
            return;
        }

        if (TakenNames().Contains(name))
        {
            throw new GroupNameTakenException(name);
        }

        // The old name is captured before any write. The rollback renames each bot in done from
        // the new name back to it.
        var title = GroupManageWords.CouldNotRename(room.Name);
        var old = room.Name;
        List<string>? done = [];
        try
        {
            foreach (var profile in ProfilesNaming(old))
            {
                await Write(profile, title, m => GroupKeys.MembershipRenaming(m, old, name));
                done.Add(profile);
            }
        }
        catch (Exception error)
        {
            // Only bots already rewritten are restored, in the order they were written. A failed
            // restore is swallowed so the original error is still thrown.
            foreach (var profile in done)
            {
                try
                {
                    await Write(profile, title, m => GroupKeys.MembershipRenaming(m, name, old));
                }
                catch (Exception)
                {
                    // The original failure is the one the page shows.
                }
            }

            throw Failure(error, title);
        }

        // Read before Update, which assigns a RoomId.
        var unsynced = room.RoomId == null;
        Store.Update(key, r =>
        {
            r.Name = name;
            r.RoomId ??= GroupKeys.NewRoomId();
            r.SyncRevision += 1;
        });
        if (unsynced)
        {
            // A room that had no RoomId gets a tombstone one past the remote revision, plus a
            // sync. With no sync the revision is 1.
            Store.SetTombstone(key, (sync?.RemoteRevision ?? 0) + 1);
            sync?.Schedule(null, key);
        }
    }

    /// One combined edit for the page's Save: rename first (and wait), then
    /// update the image if changed. Do not start the two concurrently —
    /// the config read-modify-write is not safe across interleaved
    /// writes, and a rename's rewrite pass would overlap the image's commit.
    public async Task SaveNameAndPhotoAsync(
        string key, string? name, bool imageChanged, string? image)
    {
        var room = Store.Room(key);
        if (room == null)
        {
            return;
        }

        // After the rename the room is found again by Uid rather than by key. If it is gone by
        // then, the image change is dropped.
        var uid = room.Uid;
        if (name != null)
        {
            await RenameAsync(key, name);
        }

        if (imageChanged)
        {
            var current = Store.Rooms.FirstOrDefault(r => r.Uid == uid);
            if (current != null)
            {
                Store.SetImage(current.Key, image);
            }
        }
    }

    /// Change the group's membership to [names], writing each installed bot
    /// whose membership changes.
    public async Task SetMembersAsync(string key, IReadOnlyCollection<string> names)
    {
        var room = Store.Room(key);
        if (room == null)
        {
            return;
        }

        // Hosted groups are refused before any bot is written.
        if (room.IsHosted)
        {
            throw HostedMembersFixed(room.Name);
        }

        var title = GroupManageWords.CouldNotChangeBots(room.Name);
        // The current roster is read from config once, before the pass. Bots whose membership does
        // not flip are never written.
        var current = ProfilesNaming(room.Name).ToHashSet();
        var roomName = room.Name;
        try
        {
            // Only installed bots are written. A name in names that no bot has still becomes a
            // member through Descriptors.
            foreach (var profile in writer.ProfileNames)
            {
                if (names.Contains(profile) && !current.Contains(profile))
                {
                    await Write(profile, title, m => GroupKeys.MembershipAdding(m, roomName));
                }
                else if (!names.Contains(profile) && current.Contains(profile))
                {
                    await Write(profile, title, m => GroupKeys.MembershipRemoving(m, roomName));
                }
            }
        }
        catch (Exception error)
        {
            // A failed pass can leave some bots rewritten. The file stays
            // authoritative, so reload it: the failure reports partial rosters
            // honestly and the next edit is correct.
            Store.RefreshDescriptors(key, false);
            throw Failure(error, title);
        }

        // Reached only when every write succeeded. Members keep their existing descriptors where
        // the names match.
        Store.Update(key, r =>
        {
            r.Members = Descriptors(names, r.Members);
            r.SyncRevision += 1;
        });
    }

    /// Add or remove one bot in one group chat, then refresh the mirror's
    /// member list from the config.
    public async Task SetMembershipAsync(
        string profile, string key, bool member, string botName)
    {
        var room = Store.Room(key);
        if (room == null) return;
        if (room.IsHosted) throw HostedMembersFixed(room.Name);

        var title = GroupManageWords.CouldNotChangeGroupChats(botName);
        var roomName = room.Name;
        try
        {
            await Write(profile, title, m =>
                member
                    ? GroupKeys.MembershipAdding(m, roomName)
                    : GroupKeys.MembershipRemoving(m, roomName));
        }
        catch (Exception error)
        {
            throw Failure(error, title);
        }

        Store.RefreshDescriptors(key, true);
    }

    /// Create a group chat of [profile] alone under [raw]. An empty or taken
    /// name fails [GroupNameTakenException]; any other failure is worded as
    /// a change to the bot's group chats.
    public async Task<string> CreateSoloAsync(string raw, string profile, string botName)
    {
        var name = GroupKeys.CleanName(raw);
        // An empty name fails the same way as a taken one.
        if (name.Length == 0 || TakenNames().Contains(name))
        {
            throw new GroupNameTakenException(name);
        }

        try
        {
            return await CreateAsync(name, [profile]);
        }
        catch (Exception error)
        {
            // A failure from CreateAsync is retitled as a change to this bot's group chats.
            throw Failure(error, GroupManageWords.CouldNotChangeGroupChats(botName));
        }
    }

    /// Create a group chat of [profiles] under [raw]: each installed bot's
    /// roster names it first, then the room joins the store; returns its key.
    /// An empty or taken name fails [GroupNameTakenException]. A failed write
    /// restores every bot already written.
    public async Task<string> CreateAsync(string raw, IReadOnlyCollection<string> profiles, string? image = null)
    {
        var name = GroupKeys.CleanName(raw);
        if (name.Length == 0 || TakenNames().Contains(name))
        {
            throw new GroupNameTakenException(name);
        }

        var title = GroupManageWords.CouldNotCreate(name);
        var installed = writer.ProfileNames.ToHashSet();
        List<string> done = [];
        try
        {
            foreach (var profile in profiles.Where(installed.Contains))
            {
                await Write(profile, title, m => GroupKeys.MembershipAdding(m, name));
                done.Add(profile);
            }
        }
        catch (Exception error)
        {
            foreach (var profile in done)
            {
                try
                {
                    await Write(profile, title, m => GroupKeys.MembershipRemoving(m, name));
                }
                catch (Exception)
                {
                    // The original failure is the one the page shows.
                }
            }

            throw Failure(error, title);
        }

        var room = new GroupRoom(name, GroupKeys.NewRoomId())
        {
            Members = Descriptors(profiles, []),
            Image = image,
            SyncRevision = 1,
        };
        Store.Add(room);
        sync?.Schedule(room.Key);
        return room.Key;
    }

    /// Delete the group chat: remove the local mirror, write a tombstone for
    /// the other devices, schedule the next sync, then remove every installed
    /// bot's roster reference.
    public async Task DeleteAsync(string key)
    {
        var room = Store.Room(key);
        if (room == null)
        {
            return;
        }

        // Read before the mirror is removed. It is true when any installed bot still names the
        // room.
        var synced = ProfilesNaming(room.Name).Count > 0;
        // The revision is at least the room's own and above the remote's. SyncRevision 4 with
        // remote 7 gives 8. SyncRevision 10 with remote 7 gives 10.
        Store.RemoveDeleted(key, Math.Max(room.SyncRevision, (sync?.RemoteRevision ?? 0) + 1), synced);
        sync?.Schedule(null, key);
        await FinishDeleteAsync(room.Name);
    }

    /// <summary>
    /// Every naming bot is tried even after one fails, and the first failure is the one thrown.
    /// Owed state settles only when all bots succeed.
    /// </summary>
    public async Task FinishDeleteAsync(string name)
    {
        var title = GroupManageWords.CouldNotDelete(name);
        Exception? first = null;
        foreach (var profile in ProfilesNaming(name))
        {
            try
            {
                await Write(profile, title, m => GroupKeys.MembershipRemoving(m, name));
            }
            catch (Exception error)
            {
                first ??= error;
            }
        }
        if (first != null)
        {
            throw Failure(first, title);
        }

        // Skipped once the store is closed.
        if (!Store.IsClosed)
        {
            Store.SettleOwed(name);
        }
    }

    /// The failure for a member edit on a group chat hosted in Taltedex, whose
    /// bots are fixed.
    public static BotWriteException HostedMembersFixed(string name) =>
        new(
            GroupManageWords.CouldNotChangeBots(name),
            "This group chat runs in Taltedex, which keeps the bots it was made with. Make a new group chat for other bots."
        );

    /// The new member list as descriptors, in [names] order: a bot of that
    /// name already present keeps its provenance and visual identity (its
    /// rename is its own operation), and any other name — an installed bot
    /// joining, or a group naming a remote bot — joins as-is.
    static List<GroupMember> Descriptors(
        IReadOnlyCollection<string> names,
        IReadOnlyCollection<GroupMember> old)
    {
        // Source-scoped members are never carried over, so a name matching one joins as new.
        // ToDictionary throws if two kept members share a name.
        var existing = old
            .Where(m => !m.SourceScoped)
            .Select(m => m.Clone())
            .ToDictionary(m => m.Name);
        return
        [
            .. names.Select(name =>
            {
                // A clone, so the stored member list is never shared with the new one.
                var member = existing.GetValueOrDefault(name) is { SourceScoped: false } kept
                    ? kept.Clone()
                    : new GroupMember(name, null, null);
                // The handle is recomputed for every member, kept or new.
                member.Handle = GroupMentions.Handle(name, member.Handle);
                return member;
            }),
        ];
    }
}
