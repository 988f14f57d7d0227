using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Taltedex.Core;
using Taltedex.Core.Capabilities;
using Taltedex.Core.Net;
using Taltedex.Core.Rpc;
using IxdaZo.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace IxdaZo.Features.Capabilities;

internal sealed class CapabilitiesModel
{
	/// <summary>
	/// The queue is the one for the thread that constructs the model, so the model has to be
	/// created on the UI thread. Notify and OnManaged post back to it from there.
	/// </summary>
	private readonly DispatcherQueue _ui = DispatcherQueue.GetForCurrentThread();

	/// <summary>Polls the status of MCP servers while the connectors screen is showing.</summary>
	private DispatcherQueueTimer? _statusTimer;

	public CapabilitiesModel(Taltedex.Core.Capabilities.CapabilitiesTab tab, string profile)
	{
		Tab = tab;
		Profile = profile ?? "default";
		if (tab == Taltedex.Core.Capabilities.CapabilitiesTab.Connectors
			&& CapabilitiesServices.Managed is { } attached) Managed = CapabilitiesServices.ManagedFor(Profile);
	}
	public CapabilitiesTab Tab { get; }
	public event Action? Changed;
	/// <summary>The live window, when a chat has one. Adding an MCP
	/// server runs its command, and that belongs in a dialog, not a
	/// toast.</summary>
	public Func<XamlRoot?>? RootSource { get; set; }
	public XamlRoot? Root => RootSource?.Invoke();
	/// <summary>The open profile, which is the one this screen acts on.</summary>
	public string Profile { get; private set; }
	public CapabilitiesApi? Api => CapabilitiesServices.Api;
	public bool ReadOnly => Api?.ReadOnly == true;
	public bool IsConnected => CapabilitiesServices.Client?.Rpc.State == ConnectionState.Open;
	public string BotName => CapabilitiesServices.BotName(Profile);

	/// <summary>What the search box holds. Call <see cref="Notify"/> after
	/// setting it, so the lists it shapes are drawn again.</summary>
	public string Query { get; set; } = "";
	public string Trimmed => Query.Trim();

	// Skills
	public List<SkillInfo>? Skills { get; private set; }
	/// <summary>The registry’s catalogue from <c>official-skills.json</c>. <c>null</c>
	/// until it loads, or when no catalogue could be found on disk.</summary>
	public List<OfficialSkill>? Official { get; private set; }
	public string? SkillsError { get; private set; }
	/// <summary>Skill names with a toggle in flight.</summary>
	public HashSet<string> Toggling { get; } = [];
	/// <summary>Identifiers with an install or uninstall running, so a
	/// second click can’t start another against the same skill.</summary>
	public HashSet<string> Running { get; } = [];
	/// <summary>Installs in progress or just finished. A finished one
	/// clears itself after a few seconds; a failed one is removed and
	/// reported instead.</summary>
	public List<InstallNotice> Notices { get; } = [];
	/// <summary>Identifiers the hub reports as installed, plus those
	/// installed this session.</summary>
	public HashSet<string> HubInstalled { get; private set; } = [];

	/// <summary>The term the hub results on screen answer.</summary>
	public string? HubQuery { get; private set; }
	public List<HubSkill>? HubResults { get; private set; }
	/// <summary>Set while a search is in flight. A second "Search" click
	/// would otherwise return whichever finished last, not whichever was
	/// asked for last.</summary>
	public bool HubSearching { get; private set; }
	public string? HubError { get; private set; }
	/// <summary>True when the binary is too old to have the endpoint, so
	/// the search explains that instead of saying it failed.</summary>
	public bool HubUnsupported { get; private set; }

	// Tool sets
	public List<Toolset>? Toolsets { get; private set; }
	public string? ToolsError { get; private set; }
	/// <summary>True when the binary predates tool-set control, which is
	/// a different thing from failing to reach it.</summary>
	public bool ToolsTooOld { get; private set; }
	/// <summary>Tool-set names with a toggle in flight.</summary>
	public HashSet<string> ToolToggling { get; private set; } = [];
	/// <summary>Every call ever made, by the tool’s real name. <c>null</c>
	/// until it loads, or when the binary is too old to say — which is
	/// why <see cref="EffectiveSort"/> falls back to A–Z rather than
	/// sorting a list that hasn’t been asked.</summary>
	public Dictionary<string, int>? ToolUsage { get; private set; }
	/// <summary>Kept for the session, shared by every screen of this kind.</summary>
	public static ToolSort SavedSort { get; set; }
	/// <summary>
	/// Writing Sort changes the static, so every screen of this kind picks up the new order on its
	/// next draw.
	/// </summary>
	public ToolSort Sort { get => SavedSort; set { SavedSort = value; Notify(); } }
	/// <summary>What the tool list is sorted by: by name until the usage
	/// counts have loaded.</summary>
	public ToolSort EffectiveSort => ToolUsage is null ? ToolSort.Name : Sort;
	public List<Toolset> ShownToolsets
	{
		get
		{
			var q = Trimmed;
			// The tool names inside each set are searched too, so a query for one tool finds the
			// set that holds it.
			var shown = (Toolsets ?? []).Where(t => q.Length == 0 || new[] { t.Name, t.Label, t.Description }
				.Concat(t.Tools).Any(s => s.Contains(q, StringComparison.CurrentCultureIgnoreCase)));
			var byName = StringComparer.CurrentCultureIgnoreCase;
			// Most sorts by call count, highest first. Any sort other than Most or Name
			// sorts lowest first. Ties always fall back to the label.
			return EffectiveSort switch
			{
				ToolSort.Most => shown.OrderByDescending(t => CapabilitiesWords.Calls(t, ToolUsage))
					.ThenBy(t => t.Label, byName).ToList(),
				ToolSort.Name => shown.OrderBy(t => t.Label, byName).ToList(),
				_ => shown.OrderBy(t => CapabilitiesWords.Calls(t, ToolUsage))
					.ThenBy(t => t.Label, byName).ToList(),
			};
		}
	}
	/// <summary>Every one of them, only when there is at least one to be
	/// on. Without a list yet there is nothing to say it about, and the
	/// switch that would say so is built from <see cref="AllToolsOn"/>.</summary>
	public bool AllToolsOn => Toolsets is { Count: > 0 } list && list.All(t => t.Enabled);

	// Connected apps
	public List<McpServer>? Servers { get; private set; }
	public string? ServersError { get; private set; }
	/// <summary>MCP servers with a switch in flight.</summary>
	public HashSet<string> McpToggling { get; } = [];

	// Marketplace
	public List<McpCatalogEntry>? Catalog { get; private set; }
	/// <summary>Toggling the launcher rewrites the file, which can’t pick
	/// out one row — the gateway restarts once per change instead.</summary>
	/// <remarks>Settable so the screen can clear it directly, because it
	/// needs clearing before a <i>failed</i> toggle too — a later fetch
	/// would keep it, and nothing else resets it.</remarks>
	public string? ServersNotice { get; set; }
	/// <summary>What the Connected apps search box holds. One box, one
	/// screen → one query.</summary>
	public string? Focus { get; set; }

	// Connectors
	public ManagedAppsState? Managed { get; private set; }
	/// <summary>Connectors with an action in flight.</summary>
	public HashSet<string> ManagedBusy { get; } = [];
	/// <summary>A message per connector, shown on its row.</summary>
	public Dictionary<string, string> ManagedNotices { get; } = [];

	// Plugins
	public List<PluginInfo>? Plugins { get; private set; }
	public string? PluginsError { get; private set; }
	public bool PluginsUnavailable { get; private set; }
	public string? PluginNotice { get; set; }
	public bool PluginNeedsKeys { get; set; }
	/// <summary>Plugin names with a switch in flight.</summary>
	public HashSet<string> PluginBusy { get; } = [];
	public Dictionary<string, IReadOnlyList<string>> PluginWarnings { get; } = [];
	/// <summary>When each list was fetched, so arriving at a screen reads
	/// what is already known rather than fetching again. Keyed by profile
	/// too, because otherwise the second profile opened would read the
	/// first’s copy.</summary>
	private readonly Dictionary<string, DateTimeOffset> _loadedAt = [];
	/// <summary>Set when a refresh failed while an older list was still
	/// on screen.</summary>
	public bool RefreshFailed { get; set; }
	/// <summary>
	/// Runs the handlers at once when already on the UI thread and queues them otherwise. Handlers
	/// therefore always run on the thread that owns the controls.
	/// </summary>
	public void Notify() { if (_ui.HasThreadAccess) Changed?.Invoke(); else _ui.TryEnqueue(() => Changed?.Invoke()); }

	private void Fail(string title, Exception e, Action? retry = null) =>
		Kit.Fail(Root, title, CapabilitiesWords.Detail(e), retry);

	/// <summary>
	/// Toggling, Running, Notices and the busy sets are left alone. Work already in flight finishes
	/// against the profile it captured, and its profile checks keep it off the new screen.
	/// </summary>
	public void SetProfile(string profile)
	{
		// Choosing the profile already open does nothing, so the lists on screen are not discarded
		// and fetched again.
		if (profile == Profile) return;
		Profile = profile;
		Skills = null; Official = null; SkillsError = null;
		Toolsets = null; ToolsError = null; ToolUsage = null;
		Servers = null; ServersError = null;
		Catalog = null;
		Plugins = null; PluginsError = null;
		SkillsNotice = null; ServersNotice = null; PluginNotice = null;
		RefreshFailed = false;
		HubQuery = null; HubResults = null; HubError = null; HubInstalled = [];
		HubUnsupported = false; HubSearching = false;
		// Every stamp goes, so the Load below fetches each list for the new profile instead of
		// trusting the freshness window.
		_loadedAt.Clear();
		// Attach for the new profile, or a model that stayed through a
		// profile switch would carry the old one's state on into it.
		if (Tab == CapabilitiesTab.Connectors && CapabilitiesServices.Managed is { } attached) Managed = CapabilitiesServices.ManagedFor(Profile);
		// Drawn before Load, so the old profile's lists leave the screen before any fetch returns.
		Notify();
		Load();
	}
	/// <summary>
	/// Appear and Disappear must come in pairs. Each Appear creates a new timer and adds OnManaged
	/// again, and only Disappear stops the timer and removes the handler.
	/// </summary>
	public void Appear()
	{
		Load();
		if (Tab == CapabilitiesTab.Connectors)
		{
			_statusTimer = _ui.CreateTimer();
			_statusTimer.Interval = TimeSpan.FromSeconds(10);
			_statusTimer.Tick += async (_, _) => await RefreshStatus();
			_statusTimer.Start();
			// An authorization completing anywhere must reach this
			// screen at once, not at the next poll.
			CapabilitiesServices.ManagedChanged += OnManaged;
		}
	}
	public void Disappear() { _statusTimer?.Stop(); _statusTimer = null; CapabilitiesServices.ManagedChanged -= OnManaged; }

	/// <summary>Releases members whose operation settled, and reloads the
	/// accounts once the connectors are ready.</summary>
	private void OnManaged() => _ui.TryEnqueue(async () =>
	{
		// Settled operations release every connector they named, and ToList takes a copy first so
		// the loop doesn't walk the live collection. Accounts reload only in the Ready phase.
		if (Managed is null) return;
		foreach (var op in Managed.Operations.Values.Where(o => o.Settled).ToList())
			foreach (var c in op.Connectors) ManagedBusy.Remove(c);
		if (Managed.Phase is Taltedex.Core.Capabilities.ManagedPhase.Ready)
			await Managed.ReloadAccountsAndListAsync();
		Notify();
	});

	/// <summary>Fetched less than 30s ago for the profile now open. Arriving
	/// at a screen has to check rather than assume — but re-running on every
	/// arrival is what made navigating feel slow.</summary>
	private bool Fresh(string kind) =>
		_loadedAt.TryGetValue(kind + "|" + Profile, out var t)
		&& DateTimeOffset.UtcNow - t < TimeSpan.FromSeconds(30);
	/// <summary>
	/// Stamps the profile the fetch captured, not the current one, so a late result can't mark the
	/// new profile fresh. Keys look like "skills|default". Stamped at 12:00:00, Fresh("skills")
	/// holds until 12:00:30 while that profile is open.
	/// </summary>
	private void Stamp(string kind, string profile) => _loadedAt[kind + "|" + profile] = DateTimeOffset.UtcNow;

	public void Load()
	{
		switch (Tab)
		{
			case CapabilitiesTab.Skills:
				// The catalogue load runs on every arrival, regardless of freshness, because it
				// reads from local disk.
				if (!Fresh("skills")) _ = ReloadSkills();
				_ = LoadSkillCatalog();
				break;
			case CapabilitiesTab.Tools:
				if (!Fresh("tools")) _ = ReloadTools();
				break;
			case CapabilitiesTab.Connectors:
				if (!Fresh("servers")) _ = ReloadServers();
				if (!Fresh("catalog")) _ = ReloadCatalog();
				// Connectors keep their own timestamp on the state rather than in the stamps here.
				// A state that never loaded, with a null LoadedAt, counts as stale.
				if (Managed is not null && (Managed.LoadedAt is not { } a || DateTimeOffset.UtcNow - a > TimeSpan.FromSeconds(30))) _ = ReloadManaged();
				break;
			case CapabilitiesTab.Plugins:
				// Only the local curated list — the live fetch stays a
				// deliberate Refresh.
				_ = LoadPluginCatalog();
				if (!Fresh("plugins")) _ = ReloadPlugins();
				break;
		}
	}
	private async Task LoadSkillCatalog()
	{
		await CapabilitiesServices.SkillCatalog.LoadAsync();
		// It colours <i>installed</i> rows, which may have rendered
		// before this file finished loading off disk.
		Notify();
	}
	private async Task LoadPluginCatalog()
	{
		await CapabilitiesServices.PluginCatalog.LoadAsync();
		Notify();
	}
	public async Task Refresh()
	{
		// Refresh ignores the freshness stamps and always asks again.
		RefreshFailed = false;
		switch (Tab)
		{
			case CapabilitiesTab.Skills:
				// refresh: true means a failed re-read with a list already on screen sets
				// RefreshFailed. Without it, the old list would stay up silently.
				await ReloadSkills(refresh: true);
				break;
			case CapabilitiesTab.Tools:
				// Clearing usage sends the tool list back to A–Z until the counts are read again,
				// rather than ordering by numbers about to be replaced.
				ToolUsage = null;
				await ReloadTools();
				break;
			case CapabilitiesTab.Connectors:
				await Task.WhenAll(ReloadServers(), ReloadCatalog(), ReloadManaged());
				break;
			case CapabilitiesTab.Plugins:
				await Task.WhenAll(ReloadPlugins(), CapabilitiesServices.PluginCatalog.LoadAsync(force: true));
				break;
		}
		Notify();
	}

	/// <summary>Asks a second time, after a short pause, when the first
	/// read fails with anything other than a transport or capability
	/// error.</summary>
	private static async Task<T> Retry<T>(Func<Task<T>> read)
	{
		// At most two attempts, 400 ms apart, and the second failure propagates. Transport errors
		// and CapabilityException are thrown at once, since asking again wouldn't change them.
		try { return await read(); }
		catch (Exception e) when (!CapabilitiesWords.IsTransport(e) && e is not CapabilityException)
		{ await Task.Delay(400); return await read(); }
	}

	// == Skills ==============================================================
	public async Task ReloadSkills(bool refresh = false)
	{
		var api = Api; if (api is null) return;
		var profile = Profile;
		// Started before the skills read so the two run side by side. Any failure comes back as
		// null, which leaves the previous Official list in place.
		var catalogRead = Task.Run(async () =>
		{
			try { return await api.OfficialSkillsAsync(profile); }
			catch (Exception) { return null; }
		});
		try
		{
			var list = await Retry(() => api.SkillsAsync(profile));
			// A result for a profile that is no longer open is dropped. Every reload repeats this
			// check after each await.
			if (profile != Profile) return;
			Skills = list; SkillsError = null;
			Stamp("skills", profile);
			Notify();
			var catalog = await catalogRead;
			if (catalog is not null && profile == Profile) Official = catalog;
		}
		catch (Exception e)
		{
			if (profile != Profile) return;
			// A failure only becomes an error message when nothing has loaded yet. Otherwise the
			// older list stays on screen.
			if (Skills is null) SkillsError = CapabilitiesWords.Detail(e);
			else if (refresh) RefreshFailed = true;
		}
		Notify();
	}

	private bool Matches(string name, string description, string? category)
	{
		var q = Trimmed;
		// An empty query matches everything, and a null category is searched as "". The comparison
		// ignores case under the current culture.
		return q.Length == 0 || new[] { name, description, category ?? "" }
			.Any(s => s.Contains(q, StringComparison.CurrentCultureIgnoreCase));
	}

	/// <summary>
	/// Skills with no usage count sort as 0, and ties fall back to name. Example: usages 5, null
	/// and 0 put the 5 first, then the other two by name.
	/// </summary>
	public List<SkillInfo> ShownSkills =>
		[.. (Skills ?? []).Where(s => Matches(s.Name, s.Description, s.Category))
			.OrderByDescending(s => s.Usage ?? 0).ThenBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase)];

	/// <summary>The catalogue, minus what’s already installed and what the
	/// search excludes. Empty without a catalogue rather than partly
	/// right.</summary>
	public List<OfficialSkill> Available
	{
		get
		{
			// Every name on the computer, enabled or not: turning one
			// off still leaves it installed.
			var installed = (Skills ?? []).Select(s => s.Name).ToHashSet();
			// Hidden when the catalogue itself says installed, or when a skill of that name is on
			// disk. The second check catches skills installed some other way.
			return [.. (Official ?? []).Where(o => !o.Installed && !installed.Contains(o.Name)
				&& Matches(o.Name, o.Description, o.Category))
				.OrderBy(o => o.Name, StringComparer.CurrentCultureIgnoreCase)];
		}
	}
	public async void SetSkill(SkillInfo skill, bool enabled)
	{
		// A name already in Toggling makes a second click do nothing while the first is still
		// running.
		var api = Api; if (api is null || !Toggling.Add(skill.Name)) return;
		// The switch moves before the gateway answers. It moves back only if the write fails and
		// the same profile is still open.
		var profile = Profile; Flip(skill.Name, enabled); Notify();
		try { await api.SetSkillAsync(skill.Name, enabled, profile); }
		catch (Exception e)
		{
			if (profile == Profile) Flip(skill.Name, !enabled);
			Fail("Couldn’t Change " + DisplayName.Title(skill.Name), e, () => SetSkill(skill, enabled));
		}
		finally { Toggling.Remove(skill.Name); }
		// Reloads after success and after failure, so the optimistic flip gives way to whatever
		// the gateway now reports.
		if (profile == Profile) await ReloadSkills();
	}
	private void Flip(string name, bool enabled)
	{
		var i = Skills?.FindIndex(s => s.Name == name);
		// Rows are records replaced with a copy. A name not in the list is ignored.
		if (i is >= 0) Skills![i.Value] = Skills[i.Value] with { Enabled = enabled };
	}

	public async void Install(OfficialSkill skill)
	{
		// Checked before asking, so a running install doesn't open a second confirmation.
		// RunInstall checks again with Add, because the dialog awaits in between.
		if (Running.Contains(skill.Identifier)) return;
		if (await Kit.Confirm(Root,
			CapabilitiesWords.InstallAsk(skill.Name, BotName),
			CapabilitiesWords.InstallAskMessage(BotName), "Install", false))
			await RunInstall(skill.Name, skill.Identifier);
	}

	/// <summary>Asks first, for the same reason <see cref="Install(OfficialSkill)"/> does — a hub
	/// entry comes from a third party, so there may be no other warning
	/// before it runs.</summary>
	public async void Install(HubSkill skill)
	{
		if (Running.Contains(skill.Identifier)) return;
		if (await Kit.Confirm(Root,
			CapabilitiesWords.InstallAsk(skill.Name, BotName),
			CapabilitiesWords.HubInstallAskMessage(skill, BotName), "Install", false))
		{
			// Marked only once the install succeeded.
			if (await RunInstall(skill.Name, skill.Identifier)) HubInstalled.Add(skill.Identifier);
			Notify();
		}
	}

	/// <summary>The Marketplaces tab’s own candidates — a different
	/// install command and a different confirmation line, but it falls
	/// into the same post-install bookkeeping as the others.</summary>
	public async void Install(MarketSkill skill)
	{
		if (Running.Contains(skill.InstallIdentifier)) return;
		if (await Kit.Confirm(Root,
			$"Install {skill.Name} for {BotName}?",
			MarketplaceWords.SkillInstallMessage(skill, BotName), "Install", false))
			await RunInstall(skill.Name, skill.InstallIdentifier);
	}

	/// <summary>Runs one action for its final outcome, surfacing it through
	/// <see cref="Notices"/> as it goes and reloading afterwards.</summary>
	/// <returns>True when it ended well — false covers both refusal and
	/// transport failure.</returns>
	public async Task<bool> RunInstall(string name, string identifier)
	{
		// Running shares one set across installs and uninstalls, keyed here by identifier.
		var api = Api; if (api is null || !Running.Add(identifier)) return false;
		var profile = Profile;
		var notice = new InstallNotice(profile, identifier, name, BotName, false);
		// Any notice with the same Id, including a finished one still counting down, is replaced
		// rather than shown twice.
		Notices.RemoveAll(n => n.Id == notice.Id);
		Notices.Add(notice);
		Notify();
		ActionStatus? last = null;
		try
		{
			// Only the last status counts. The lines before it serve as progress and are not kept.
			await foreach (var s in api.InstallAsync(identifier, profile))
			{
				last = s;
			}
		}
		catch (Exception e)
		{
			Notices.RemoveAll(n => n.Id == notice.Id);
			Running.Remove(identifier);
			Fail("Couldn’t Install " + DisplayName.Title(name), e);
			Notify();
			return false;
		}
		Running.Remove(identifier);
		// Success means exit code 0 exactly. A stream that yielded nothing leaves last null, which
		// counts as failure but shows no dialog.
		var ok = last?.ExitCode == 0;
		if (ok)
		{
			var i = Notices.FindIndex(n => n.Id == notice.Id);
			if (i >= 0) Notices[i] = notice with { Done = true };
			// Not awaited, so the reload below isn't held up for four seconds.
			_ = Seen(notice with { Done = true });
		}
		else
		{
			Notices.RemoveAll(n => n.Id == notice.Id);
			if (last is not null)
			{
				string message;
				if (CapabilitiesWords.InstallBlocked(last.Lines) is (var reason, var cleared))
					message = CapabilitiesWords.BlockedMessage(reason, cleared);
				else
				{
					var tail = string.Join("\n", last.Lines.Skip(Math.Max(0, last.Lines.Count - 3))).Trim();
					// A missing exit code reads as -1 in this message.
					message = tail.Length > 0 ? tail : $"The install ended with code {last.ExitCode ?? -1}.";
				}
				Kit.Fail(Root, "Couldn’t Install " + DisplayName.Title(name), message);
			}
		}
		Notify();
		if (profile == Profile) await ReloadSkills();
		return ok;
	}

	private async Task Seen(InstallNotice notice)
	{
		await Task.Delay(TimeSpan.FromSeconds(4));
		Notices.RemoveAll(n => n.Id == notice.Id && n.Done);
		Notify();
	}
	public void Dismiss(InstallNotice notice) { Notices.RemoveAll(n => n.Id == notice.Id); Notify(); }

	/// <summary>Uninstalls a skill by name, showing the last lines of its
	/// output when it doesn’t finish.</summary>
	public async Task<bool> Uninstall(string name)
	{
		// Keyed by skill name. An install and an uninstall share Running, so each blocks the other
		// only when its key matches.
		var api = Api; if (api is null || !Running.Add(name)) return false;
		var profile = Profile;
		Notify();
		ActionStatus? last = null;
		try
		{
			await foreach (var s in api.UninstallAsync(name, profile))
			{
				last = s;
			}
		}
		catch (Exception e)
		{
			Running.Remove(name);
			Fail("Couldn’t Uninstall " + name, e);
			Notify();
			return false;
		}
		Running.Remove(name);
		var ok = last?.ExitCode == 0;
		if (!ok)
		{
			// A stream that ended with no status, or with no lines, falls back to the fixed
			// message.
			var tail = string.Join("\n", (last?.Lines ?? Array.Empty<string>()).TakeLast(3));
			Kit.Fail(Root, "Couldn’t Uninstall " + name, tail.Length > 0 ? tail : "The uninstall didn’t finish.");
		}
		if (profile == Profile) await ReloadSkills();
		return ok;
	}

	/// <summary>Skills with a zero count have never run, in any session.</summary>
	public List<SkillInfo> UnusedSkills =>
		[.. (Skills ?? []).Where(s => s.Enabled && s.Usage == 0)];

	/// <summary>Whether there are zero counts to be listed at all. When
	/// this is false the button says what it is missing — that there is
	/// no usage to read yet — rather than telling the user they have no
	/// unused skills.</summary>
	public bool HasUsage => (Skills ?? []).Any(s => s.Usage is not null);

	/// <summary>Progress through <see cref="DisableUnused"/>, or null when
	/// it isn’t running.</summary>
	public (int Done, int Of)? Disabling { get; private set; }
	public string? SkillsNotice { get; private set; }

	/// <summary>Turns off every skill that has never been used.</summary>
	public async void DisableUnused()
	{
		// The list is read once, before the confirmation. Skills used while the dialog is open are
		// still turned off.
		var unused = UnusedSkills;
		// The Disabling check keeps a second run from starting while one is in progress. Read-only
		// gateways are never asked.
		if (unused.Count == 0 || Disabling is not null || ReadOnly || Api is not { } api) return;
		if (!await Kit.Confirm(Root, CapabilitiesWords.DisableUnusedTitle(unused.Count, BotName),
				"These skills have never been used. You can turn any of them back on.", "Turn Off", false))
			return;
		// Writes go to the profile captured here even if the user switches away. Only the screen
		// updates stop.
		var profile = Profile;
		Disabling = (0, unused.Count);
		SkillsNotice = null;
		Notify();
		var done = 0;
		foreach (var skill in unused)
		{
			try
			{
				await api.SetSkillAsync(skill.Name, false, profile);
				done++;
				// done counts writes that succeeded, whether or not the profile is still on
				// screen. That keeps the final "updated" count honest.
				if (profile != Profile) continue;
				Flip(skill.Name, false);
				Disabling = (done, unused.Count);
				Notify();
			}
			catch (Exception e)
			{
				// Stops at the first failure. Skills already turned off stay off, and the rest are
				// left alone.
				Disabling = null;
				Fail("Couldn’t Turn Off " + skill.Name, e);
				if (profile == Profile) await ReloadSkills();
				return;
			}
		}
		Disabling = null;
		var message = CapabilitiesWords.Updated(done);
		SkillsNotice = message; Notify();
		if (profile == Profile) await ReloadSkills();
		// Cleared after a while, unless something else has replaced it.
		await Task.Delay(TimeSpan.FromSeconds(4));
		// Cleared only when the text is unchanged, so a newer notice set meanwhile survives the
		// delay.
		if (SkillsNotice == message) { SkillsNotice = null; Notify(); }
	}

	/// <summary>Hub results that the registry doesn’t already offer, or
	/// null when there are none for the current term.</summary>
	public List<HubSkill>? ShownHub
	{
		// Returns null when results belong to a different term, including one that differs only
		// after trimming.
		get
		{
			// The results on screen answer the <b>submitted</b> question;
			// once the term changes they stop claiming it.
			if (HubResults is null || HubQuery != Trimmed) return null;
			// Anything the registry already offers is listed there once.
			var offered = (Official ?? []).Select(o => o.Identifier).ToHashSet();
			return [.. HubResults.Where(h => !offered.Contains(h.Identifier))];
		}
	}

	/// <summary>Whether a result is installed, asked two ways: what the
	/// hub and this session say, and whether a skill by that name is
	/// already on disk.</summary>
	public bool HubIsInstalled(HubSkill s) =>
		HubInstalled.Contains(s.Identifier) || (Skills ?? []).Any(k => k.Name == s.Name);

	public async void SearchHub()
	{
		var term = Trimmed;
		// An empty term never searches, and a search in flight blocks another.
		if (Api is not { } api || term.Length == 0 || HubSearching) return;
		var profile = Profile;
		HubSearching = true; HubError = null; Notify();
		try
		{
			var found = await api.SearchHubAsync(term, profile);
			// Dropped rather than appended: what was asked changed.
			if (profile != Profile) return;
			HubResults = [.. found.Results];
			var installed = new HashSet<string>();
			foreach (var name in found.Installed) installed.Add(name);
			// Replaced with the hub's own list, not merged. Identifiers added after earlier
			// installs drop out unless the hub reports them.
			HubInstalled = installed;
			HubQuery = term;
		}
		catch (Exception e)
		{
			if (profile != Profile) return;
			// An HTTP 404 or 405 from the gateway means the endpoint doesn't exist. That state
			// lasts until the profile changes.
			if (e is GatewayException { Code: "http", Status: 404 or 405 }) HubUnsupported = true;
			else HubError = CapabilitiesWords.Detail(e);
		}
		finally { if (profile == Profile) HubSearching = false; Notify(); }
	}

	// == Tool sets ============================================================
	public async Task ReloadTools()
	{
		var api = Api; if (api is null) return;
		var profile = Profile;
		try
		{
			// Hidden sets are dropped before anything else sees the list, so counts and "all on"
			// ignore them too.
			var list = (await Retry(() => api.ToolsetsAsync(profile)))
				.Where(t => !Toolset.Hidden.Contains(t.Name)).ToList();
			if (profile != Profile) return;
			Toolsets = list; ToolsError = null; ToolsTooOld = false;
			Stamp("tools", profile);
		}
		catch (Exception e)
		{
			if (profile != Profile) return;
			// A missing method clears the list outright, since the screen shows the too-old notice
			// instead of a stale list.
			if (CapabilitiesWords.IsNotFound(e)) { ToolsTooOld = true; Toolsets = null; Notify(); return; }
			if (Toolsets is null) ToolsError = CapabilitiesWords.Detail(e);
			Notify();
			return;
		}
		Notify();
		// A separate, best-effort read: its failure must not hide the
		// list, which is what this screen is for.
		try { var usage = await api.ToolUsageAsync(profile); if (profile == Profile) ToolUsage = usage; }
		catch (Exception) { }
		Notify();
	}

	public async void SetToolset(Toolset set, bool enabled)
	{
		var api = Api; if (api is null || !ToolToggling.Add(set.Name)) return;
		var profile = Profile;
		FlipTool(set.Name, enabled); Notify();
		// Nothing reloads after a successful write, so the optimistic state stays until the next
		// fetch.
		try { await api.SetToolsetAsync(set.Name, enabled, profile); }
		catch (Exception e)
		{
			if (profile == Profile) FlipTool(set.Name, !enabled);
			Fail("Couldn’t Update " + set.Label, e);
		}
		finally { ToolToggling.Remove(set.Name); Notify(); }
	}

	private void FlipTool(string name, bool enabled)
	{
		var i = Toolsets?.FindIndex(t => t.Name == name);
		if (i is >= 0) Toolsets![i.Value] = Toolsets[i.Value] with { Enabled = enabled };
	}

	/// <summary>Every set, one gateway write at a time rather than a
	/// special "disable all" entry point — <c>taltedex tools</c> has no
	/// such switch, and the gateway has no batch method to mirror it.</summary>
	public async void SetAllTools(bool enabled)
	{
		// Refuses while any single toggle is running, so the two can't race on the same set.
		var api = Api; if (api is null || ToolToggling.Count > 0) return;
		// Switching a tool on only widens what the bot may do, and
		// switching it off again just undoes that — so off alone asks,
		// for all of them at once.
		if (!enabled && !await Kit.Confirm(Root, "Turn Off All Tools for " + BotName + "?",
			BotName + " won’t be able to use any tools in new chats.", "Turn Off", false))
		{ Notify(); return; } // Drawing again puts the switch back.
		var profile = Profile;
		// Only sets not already in the wanted state are written. Example: with 6 sets and 4 on,
		// turning all on writes 2.
		var targets = (Toolsets ?? []).Where(t => t.Enabled != enabled).ToList();
		// Every target shows busy at once, and each clears as its write lands.
		ToolToggling = [.. targets.Select(t => t.Name)]; Notify();
		foreach (var set in targets)
		{
			try
			{
				await api.SetToolsetAsync(set.Name, enabled, profile);
				if (profile == Profile) FlipTool(set.Name, enabled);
				ToolToggling.Remove(set.Name); Notify();
			}
			catch (Exception e)
			{
				// The first failure stops the run. Sets already written keep their new state, and
				// the rest are untouched.
				ToolToggling = [];
				Fail("Couldn’t Update " + set.Label, e);
				Notify(); return;
			}
		}
		ToolToggling = [];
		Notify();
	}

	// == MCP servers ==========================================================
	public async Task ReloadServers()
	{
		var api = Api; if (api is null) return;
		var profile = Profile;
		try
		{
			var list = await Retry(() => api.ServersWithStatusAsync(profile));
			if (profile != Profile) return;
			// Issues are reported before the list is assigned, from the same fetch, so the two
			// never disagree.
			CapabilitiesServices.Issues.Report(profile, list);
			Servers = list; ServersError = null;
			Stamp("servers", profile);
		}
		catch (Exception e)
		{
			if (profile != Profile) return;
			if (Servers is null) ServersError = CapabilitiesWords.Detail(e);
		}
		Notify();
	}

	/// <summary>A background poll, so a failure here stays quiet rather
	/// than announcing a problem nobody asked about.</summary>
	private async Task RefreshStatus()
	{
		// Skipped until a list has loaded and while disconnected, since there is nothing to fold
		// the status into.
		if (Api is not { } api || Servers is not { } list || !IsConnected) return;
		var profile = Profile;
		try
		{
			var status = await api.McpStatusAsync(profile);
			if (profile != Profile) return;
			var fresh = CapabilitiesApi.Fold(list, status);
			CapabilitiesServices.Issues.Report(profile, fresh);
			// Redraws only when the folded list differs, so an unchanged ten-second poll draws
			// nothing.
			if (!fresh.SequenceEqual(list)) { Servers = fresh; Notify(); }
		}
		catch (Exception) { }
	}

	public async Task ReloadCatalog()
	{
		var api = Api; if (api is null) return;
		var profile = Profile;
		try
		{
			var list = await Retry(() => api.McpCatalogAsync(profile));
			if (profile != Profile) return;
			// A null catalogue becomes an empty one. On failure an existing catalogue is kept, or
			// an empty one is set so the marketplace stops waiting.
			Catalog = list is null ? [] : [.. McpCatalog.Ordered(list)];
			Stamp("catalog", profile);
		}
		catch (Exception) { if (profile == Profile) Catalog ??= []; }
		Notify();
	}
	/// <summary>The curated entry behind a configured server, when there
	/// is one — matching by name, which is how <c>mcp_servers.json</c>
	/// records the link. A server configured by hand simply has none.</summary>
	public McpCatalogEntry? CatalogEntry(McpServer s) =>
		Catalog?.FirstOrDefault(e => e.Name == s.Name);
	/// <summary>The nice title for a configured server, falling back to
	/// the name it was configured under.</summary>
	public string TitleOf(McpServer s) => CatalogEntry(s)?.Title ?? DisplayName.Title(s.Name);

	/// <summary>The catalogue, minus what’s already configured — otherwise a
	/// marketplace that supplies most of the list reads as a second copy
	/// of <b>Connected apps</b>.</summary>
	public List<McpCatalogEntry> CatalogAvailable
	{
		get
		{
			var have = (Servers ?? []).Select(s => s.Name).ToHashSet();
			// Entries are hidden by the catalogue's own flag or by a configured server of the same
			// name.
			return [.. (Catalog ?? []).Where(e => !e.Installed && !have.Contains(e.Name))];
		}
	}
	public List<McpServer> ShownServers =>
		[.. (Servers ?? []).Where(s => Matches(s.Name, s.Plugin ?? "", s.Transport))];

	public async void SetMcp(McpServer server, bool enabled)
	{
		var api = Api;
		// A plugin’s entries are the plugin’s to switch, not the user’s.
		if (api is null || server.Source == "plugin" || !McpToggling.Add(server.Name)) return;
		var profile = Profile;
		// Turning a server off clears its reported issues at once, before the gateway confirms.
		if (!enabled) CapabilitiesServices.Issues.Clear(profile, server.Name);
		SetServer(server.Name, enabled); Notify();
		try { await api.SetMcpAsync(server.Name, enabled, profile); }
		catch (Exception e)
		{
			if (profile == Profile) SetServer(server.Name, !enabled);
			McpToggling.Remove(server.Name);
			Fail("Couldn’t Change " + server.Name, e, () => SetMcp(server, enabled));
			Notify();
			return;
		}
		McpToggling.Remove(server.Name);
		if (profile == Profile) await ReloadServers();
	}

	private void SetServer(string name, bool enabled)
	{
		var i = Servers?.FindIndex(s => s.Name == name);
		if (i is >= 0) Servers![i.Value] = Servers[i.Value] with { Enabled = enabled };
	}

	// == Connectors ===========================================================
	public async Task ReloadManaged()
	{
		if (Managed is not { } state) return;
		await state.ReloadAsync();
		Notify();
	}

	/// <summary>Starts, or with <paramref name="reconnect"/> replaces, one
	/// row's connection. <paramref name="alias"/> names a new account,
	/// <paramref name="connectionId"/> targets one that already exists.</summary>
	public async void ManagedConnect(string slug, bool reconnect = false, string? alias = null, string? connectionId = null)
	{
		// A connector already busy is left alone, and read-only gateways never start a connection.
		if (Managed is not { } state || ReadOnly || !ManagedBusy.Add(slug)) return;
		var name = state.App(slug)?.Name ?? ManagedWire.Title(slug);
		ManagedNotices.Remove(slug);
		Notify();
		try
		{
			// Connects under the state's own profile rather than Profile.
			var op = await state.Api.ConnectAsync(slug, reconnect, state.Profile, alias, connectionId);
			// remember under the returned member — the requested
			// connection is the fallback when the outcome names none.
			lock (state) state.Remember(op, slug);
			// Released once the operation settled, or once this member
			// is already connected.
			if (op.Settled || op.Target(slug)?.State == ConnectionTargetState.Connected)
			{
				// Released here only because nothing is left to wait for. A connection still
				// running keeps its busy flag until OnManaged sees it settle.
				ManagedBusy.Remove(slug);
				await state.ReloadAccountsAndListAsync();
				Notify();
				return;
			}
			// Still running: open the authorization in the browser.
			if ((op.Target(slug)?.ConnectUrl ?? op.Link) is { } link) OpenManagedLink(link, slug);
			// Do not clear ManagedBusy here: keeping it until the
			// operation settles keeps the button from going live
			// again while the authorization is still open.
		}
		catch (Exception e)
		{
			// Non-local outcomes still return an operation. An exception
			// is therefore a faulted/local problem, not a partial connect.
			ManagedBusy.Remove(slug);
			var failure = ConnectorFailure.From(e);
			// An already-pending account is resumed under its own id by
			// the gateway — so this is the normal way to come back to a
			// login the user started and walked away from.
			if (failure.Reason is ConnectorErrorReason.ConnectionPending)
				if (state.OperationFor(slug)?.Link is { } pending) { OpenManagedLink(pending, slug); Notify(); return; }
			// The retry repeats the same request, including reconnect, alias and connection id.
			Kit.Fail(Root, "Couldn’t Connect " + name, failure.Words("Couldn’t start authorization for " + name + "."), () => ManagedConnect(slug, reconnect, alias, connectionId));
		}
		Notify();
	}

	/// <summary>Opens an authorization URL, but only one that is safe to
	/// open at all: an https address, or the gateway’s own loopback link
	/// in local mode. Cloud mode <i>hands out</i> an https link, while a
	/// local gateway mints its own over plain HTTP — two different
	/// authorities, so the check has to be disjunctive. It deliberately
	/// stops at the scheme: links come from two different services, and one
	/// that omits a domain shouldn’t get stuck behind an allowlist.</summary>
	public void OpenManagedLink(string link, string slug)
	{
		var uri = Kit.SafeLink(link);
		if (uri is null || (uri.Scheme != "https" && !CapabilitiesServices.LoopbackGateway))
		{ ManagedNotices[slug] = "The sign-in link isn’t a secure web address, so it wasn’t opened."; return; }
		Kit.Open(uri.ToString());
	}

	/// <summary>Leaves a wait that is not finishing, and <i>tells the
	/// gateway</i> — the watch being dropped locally is not the same as
	/// the operation stopping. The authorization may still complete
	/// afterwards; this only decides whether anything is <i>watching</i>.</summary>
	public async void ManagedStopWaiting(string slug)
	{
		// Does nothing without an operation for this connector, since there is nothing to tell the
		// gateway to drop.
		if (Managed is not { } state ||
			state.OperationFor(slug) is not { } op) return;
		// Recorded first, so going back to this screen doesn't look
		// exactly as it did before.
		state.Abandoned.Add(slug);
		// Released before the gateway is asked, so the button comes back even if that call fails
		// or hangs.
		ManagedBusy.Remove(slug); Notify();
		try { await state.Api.GiveUpAsync(op.OpId, state.Profile); }
		catch (Exception) { /* the local release above already happened */ }
		await state.ReloadAccountsAndListAsync();
		Notify();
	}

	public async void ManagedSetEnabled(string slug, bool enabled)
	{
		// Without a member revision from the policy, the change is not attempted at all.
		if (Managed is not { } state || state.Policy.MemberRevision is not { } revision
			|| !ManagedBusy.Add(slug)) return;
		var name = state.App(slug)?.Name ?? ManagedWire.Title(slug);
		Notify();
		try { await state.Api.SetEnabledAsync(slug, enabled, revision, state.Profile); }
		catch (Exception e) { Kit.Fail(Root, "Couldn’t Change " + name, ConnectorFailure.From(e).Words("Rules cannot be changed right now.")); }
		ManagedBusy.Remove(slug);
		// Policy reloads first, then accounts, whether the write succeeded or not.
		await state.ReloadPolicyAsync();
		await state.ReloadAccountsAndListAsync();
		Notify();
	}

	public async Task ManagedRemove(ConnectorAccountRow account)
	{
		if (Managed is not { } state || ReadOnly) return;
		var name = state.App(account.Connector)?.Name ?? ManagedWire.Title(account.Connector);
		// The busy flag is cleared below on success and on failure alike.
		ManagedBusy.Add(account.Connector); Notify();
		try { await state.Api.RemoveAsync(account.ConnectionId, state.Profile); }
		catch (Exception e)
		{
			var failure = ConnectorFailure.From(e);
			// revocation already happened, and attention rows stay
			// listed until the next fetch agrees.
			if (failure.Reason is not ConnectorErrorReason.RevocationFailed) Kit.Fail(Root, "Couldn’t Remove the " + account.Name + " Account", failure.Words("That change was not saved."));
		}
		ManagedBusy.Remove(account.Connector); await state.ReloadAccountsAndListAsync(); Notify();
	}

	// == Plugins ==============================================================
	public async Task ReloadPlugins()
	{
		var api = Api; if (api is null) return;
		var profile = Profile;
		try
		{
			// Errors are handled by the same rules as the other lists: an error message only when
			// nothing is on screen yet.
			var list = await Retry(() => api.PluginsAsync(profile));
			if (profile != Profile) return;
			Plugins = list; PluginsError = null; PluginsUnavailable = false;
			Stamp("plugins", profile);
		}
		catch (Exception e)
		{
			if (profile != Profile) return;
			// Matches a specific thing, not just any failure: a bot
			// that is mid-restart throws <i>something</i> too, and this
			// is about the build, not the moment.
			if (CapabilitiesWords.IsUnknownMethod(e))
			{ PluginsUnavailable = true; Plugins = null; }
			else if (Plugins is null) PluginsError = CapabilitiesWords.Detail(e);
		}
		Notify();
	}

	public List<PluginInfo> ShownPlugins =>
		[.. (Plugins ?? []).Where(p => Matches(p.Name, p.Description, null))];

	public async void SetPlugin(PluginInfo plugin, bool enabled)
	{
		// A plugin without a key can't be switched, and one already switching ignores further
		// clicks.
		if (Api is not { } api || plugin.Key is not { } key || !PluginBusy.Add(plugin.Name)) return;
		var profile = Profile;
		FlipPlugin(plugin.Name, enabled); Notify();
		try
		{
			var result = await api.PluginAsync(new PluginAction.Toggle(key, enabled), profile);
			if (profile == Profile)
			{
				// Refuses to turn on without a key, and says so rather
				// than failing later with a stack trace.
				if (result.MissingEnv.Count > 0)
				{
					PluginNotice = plugin.Name + " needs " + string.Join(", ", result.MissingEnv)
						+ " before it can run. Add it under Settings › Keys.";
					PluginNeedsKeys = true;
				}
				else if (result.NeedsRestart) { PluginNotice = "Restart your gateway to finish."; PluginNeedsKeys = false; }
				// Each plugin's warnings replace its previous ones, so an empty list clears them.
				// When no keys are missing and no restart is needed, PluginNotice keeps whatever
				// it held.
				PluginWarnings[plugin.Name] = result.Warnings;
			}
		}
		catch (Exception e)
		{
			if (profile == Profile) FlipPlugin(plugin.Name, !enabled);
			Fail((enabled ? "Couldn’t Turn On " : "Couldn’t Turn Off ") + plugin.Name, e);
		}
		finally { PluginBusy.Remove(plugin.Name); Notify(); }
	}

	private void FlipPlugin(string name, bool enabled)
	{
		var i = Plugins?.FindIndex(p => p.Name == name);
		if (i is >= 0) Plugins![i.Value] = Plugins[i.Value] with { Enabled = enabled };
	}

	/// <summary>The installed plugin behind a curated entry, matched by its
	/// catalogue name first, then by its own name.</summary>
	public PluginInfo? InstalledPlugin(PluginCatalogEntry e) =>
		Plugins?.FirstOrDefault(p => p.CatalogName == e.Name)
		?? Plugins?.FirstOrDefault(p => p.Name == e.Name);

	public List<PluginCatalogEntry> PluginCatalogAvailable
	{
		get
		{
			// Both names of each installed plugin count, and null catalogue names are dropped by
			// OfType. Entries without a star count sort as -1, which places them after entries
			// with 0.
			var installed = (Plugins ?? []).SelectMany(p => new[] { p.Name, p.CatalogName })
				.OfType<string>().ToHashSet();
			// Most-starred first; entries without a number sort last.
			return [.. (CapabilitiesServices.PluginCatalog.Entries ?? []).Where(e => !installed.Contains(e.Name))
				.OrderByDescending(e => e.Stars ?? -1)];
		}
	}

	public void NoteInstalled(PluginResult result, string name)
	{
		// A key set in the plugin’s own .env is loaded at import and
		// once per process, so a missing one has to be said now.
		var note = result.MissingEnv.Count > 0
			? name + " is installed but needs a key before it can work: " + string.Join(", ", result.MissingEnv)
				+ ". Add it now, or the plugin’s tools will fail."
			: "Installed “" + name + "”." + (result.NeedsRestart ? " Restart your gateway to finish." : "");
		// At most five warnings are listed. Example: 8 warnings give five lines plus "and 3 more".
		if (result.Warnings.Count > 0)
		{
			var lines = result.Warnings.Take(5).ToList();
			if (result.Warnings.Count > 5) lines.Add($"and {result.Warnings.Count - 5} more");
			note += "\n" + string.Join("\n", lines);
		}
		// Set together with the note, so the keys prompt appears only when a key is actually
		// missing.
		PluginNeedsKeys = result.MissingEnv.Count > 0;
		PluginNotice = note;
		Notify();
	}

	public void Log(string what) => AppLog.Note("capabilities", what);
}
