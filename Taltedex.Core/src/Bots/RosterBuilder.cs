using System.Text.Json.Nodes;
using Taltedex.Core.Sessions;

namespace Taltedex.Core.Bots;

/// <summary>
/// The pure roster assembler. It takes the already-decoded inputs (profiles, their metadata, the section
/// registry, the recency/unread/status/incident maps and the pin order) and produces the sidebar layout:
/// promoted tiles, the Pinned band, section bands in registry order, then the unassigned remainder.
/// No view model, no store; that is what makes the grouping and ordering logic unit-testable.
/// Hidden bots are collected apart.
/// </summary>
public static class RosterBuilder
{
    /// <summary>
    /// The effective roster metadata, one object. Taltedex' own snapshot is the base and bot-supplied
    /// `server-meta` wins key-by-key over it. This lets richer per-bot metadata reach the profile API,
    /// and is what keeps the next field added here free.
    /// </summary>
    public static JsonObject MetaObject(RosterProfile profile,
        IReadOnlyDictionary<string, JsonObject> snapshot)
    {
        snapshot.TryGetValue(profile.Name, out JsonObject? store);
        var merged = profile.ServerMeta;
        // Every path returns a fresh object, so callers can mutate the result without touching the
        // snapshot or the profile.
        if (merged is null)
            return store is not null
                ? (JsonObject)store.DeepClone()
                : new JsonObject();
        // An empty store adds nothing, so the result is just a copy of server-meta.
        if (store is null || store.Count == 0)
            return (JsonObject)merged.DeepClone();
        // Server-meta keys overwrite store keys one by one; store keys the bot does not send
        // survive. A JsonNode can have only one parent, so values are cloned before being
        // attached.
        var withWins = (JsonObject)store.DeepClone();
        // Example: store {a:1,b:2} with server-meta {b:3} gives {a:1,b:3}.
        foreach (var (k, v) in merged)
            withWins[k] = v?.DeepClone();
        return withWins;
    }

    public sealed class Input
    {
        public required IReadOnlyList<RosterProfile> Profiles { get; init; }
        public IReadOnlyDictionary<string, JsonObject> Meta { get; init; } = new Dictionary<string, JsonObject>();
        public IReadOnlyList<RosterSectionRecord> Sections { get; init; } = Array.Empty<RosterSectionRecord>();
        /// <summary>Custom Pinned ordering — the raw slot → bot-name array.</summary>
        public IReadOnlyList<string> PinOrder { get; init; } = Array.Empty<string>();
        public BotUnreadState Unread { get; init; } = new();
        public IReadOnlySet<string> Working { get; init; } = new HashSet<string>();
        public IReadOnlyDictionary<string, string> NeedsInput { get; init; } = new Dictionary<string, string>();
        public IReadOnlyDictionary<string, string> Steps { get; init; } = new Dictionary<string, string>();
        /// <summary>Persisted composer drafts. A draft outranks delivery history/preview copy.</summary>
        public IReadOnlyDictionary<string, string> Drafts { get; init; } = new Dictionary<string, string>();
        public IReadOnlyDictionary<string, string> Lost { get; init; } = new Dictionary<string, string>();
        public IReadOnlySet<string> Waking { get; init; } = new HashSet<string>();
        public IReadOnlyDictionary<string, string> Attention { get; init; } = new Dictionary<string, string>();
        /// <summary>Bot name → minted chat id, used as the open id when the bot has no registry session.</summary>
        public IReadOnlyDictionary<string, string> MintedChats { get; init; } = new Dictionary<string, string>();
    }

    public static RosterLayout Build(Input input)
    {
        var profiles = input.Profiles;
        var metas = profiles.Select(p => BotMeta.From(MetaObject(p, input.Meta))).ToList();
        var names = profiles.Select((p, i) => RosterRules.DisplayName(p, metas[i])).ToList();

        var rank = new Dictionary<string, int>();
        // TryAdd keeps the first slot when a name repeats in the pin order.
        for (int i = 0; i < input.PinOrder.Count; i++) rank.TryAdd(input.PinOrder[i], i);

        int ByActivity(int i) => metas[i].EffectivePinned ? 0 : 1;
        double When(int i) => RosterRules.SortTime(profiles[i], metas[i]);

        // Pinned bots come first, then newest SortTime. The input index breaks ties so equal times
        // keep their input order.
        var order = Enumerable.Range(0, profiles.Count).OrderBy(ByActivity).ThenByDescending(When).ThenBy(i => i).ToList();
        var nameByHandle = new Dictionary<string, string>();
        // TryAdd makes the first profile with a given handle win the delivery name.
        for (int i = 0; i < profiles.Count; i++) nameByHandle.TryAdd(profiles[i].Handle, names[i]);

        // Promoted tiles: the first six visible pinned bots in custom pin order, regardless of membership in other bands.
        var promoted = order.Where(i => metas[i].EffectivePinned && !metas[i].Hidden)
            .Select((p, offset) => (p, offset))
            .OrderBy(x => rank.TryGetValue(profiles[x.p].Name, out int r) ? r : int.MaxValue)
            .ThenBy(x => x.offset)
            .Take(6)
            .Select(x => x.p)
            .ToList();
        // Bots not in PinOrder rank last and keep activity order. For example, PinOrder [b,a] with
        // visible pinned a,b,c gives tiles b,a,c.
        var promotedSet = promoted.ToHashSet();
        // The Pinned record is never a user section. A bot homed to it that is not pinned falls
        // through to Unassigned.
        var userSections = input.Sections.Where(s => s.Id != "ixdazo-pinned").ToList();
        var sectionById = userSections.Select(s => s.Id).ToHashSet();

        var layout = new RosterLayout();
        for (int ordinal = 0; ordinal < promoted.Count; ordinal++)
            layout.Tiles.Add(Row(promoted[ordinal], null, ordinal));

        var pinned = new List<BotRow>();
        var buckets = new Dictionary<string, List<BotRow>>();
        foreach (var i in order)
        {
            // Promoted bots appear only as tiles and are skipped for every band below.
            if (promotedSet.Contains(i)) continue;
            var m = metas[i];
            // Hidden is checked before pinned, so a hidden pinned bot lands only in Hidden.
            if (m.Hidden) { layout.Hidden.Add(Row(i, null)); continue; }
            if (m.EffectivePinned) { pinned.Add(Row(i, "Pinned")); continue; }
            // A home id missing from the registry sends the bot to Unassigned.
            if (m.HomeSectionId is string home && sectionById.Contains(home))
            {
                var section = userSections.First(s => s.Id == home);
                if (!buckets.TryGetValue(home, out var bucket)) buckets[home] = bucket = new();
                bucket.Add(Row(i, section.Name));
            }
            else layout.Unassigned.Add(Row(i, null));
        }
        // The Pinned band is added only when non-empty and always comes first. User bands follow
        // registry order, and empty ones are left out.
        if (pinned.Count > 0) layout.Sections.Add(new("ixdazo-pinned", "Pinned", pinned));
        foreach (var s in userSections)
            if (buckets.TryGetValue(s.Id, out var bots) && bots.Count > 0) layout.Sections.Add(new(s.Id, s.Name, bots));
        return layout;

        BotRow Row(int i, string? sectionName, int? pinOrder = null)
        {
            var p = profiles[i]; var m = metas[i]; var name = names[i];
            var role = RosterRules.RoleLine(p, m, name);
            var plan = RosterRules.RosterPreviewOf(p);
            var sourcePreview = RosterPreview.SourcePreview(p, plan.Preview);
            string? deliveryName = RosterPreview.DeliveryHandle(plan.Preview) is { } h
                ? nameByHandle.TryGetValue(h, out var n) ? n : h
                : null;
            var preview = RosterPreview.BotPreview(sourcePreview, deliveryName, childSaid: false, role: role);
            // Precedence is lost message, then draft, then the delivery preview.
            if (input.Lost.TryGetValue(p.Name, out var lost))
                preview = RosterPreview.BotPreview(lost, childSaid: true, role: role) with { Prefix = "Not Delivered:" };
            else if (input.Drafts.TryGetValue(p.Name, out var draft))
                preview = RosterPreview.BotPreview(draft, childSaid: true, role: role);
            var c = p.CanonicalSession;
            // An empty session id counts as no registry session.
            var registryId = c?.Id is { Length: > 0 } id ? c.Id : null;
            // Without a registry session, the open id comes from MintedChats, or null when none
            // was minted.
            var openId = registryId is not null ? c!.OpenId : input.MintedChats.GetValueOrDefault(p.Name);
            return new BotRow
            {
                Id = p.Name, Name = name, Role = role,
                Preview = preview,
                Time = plan.Time,
                IsWorking = input.Working.Contains(p.Name),
                Unread = input.Unread.IsUnread(p),
                Pinned = m.EffectivePinned,
                PinOrder = pinOrder,
                SectionName = sectionName,
                HomeSectionId = m.HomeSectionId,
                Hidden = m.Hidden,
                RegistryId = registryId,
                OpenId = openId,
                MessageCount = c?.MessageCount,
                NeedsInput = input.NeedsInput.GetValueOrDefault(p.Name),
                Waking = input.Waking.Contains(p.Name),
                Attention = input.Attention.GetValueOrDefault(p.Name),
                Step = input.Steps.GetValueOrDefault(p.Name),
                IsDefault = p.IsDefault,
                ModelName = p.Model,
                Profile = p,
                Model = p.ToModel(name, m)
            };
        }
    }

    /// <summary>
    /// Adopt sections discovered from live rosters into the local registry: any body that names a real
    /// section Taltedex hasn't got becomes a shared section Taltedex then carries in every roster (a room, an
    /// organisation, anything any bot is assigned to). This is additive — Taltedex only adds, never removes
    /// a section another client made (the Pinned record is left out). A newly adopted section takes the
    /// first name seen for it.
    /// </summary>
    public static List<RosterSectionRecord> AdoptSections(IReadOnlyList<RosterSectionRecord> local,
        IEnumerable<RosterProfile> profiles, IReadOnlyDictionary<string, JsonObject> snapshot)
    {
        // Every named section a body carries, with the distinct names seen for it.
        var names = new List<(string Id, List<string> Names)>();
        foreach (var profile in profiles)
        {
            var meta = BotMeta.From(MetaObject(profile, snapshot));
            // Bodies lacking an id or a name, or naming the Pinned id, contribute nothing.
            if (meta.SectionId is not { } id || id == "ixdazo-pinned" || meta.SectionName is not { } name) continue;
            // A list rather than a dictionary keeps first-seen order, which sets the order of
            // appended sections and makes n[0] the first name seen.
            int at = names.FindIndex(n => n.Id == id);
            if (at >= 0)
            {
                if (!names[at].Names.Contains(name)) names[at].Names.Add(name);
            }
            else names.Add((id, new List<string> { name }));
        }

        // The Pinned record is dropped from the returned registry too.
        var result = local.Where(r => r.Id != "ixdazo-pinned").ToList();
        var known = result.Select(r => r.Id).ToHashSet();

        // A locally-held id whose bodies agree on exactly one name (a rename on the origin) gets that name.
        result = result.Select(r =>
        {
            // An unknown id yields a default tuple with a null list. The record then stays as is,
            // as it also does when bodies disagree on the name.
            var (_, n) = names.FirstOrDefault(x => x.Id == r.Id);
            return n is { Count: 1 } ? r with { Name = n[0] } : r;
        }).ToList();

        // The rename above keeps ids, so known still matches result.
        foreach (var (id, n) in names)
            if (!known.Contains(id))
                result.Add(new RosterSectionRecord(id, n[0]));

        return result;
    }
}
