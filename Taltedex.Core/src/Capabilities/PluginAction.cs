using System;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Capabilities;

/// <summary>
/// A state-mutating plugin invocation. Each case names a plugin-specific
/// subcommand (`toggle`, `update`, `remove`, `install`, `settings`).
/// </summary>
public abstract record PluginAction
{
    /// <summary>
    /// JSON params payload forwarded to the plugin. Plugins switch on
    /// <c>action</c> first, then destructure the remaining keys.
    /// The <paramref name="profile"/> travels alongside every action.
    /// </summary>
    public JsonObject Params(string profile)
    {
        // Every payload starts with profile; a null profile is written as JSON null. A subtype not
        // matched below returns only profile, with no action key.
        var payload = new JsonObject { ["profile"] = profile };
        switch (this)
        {
            case Toggle t:
                payload["action"] = "toggle";
                payload["key"] = t.Key;
                payload["enable"] = t.Enable;
                break;
            case Update u:
                payload["action"] = "update";
                payload["name"] = u.Name;
                // Omit the flags when false to keep the wire payload tight.
                if (u.Accept)
                    payload["accept_capabilities"] = true;
                // Force defaults to false, so callers that omit it send no force key.
                if (u.Force)
                    payload["force"] = true;
                break;
            case Remove r:
                payload["action"] = "remove";
                payload["name"] = r.Name;
                break;
            case Install i:
                payload["action"] = "install";
                payload["identifier"] = i.Identifier;
                // Unlike Update, both flags are always written here, even when false.
                payload["force"] = i.Force;
                payload["enable"] = i.Enable;
                // Omit ref when blank; absent means the default branch.
                if (!string.IsNullOrEmpty(i.Ref))
                    payload["ref"] = i.Ref;
                break;
            // Catalog install sends the catalog name instead of an identifier.
            case InstallCatalog c:
                // Both install cases send action "install", so the plugin tells them apart by
                // identifier versus catalog_name.
                payload["action"] = "install";
                payload["catalog_name"] = c.Name;
                payload["enable"] = c.Enable;
                break;
            case Settings s:
                payload["action"] = "settings";
                payload["key"] = s.Key;
                // JsonNode allows only one parent, so attaching Values directly would throw if it
                // already belongs to another object. The clone leaves the caller's object
                // untouched and reusable across calls.
                payload["values"] = s.Values.DeepClone();
                break;
        }
        return payload;
    }

    /// <summary>
    /// Per-action timeout. Install actions get 120 s; everything else 60 s.
    /// </summary>
    public TimeSpan Timeout => this is Install or InstallCatalog
        ? System.TimeSpan.FromSeconds(120)
        : System.TimeSpan.FromSeconds(60);

    public sealed record Toggle(string Key, bool Enable) : PluginAction;

    public sealed record Update(string Name, bool Accept, bool Force = false) : PluginAction;

    public sealed record Remove(string Name) : PluginAction;

    /// <summary>
    /// Install a plugin from a repository identifier. <c>Ref</c> empty means
    /// the default branch.
    /// </summary>
    public sealed record Install(string Identifier, bool Force, bool Enable, string Ref) : PluginAction;

    /// <summary>
    /// Install a plugin by its catalog name.
    /// </summary>
    public sealed record InstallCatalog(string Name, bool Enable) : PluginAction;

    /// <summary>
    /// Settings write: a key and the values to store under it.
    /// </summary>
    public sealed record Settings(string Key, System.Text.Json.Nodes.JsonObject Values) : PluginAction;
}
