using System.Text.Json.Nodes;

namespace Taltedex.Core.Capabilities;

/// <summary>
/// One backend inside a tool category: the user picks one backend per category
/// (web search, image gen, TTS, browser, ...).
/// </summary>
public sealed record ToolProvider(
    string Name,
    string Badge,
    string Tag,
    bool IsActive,
    string Status,
    string PostSetup,
    IReadOnlyList<ToolEnvVar> EnvVars,
    string WebBackend,
    IReadOnlyList<string> Capabilities)
{
    /// <summary>The dashboard's reason words for a provider status. An unknown status
    /// reads null rather than leak a raw token into the UI.</summary>
    public string StatusWord => Status switch
    {
        "ready" => "Ready",
        "needs_keys" => "Needs keys",
        "needs_setup" => "Setup required",
        "needs_auth" => "Needs sign-in",
        _ => null,
    };
}

/// <summary>
/// One entry of ToolProvider.EnvVars. The record is positional, so reordering its parameters
/// changes the constructor every caller uses.
/// </summary>
public sealed record ToolEnvVar(string Key, string Prompt, string Url, string Placeholder, bool IsSet);
