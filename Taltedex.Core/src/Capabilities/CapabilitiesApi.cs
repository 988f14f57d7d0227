using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Runtime.CompilerServices;
using Taltedex.Core.Net;
using Taltedex.Core.Rpc;

namespace Taltedex.Core.Capabilities;

/// <summary>
/// What the user has built for this computer, read and changed over the gateway they already trust. Finding out becomes a list you can touch;
/// changing something becomes a row you can set.
///
/// Everything is asked of the profile the user chose — skills of one profile are not the skills of another — and changes for one profile
/// wait their turn, one at a time.
/// </summary>
public sealed class CapabilitiesApi
{
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _tails = new();

    public CapabilitiesApi(GatewaySession session, RpcConnection rpc)
    {
        Session = session;
        Rpc = rpc;
    }

    public GatewaySession Session { get; }
    public RpcConnection Rpc { get; }

    /// When set, every change is refused before anything is sent to the gateway.
    public bool ReadOnly { get; set; }

    /// How long between asks while the gateway confirms an install or a removal.
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromMilliseconds(1_200);

    private static KeyValuePair<string, string>[] Q(string profile, params (string Key, string Value)[] extra)
        => extra.Select(e => KeyValuePair.Create(e.Key, e.Value)).Append(KeyValuePair.Create("profile", profile)).ToArray();

    /// Making a name fit where a name goes in a path.
    public static string Encode(string segment) => Uri.EscapeDataString(segment);

    /// Refuses a change up front when this gateway is read-only.
    private void Refuse(string title)
    {
        if (ReadOnly) throw new CapabilityException(title, "This gateway is read-only.");
    }

    public async Task<T> Serial<T>(string profile, Func<Task<T>> work)
    {
        // Each profile gets its own gate holding one slot, so changes for the same profile run one
        // at a time while different profiles proceed side by side. A gate is created on first use
        // and kept for the life of this object.
        var gate = _tails.GetOrAdd(profile, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync();
        // Releasing in finally keeps a failed change from holding the profile's gate shut for
        // every later one.
        try { return await work(); } finally { gate.Release(); }
    }

    public Task Serial(string profile, Func<Task> work)
        => Serial(profile, async () => { await work(); return true; });

    /// Send a request to the gateway with the profile in its query, and answer with the JSON that came back, or null where nothing did.
    private async Task<JsonNode?> Rest(HttpMethod method, string path, string? profile, (string Key, string Value)[]? extra = null,
        JsonNode? body = null, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        var a = await Session.SendAsync(method, path, Q(profile, extra ?? Array.Empty<(string, string)>()), body, timeout, true, ct);
        if (!a.Ok) { throw GatewaySession.HttpError(a); }
        // An empty or whitespace body means no answer (null). A body that is present but isn't
        // JSON is an error.
        if (a.Body.Trim().Length == 0) return null;
        return a.Json ?? throw new GatewayException("not-taltedex", "The gateway sent something that isn't JSON.", a.Status);
    }

    private Task<JsonNode?> Call(string method, JsonObject p, int seconds = 30, CancellationToken ct = default)
        => Rpc.RequestAsync(method, p, TimeSpan.FromSeconds(seconds), ct);

    // ---- Skills --------------------------------------------------------------------

    public async Task<List<SkillInfo>> SkillsAsync(string profile, CancellationToken ct = default)
    {
        // An answer that isn't an array gives an empty list.
        var n = (await Rest(HttpMethod.Get, "/api/skills", profile, null, null, null, ct)) as JsonArray ?? [];
        return n.Select(SkillInfo.Read).OfType<SkillInfo>().ToList();
    }

    /// The official collection of skills, each marked with whether it is installed.
    public async Task<List<OfficialSkill>> OfficialSkillsAsync(string profile, CancellationToken ct = default)
    {
        var n = J.Arr(await Rest(HttpMethod.Get, "/api/skills/hub/official", profile, null, null, null, ct), "skills") ?? [];
        return n.Select(r => J.Text(r, "name") is { } name && J.Text(r, "identifier") is { } id
            ? new OfficialSkill(name, J.Str(r, "description") ?? "", id, J.Text(r, "category"), J.Bool(r, "installed") ?? false)
            : null).OfType<OfficialSkill>().ToList();
    }

    public async Task<HubSearchResult> SearchHubAsync(string query, string profile, CancellationToken ct = default)
        => DecodeHub(await Rest(HttpMethod.Get, "/api/skills/hub/search", profile,
            new[] { ("q", query), ("limit", "20") }, null, TimeSpan.FromSeconds(45), ct));

    /// A hub search answer, each identifier once, read without the gateway — so it is checkable without one.
    public static HubSearchResult DecodeHub(JsonNode? v)
    {
        var seen = new HashSet<string>();
        var matches = new List<HubSkill>();
        foreach (var r in J.Arr(v, "results") ?? [])
        {
            // Rows missing a name or identifier are skipped. For a repeated identifier, only the
            // first row is kept.
            if (J.Text(r, "name") is not { } name || J.Text(r, "identifier") is not { } id || !seen.Add(id)) continue;
            matches.Add(new HubSkill(name, J.Str(r, "description") ?? "", id, J.Text(r, "source") ?? "", J.Text(r, "trust_level") ?? "community", J.Text(r, "repo")));
        }
        // Only the keys of "installed" matter; their values are ignored.
        return new HubSearchResult(matches, (J.Obj(v, "installed") ?? []).Select(p => p.Key).ToHashSet());
    }

    public async Task<string> SkillContentAsync(string name, string profile, CancellationToken ct = default)
        => J.Str(await Rest(HttpMethod.Get, "/api/skills/content", profile, new[] { ("name", name) }, null, null, ct), "content") ?? "";

    /// Whether the skill is enabled.
    public Task SetSkillAsync(string name, bool enabled, string profile)
    {
        // Refuse runs before Serial, so a read-only refusal is thrown from the call itself, not
        // from the returned task, and it never waits on the profile's gate.
        Refuse("Couldn’t Change " + name);
        return Serial(profile, () => Rest(HttpMethod.Put, "/api/skills/toggle", profile, null,
            new JsonObject { ["name"] = name, ["enabled"] = enabled }));
    }

    public IAsyncEnumerable<ActionStatus> InstallAsync(string identifier, string profile, CancellationToken ct = default)
        => Action(profile, "/api/skills/hub/install", new JsonObject { ["identifier"] = identifier }, 200, null, ct);

    public IAsyncEnumerable<ActionStatus> UninstallAsync(string name, string profile, CancellationToken ct = default)
        => Action(profile, "/api/skills/hub/uninstall", new JsonObject { ["name"] = name }, 200, null, ct);

    private async IAsyncEnumerable<ActionStatus> Action(string profile, string path, JsonNode body, int lines,
        TimeSpan? ceiling, [EnumeratorCancellation] CancellationToken ct)
    {
        // This is an async iterator, so the read-only refusal is raised when enumeration starts,
        // not when InstallAsync, UninstallAsync or PostSetupAsync is called.
        Refuse("");
        string name;
        var first = await Rest(HttpMethod.Post, path, profile, null, body, null, ct);
        // An accepted request that names no action is reported as a gateway error, because there
        // would be nothing to follow.
        name = J.Text(first, "name") ?? throw new GatewayException("http", "The gateway answered 500.", 500, "no action name");
        // With no ceiling there is no deadline, and polling goes on until the action stops running
        // or the token is cancelled.
        var deadline = ceiling is { } c ? DateTimeOffset.UtcNow + c : DateTimeOffset.MaxValue;
        // Cancellation seen here ends the sequence quietly. Cancellation during the delay throws
        // instead.
        while (!ct.IsCancellationRequested)
        {
            var s = ActionStatus.Read(await Rest(HttpMethod.Get, "/api/actions/" + Encode(name) + "/status", profile,
                new[] { ("lines", lines.ToString()) }, null, null, ct), name);
            // Each status is yielded before it is checked, so the caller always sees the final,
            // not-running one.
            yield return s;
            if (!s.Running) break;
            // The deadline is checked only after a status that is still running. With the
            // 10-minute ceiling and the default 1.2 s interval, that comes to about 500 polls.
            if (DateTimeOffset.UtcNow >= deadline) throw new CapabilityException("", "The setup is taking too long. Check the computer running Taltedex.");
            await Task.Delay(PollInterval, ct);
        }
    }

    // ---- Toolsets ---------------------------------------------------------

    public async Task<List<Toolset>> ToolsetsAsync(string profile, CancellationToken ct = default)
    {
        var n = (await Rest(HttpMethod.Get, "/api/tools/toolsets", profile, null, null, null, ct)) as JsonArray ?? [];
        return n.Select(Toolset.Read).OfType<Toolset>().ToList();
    }

    /// Whether a toolset's tools are offered to this profile.
    public Task SetToolsetAsync(string name, bool enabled, string profile)
    {
        Refuse("Couldn’t Update " + name);
        return Serial(profile, () => Rest(HttpMethod.Put, "/api/tools/toolsets/" + Encode(name), profile, null,
            new JsonObject { ["enabled"] = enabled }));
    }

    /// How often each tool was used over the past year, for this profile.
    public async Task<Dictionary<string, int>> ToolUsageAsync(string profile, CancellationToken ct = default)
    {
        var v = await Rest(HttpMethod.Get, "/api/analytics/usage", profile, new[] { ("days", "365") }, null, null, ct);
        var by = new Dictionary<string, int>();
        foreach (var r in J.Arr(v, "tools") ?? [])
            if (J.Text(r, "tool") is { } t && SkillUsage.Read(J.Get(r, "count")) is { } n) by[t] = n;
        return by;
    }

    /// One toolset's inputs, or null where the gateway didn't know it.
    public async Task<ToolsetConfig?> ToolsetConfigAsync(string name, string profile, CancellationToken ct = default)
    {
        try { return ToolsetConfig.Read(await Rest(HttpMethod.Get, "/api/tools/toolsets/" + Encode(name) + "/config", profile, null, null, null, ct)); }
        catch (GatewayException g) when (CapabilitiesWords.IsNotFound(g)) { return null; }
    }

    public Task<bool> SelectProviderAsync(string toolset, string provider, string capability, string profile)
    {
        Refuse("Couldn’t Select " + provider);
        return Serial(profile, async () =>
        {
            var b = new JsonObject { ["provider"] = provider };
            // The capability is sent only when one is given.
            if (capability != null) b["capability"] = capability;
            // A missing flag is read as false.
            return J.Bool(await Rest(HttpMethod.Put, "/api/tools/toolsets/" + Encode(toolset) + "/provider", profile, null, b), "needs_quavavan_auth") ?? false;
        });
    }

    public async Task<ToolModels?> ToolModelsAsync(string toolset, string provider, string profile)
    {
        try { return ToolModels.Read(await Rest(HttpMethod.Get, "/api/tools/toolsets/" + Encode(toolset) + "/models", profile, new[] { ("provider", provider) })); }
        catch (GatewayException g) when (CapabilitiesWords.IsNotFound(g)) { return null; }
    }

    public Task SetToolModelAsync(string toolset, string model, string provider, string profile)
    {
        Refuse("Couldn’t Select " + model);
        return Serial(profile, () => Rest(HttpMethod.Put, "/api/tools/toolsets/" + Encode(toolset) + "/model", profile, null,
            new JsonObject { ["model"] = model, ["provider"] = provider }));
    }

    public async Task<List<TerminalBackend>> TerminalBackendsAsync(string profile)
    {
        var v = await Rest(HttpMethod.Get, "/api/tools/terminal/backends", profile);
        var active = J.Text(v, "active");
        return (J.Arr(v, "backends") ?? []).Select(r =>
        {
            if (J.Text(r, "name") is not { } name) return null;
            // A row's own "active" flag wins. Without it, the row is compared with the answer's
            // top-level "active" name. A missing status reads as "ready".
            return new TerminalBackend(name, J.Text(r, "label") ?? name, J.Str(r, "description") ?? "",
                J.Bool(r, "active") ?? name == active, J.Text(r, "status") ?? "ready", J.Str(r, "detail") ?? "");
        }).OfType<TerminalBackend>().ToList();
    }

    public Task SetTerminalBackendAsync(string name, string profile)
    {
        Refuse("Couldn’t Select " + name);
        return Serial(profile, () => Rest(HttpMethod.Put, "/api/tools/terminal/backend", profile, null,
            new JsonObject { ["backend"] = name }));
    }

    /// Start a toolset's setup step on the gateway and follow it, for up to ten minutes.
    public IAsyncEnumerable<ActionStatus> PostSetupAsync(string toolset, string key, string profile, CancellationToken ct = default)
        => Action(profile, "/api/tools/toolsets/" + Encode(toolset) + "/post-setup", new JsonObject { ["key"] = key }, 300, TimeSpan.FromMinutes(10), ct);

    // ---- Settings the user keeps by hand -------------------------------------

    /// Saves one setting for this profile.
    public Task SetEnvAsync(string key, string value, string profile)
    {
        Refuse("Couldn’t Save " + key);
        return Serial(profile, () => Rest(HttpMethod.Put, "/api/env", profile, null,
            new JsonObject { ["key"] = key, ["value"] = value }));
    }

    /// Deleting what was never there is what it asked for.
    public Task DeleteEnvAsync(string key, string profile)
    {
        Refuse("Couldn’t Remove " + key);
        return Serial(profile, async () =>
        {
            // A key that isn't there counts as deleted, so deleting twice succeeds both times.
            try { await Rest(HttpMethod.Delete, "/api/env", profile, null, new JsonObject { ["key"] = key }); }
            catch (GatewayException g) when (CapabilitiesWords.IsNotFound(g)) { }
        });
    }

    /// The stored value of one setting, in the clear; empty when it isn't set.
    public async Task<string> RevealEnvAsync(string key, string profile, CancellationToken ct = default)
    {
        var v = await Rest(HttpMethod.Post, "/api/env/reveal", profile, null, new JsonObject { ["key"] = key }, ct: ct);
        return J.Str(v!, "value") ?? "";
    }

    // ---- MCP setup -----------------------------------------------------------

    /// What Taltedex has wired up for this profile, sorted by name.
    public async Task<List<McpServer>> McpServersAsync(string profile, CancellationToken ct = default)
    {
        var v = await Call("mcp.servers.list", new JsonObject { ["profile"] = profile }, ct: ct);
        // Names are sorted ignoring case, by the current culture's rules.
        return (J.Arr(v, "servers") ?? []).Select(McpServer.Read).OfType<McpServer>()
            .OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// Which of them Taltedex has reached, and how many tools then — one ask, but slower than the list, so it keeps up behind it.
    public async Task<Dictionary<string, (string Status, int Tools)>> McpStatusAsync(string profile, CancellationToken ct = default)
    {
        var v = await Call("mcp.servers.status", new JsonObject { ["profile"] = profile }, ct: ct);
        var by = new Dictionary<string, (string, int)>();
        foreach (var r in J.Arr(v, "servers") ?? [])
            if (J.Text(r, "name") is { } n)
                by[n] = (J.Text(r, "status") ?? "configured",
                    Math.Max(0, J.Get(r, "tools") is JsonArray a ? a.Count : (int)(J.Int(r, "tools") ?? 0)));
        return by;
    }

    /// The list, with what a status check found folded in. A status check that fails leaves the list as it is rather than failing it.
    public async Task<List<McpServer>> ServersWithStatusAsync(string profile, CancellationToken ct = default)
    {
        // The status read starts before the list is requested, so the slower ask runs alongside
        // it.
        var read = McpStatusAsync(profile, ct);
        // This observes a failure of the status read in case the await below is never reached, for
        // example when the list request throws, so the fault never goes unobserved.
        _ = read.ContinueWith(t => t.Exception, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
        var list = await McpServersAsync(profile, ct);
        Dictionary<string, (string, int)>? status = null;
        // A failed status read is dropped and the plain list is returned. Once the token is
        // cancelled, the failure propagates instead.
        try { status = await read; } catch (Exception) when (!ct.IsCancellationRequested) { }
        return status is null ? list : Fold(list, status);
    }

    /// What a status check found, folded into the list it is checking — pure, so it is understood without a gateway in hand.
    public static List<McpServer> Fold(IEnumerable<McpServer> list, IReadOnlyDictionary<string, (string Status, int Tools)> status)
        => list.Select(s => status.TryGetValue(s.Name, out var t) ? s with { Status = t.Status, Tools = t.Tools } : s).ToList();

    /// Whether a connector is wanted — and the connectors reloaded for it.
    public Task SetMcpAsync(string name, bool enabled, string profile)
    {
        Refuse("Couldn’t Change " + name);
        return Serial(profile, async () =>
        {
            await Rest(HttpMethod.Put, "/api/mcp/servers/" + Encode(name) + "/enabled", profile, null, new JsonObject { ["enabled"] = enabled });
            // The reload's outcome is ignored, because ReloadMcpAsync reports failure as false
            // rather than throwing.
            await ReloadMcpAsync();
        });
    }

    /// Asks Taltedex to reload its connectors; false where that didn't go through.
    public async Task<bool> ReloadMcpAsync()
    {
        // Every failure, cancellation included, becomes false.
        try { await Call("reload.mcp", new JsonObject { ["confirm"] = true }); return true; } catch (Exception) { return false; }
    }

    public Task McpAddAsync(string name, JsonObject config, string? bearer, string profile)
    {
        Refuse("Couldn’t Add " + name);
        return Serial(profile, async () =>
        {
            // The caller's config is cloned, because it may already belong to another JSON tree.
            // This also leaves the caller's object unattached.
            var p = new JsonObject { ["profile"] = profile, ["name"] = name, ["config"] = config.DeepClone() };
            // An empty bearer is left out rather than sent as an empty token.
            if (!string.IsNullOrEmpty(bearer)) p["bearer_token"] = bearer;
            await Call("mcp.servers.add", p);
        });
    }

    /// Taking away what was never there is what it asked for — done rather than failed, for the same reason the env keys are.
    public Task McpRemoveAsync(string name, string profile)
    {
        Refuse("Couldn’t Remove " + name);
        return Serial(profile, async () =>
        {
            try { await Call("mcp.servers.remove", new JsonObject { ["profile"] = profile, ["name"] = name }); }
            catch (GatewayException g) when (g.Code == "rpc" && g.RpcCode == 4064) { }
        });
    }

    public async Task<McpProbe> McpTestAsync(string name, string profile)
        => McpProbe.Read(await Call("mcp.servers.test", new JsonObject { ["profile"] = profile, ["name"] = name }, 60));

    /// One connector's own entry, copied out of the settings — never the whole settings answer, which carries the
    /// profile's passwords and prompts and is no business of this program's.
    public async Task<JsonNode?> McpEntryAsync(string name, string profile)
    {
        var a = await Session.SendAsync(HttpMethod.Get, "/api/config", Q(profile), null, null, true, default);
        if (!a.Ok) throw GatewaySession.HttpError(a);
        // Answers over 4 MiB (4 × 1024 × 1024 bytes) are refused before the JSON is looked at.
        if (a.Body.Length > 4_194_304 || a.Json is not JsonObject c) throw new CapabilityException("", "Your gateway’s answer wasn’t a configuration.");
        // No connector section at all means no entry. A section that is present but isn't an
        // object is refused.
        if (J.Get(c, "mcp_servers") is not { } servers) return null;
        if (servers is not JsonObject all) throw new CapabilityException("", "Your gateway’s answer wasn’t a configuration.");
        // A clone is returned, so edits to it never touch the parsed settings.
        return J.Get(all, name) is JsonObject entry ? entry.DeepClone() : null;
    }

    /// Save which of a connector's tools are offered.
    public Task<ToolRulesOutcome> SaveToolRulesAsync(string name, IReadOnlyList<string> disabled, IReadOnlyList<string> discovered, string profile,
        IReadOnlyDictionary<string, McpToolPermission>? levels = null)
    {
        Refuse("Couldn’t Save");
        return Serial<ToolRulesOutcome>(profile, async () =>
        {
            var old = await McpEntryAsync(name, profile);
            if (old is null) return new ToolRulesOutcome.Gone();
            // An entry whose secret values have been masked from its own copy of itself is refused outright: putting it
            // back would put the mask in the file.
            if (McpToolFilter.LooksRedacted(old)) throw new CapabilityException("Couldn’t Save", "This connector’s tool list can be changed on the computer running Taltedex.");
            var next = McpToolFilter.SetDisabled(old, disabled, discovered);
            if (levels is not null) next = McpToolFilter.SetLevels(next, levels);
            // Nothing asked to change is nothing done — no remove, no write, and nothing announced.
            if (JsonNode.DeepEquals(next, old)) return new ToolRulesOutcome.Unchanged();
            // If the remove fails, nothing has changed yet and the failure goes straight to the
            // caller.
            await Call("mcp.servers.remove", new JsonObject { ["profile"] = profile, ["name"] = name });
            try { await Call("mcp.servers.add", new JsonObject { ["profile"] = profile, ["name"] = name, ["config"] = next.DeepClone() }); }
            catch (Exception ex)
            {
                // The remove has already dropped the entry on the computer. Putting the old entry back restores it; where
                // even that doesn't take, the honest answer is about a connector that is now missing, not about a save that failed.
                var reason = CapabilitiesWords.Detail(ex);
                // A fresh clone of the old entry is sent, because a node that already has a parent
                // can't be attached to another object.
                try { await Call("mcp.servers.add", new JsonObject { ["profile"] = profile, ["name"] = name, ["config"] = old.DeepClone() }); }
                catch (Exception) { return new ToolRulesOutcome.Lost(reason); }
                await ReloadMcpAsync();
                return new ToolRulesOutcome.RolledBack(reason);
            }
            await ReloadMcpAsync();
            return new ToolRulesOutcome.Saved();
        });
    }

    /// Save each of a connector's tools at its level: the blocked ones are switched off, the others keep their level.
    public Task<ToolRulesOutcome> SaveToolPoliciesAsync(string name, IReadOnlyDictionary<string, McpToolPermission> levels, IReadOnlyList<string> discovered, string profile)
        => SaveToolRulesAsync(name, [.. levels.Where(l => l.Value == McpToolPermission.Blocked).Select(l => l.Key)], discovered, profile, levels);

    /// Whether the gateway's add-on judges connector calls by level (its status says <c>toolLevels</c>), and whether it
    /// can stop to ask before one (<c>toolLevelsAsk</c>, assumed unless it says no). No add-on, or a refused answer, is neither.
    public async Task<(bool Levels, bool CanAsk)> AddOnToolLevelsAsync(CancellationToken ct = default)
    {
        var a = await Session.SendAsync(HttpMethod.Get, "/api/plugins/ixdazo-push/status", null, null, TimeSpan.FromSeconds(10), true, ct);
        if (!a.Ok || a.Json is not JsonObject status) return (false, false);
        var levels = J.Bool(status, "toolLevels") == true;
        return (levels, levels && J.Bool(status, "toolLevelsAsk") != false);
    }

    /// The messages Taltedex holds about itself, ending at what happened just now.
    public async Task<List<string>> LogsAsync(string file, int lines, string? search, string profile)
    {
        var more = new List<(string, string)> { ("file", file), ("lines", lines.ToString()) };
        // An empty search is left out of the query.
        if (!string.IsNullOrEmpty(search)) more.Add(("search", search));
        var n = J.Arr(await Rest(HttpMethod.Get, "/api/logs", profile, more.ToArray()), "lines") ?? [];
        // Lines that aren't strings become empty strings, so the count of lines is kept.
        return n.Select(l => J.AsString(l) ?? "").ToList();
    }

    /// Ask Taltedex to start signing in to a connector that asks how.
    public async Task<McpOAuthStart> OAuthStartAsync(string name, string redirect, string profile)
    {
        var v = await Call("mcp.servers.oauth.start", new JsonObject { ["profile"] = profile, ["name"] = name, ["client_redirect_uri"] = redirect });
        // Missing values come back as empty strings, not null.
        return new McpOAuthStart(J.Str(v, "session_id") ?? "", J.Str(v, "auth_url") ?? "");
    }

    /// Hand Taltedex what the browser gave back.
    public async Task OAuthCallbackAsync(string name, string sessionId, Auth.LoopbackRelay.Callback callback, string profile)
    {
        var p = new JsonObject { ["profile"] = profile, ["name"] = name, ["session_id"] = sessionId };
        // An error from the browser takes precedence, and the code is sent only when there is no
        // error.
        if (!string.IsNullOrEmpty(callback.Error)) p["error"] = callback.Error!; else if (callback.Code != null) p["code"] = callback.Code;
        if (callback.State != null) p["state"] = callback.State;
        if (!string.IsNullOrEmpty(callback.Iss)) p["iss"] = callback.Iss!;
        await Call("mcp.servers.oauth.callback", p);
    }

    /// Where Taltedex's sign-in stands — and, once there is nothing left to wait for, what came out of it and how many tools there now are.
    public async Task<McpOAuthPoll> OAuthPollAsync(string name, string sessionId, string profile)
    {
        var v = await Call("mcp.servers.oauth.poll", new JsonObject { ["profile"] = profile, ["name"] = name, ["session_id"] = sessionId }, 10);
        // A missing status reads as "pending", and a missing tool list counts as 0.
        return new McpOAuthPoll(J.Text(v, "status") ?? "pending", J.Str(v, "error_message") ?? "", J.Arr(v, "tools")?.Count ?? 0);
    }

    /// Put a sign-in aside once there is no longer a window to finish it in — never failing on it.
    public async Task OAuthCancelAsync(string name, string sessionId, string profile)
    {
        // Every failure is swallowed, so cancelling can't throw.
        try { await Call("mcp.servers.oauth.cancel", new JsonObject { ["profile"] = profile, ["name"] = name, ["session_id"] = sessionId }, 10); } catch (Exception) { }
    }

    // ---- The catalog Taltedex keeps of connectors ------------------------------------

    /// What the computer's own settings screen offers to be added, with every value it has been given. Null where this gateway is older and
    /// has no such list to show — the caller says as much rather than implying there is nothing to be had.
    public async Task<List<McpCatalogEntry>?> McpCatalogAsync(string profile)
    {
        var a = await Session.SendAsync(HttpMethod.Get, "/api/mcp/catalog", Q(profile), null, null, true, default);
        // A 404 is checked before Ok, so an older gateway yields null instead of an error.
        if (a.Status == 404) return null;
        if (!a.Ok) throw GatewaySession.HttpError(a);
        // An object answer with no "entries" is treated like an older gateway.
        return a.Json is JsonObject o && J.Get(o, "entries") is not null ? McpCatalog.Entries(o) : null;
    }

    /// Installs a catalog connector with the values given and enables it. An install the gateway left running in the background
    /// is waited for, up to ten minutes, before the connectors are reloaded.
    public async Task InstallCatalogAsync(string name, IReadOnlyDictionary<string, string> env, string profile)
    {
        if (ReadOnly) throw new CapabilityException("Couldn’t Install", "This gateway is read-only.");
        var set = new JsonObject();
        foreach (var (k, v) in env) set[k] = v;
        var b = await Rest(HttpMethod.Post, "/api/mcp/catalog/install", profile, null,
            new JsonObject { ["name"] = name, ["env"] = set, ["enable"] = true });
        // When the install didn't go to the background or named no action, it counts as finished
        // and the connectors are reloaded right away.
        if (J.Bool(b, "background") is not true || J.Text(b, "action") is not { } action) { await ReloadMcpAsync(); return; }
        var deadline = DateTimeOffset.UtcNow + TimeSpan.FromMinutes(10);
        while (DateTimeOffset.UtcNow < deadline)
        {
            // The delay comes first, so the first status is asked one interval after the install
            // was accepted. No cancellation token is taken here.
            await Task.Delay(PollInterval);
            var s = ActionStatus.Read(await Rest(HttpMethod.Get, "/api/actions/" + Encode(action) + "/status", profile, new[] { ("lines", "1") }), action);
            if (s.Running) continue;
            // Any exit code other than 0 counts as a failed install.
            if (s.ExitCode != 0) throw new CapabilityException("", "The install didn’t finish. See why on the computer running Taltedex.");
            await ReloadMcpAsync();
            return;
        }
        throw new CapabilityException("", "The install is taking more than 10 minutes. It may still finish on the computer running Taltedex.");
    }

    // ---- Plugins, read and changed ----------------------------------------------------

    public async Task<List<PluginInfo>> PluginsAsync(string profile, CancellationToken ct = default)
    {
        JsonNode? v;
        try { v = await Call("plugins.manage", new JsonObject { ["action"] = "list", ["profile"] = profile }, ct: ct); }
        catch (Exception e) when (IsTimeout(e)) { _pluginListTimedOutAt = DateTimeOffset.UtcNow; throw; }
        return (J.Arr(v, "plugins") ?? []).Select(PluginInfo.Read).OfType<PluginInfo>().ToList();
    }

    private DateTimeOffset? _pluginListTimedOutAt;

    /// Whether a plugin list read timed out within <see cref="PluginListCache.Keep"/>: a slow gateway is
    /// left alone by the automatic update check for that long.
    public bool PluginListTimedOutRecently() =>
        _pluginListTimedOutAt is { } at && DateTimeOffset.UtcNow - at < PluginListCache.Keep;

    /// Whether a failure is the gateway not answering in time.
    public static bool IsTimeout(Exception e) => e is GatewayException { Code: "timeout" } or TimeoutException;

    public Task<PluginResult> PluginAsync(PluginAction action, string profile)
    {
        Refuse("");
        // The timeout comes from the action itself, not from Call's 30-second default.
        return Serial(profile, async () => PluginResult.Read(await Rpc.RequestAsync("plugins.manage", action.Params(profile), action.Timeout)));
    }
}
