using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Gateways;

/// <summary>
/// The last chat each gateway account had open, kept in one small file, so a cold launch can
/// reopen it. A chat remembered as open while the app runs and never closed by a clean exit
/// marks that account as crashed on the next launch, so a chat that took the app down is not
/// reopened into the same fault. The gateway's own resume preference is kept beside it.
/// </summary>
/// <remarks>An unreadable file reads as nothing remembered; one that can't be written is left.</remarks>
public sealed class LaunchChatMemory(string path)
{
    private readonly object _gate = new();
    private readonly HashSet<string> _crashed = [];
    private JsonObject? _root;

    /// <summary>
    /// Called once per launch, before any chat opens: the accounts whose chat was still open
    /// are marked crashed for this run, and the open marks are cleared.
    /// </summary>
    public void Launch()
    {
        lock (_gate)
        {
            _crashed.Clear();
            foreach (var (key, entry) in Accounts())
            {
                if (entry?.Bool("open") == true)
                {
                    _crashed.Add(key);
                    entry.AsObject()["open"] = false;
                }
            }
            Save();
        }
    }

    /// <summary>The window closed cleanly: no chat is open any more.</summary>
    public void Closed()
    {
        lock (_gate)
        {
            foreach (var (_, entry) in Accounts())
                if (entry is JsonObject o) o["open"] = false;
            Save();
        }
    }

    /// <summary>Keeps <paramref name="chat"/> as the account's last chat; null forgets it.</summary>
    public void Remember(RememberedChat? chat, string account, bool open)
    {
        lock (_gate)
        {
            var entry = Entry(account);
            entry["chat"] = chat is null ? null : JsonSerializer.SerializeToNode(chat);
            entry["open"] = chat is not null && open;
            Save();
        }
    }

    public RememberedChat? Recall(string account)
    {
        lock (_gate)
        {
            try { return Accounts().FirstOrDefault(a => a.Key == account).Value?.Get("chat")?.Deserialize<RememberedChat>(); }
            catch (JsonException) { return null; }
        }
    }

    public bool CrashedFor(string account)
    {
        lock (_gate) return _crashed.Contains(account);
    }

    /// <summary>Whether the gateway wants its last chat reopened; yes until it said otherwise.</summary>
    public bool Resume(string account)
    {
        lock (_gate) return Accounts().FirstOrDefault(a => a.Key == account).Value?.Bool("resume") ?? true;
    }

    /// <summary>Keeps the gateway's resume preference; null (not said) leaves the kept one.</summary>
    public void SetResume(bool? resume, string account)
    {
        if (resume is not { } value) return;
        lock (_gate)
        {
            Entry(account)["resume"] = value;
            Save();
        }
    }

    /// <summary>
    /// The resume preference in a gateway config (<c>GET /api/config</c>, bare or under
    /// "config"): <c>resume_last_chat</c>, or its <c>sessions</c> section's <c>resume</c>.
    /// </summary>
    public static bool? ResumeFrom(JsonNode? config)
    {
        if (config is null) return null;
        var c = config.Obj("config") ?? config;
        return c.Bool("resume_last_chat") ?? c.Obj("sessions")?.Bool("resume");
    }

    public void Forget(string account)
    {
        lock (_gate)
        {
            Load().Remove(account);
            _crashed.Remove(account);
            Save();
        }
    }

    private IEnumerable<KeyValuePair<string, JsonNode?>> Accounts() => Load().ToList();

    private JsonObject Entry(string account)
    {
        var all = Load();
        if (all[account] is JsonObject o) return o;
        var made = new JsonObject();
        all[account] = made;
        return made;
    }

    private JsonObject Load()
    {
        if (_root is not null) return _root;
        try { _root = J.Parse(File.ReadAllText(path)) as JsonObject; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return _root ??= new JsonObject();
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, Load().ToJsonString());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* kept for this run only */ }
    }
}
