namespace Taltedex.Core.Insights;

/// <summary>How Taltedex was installed on a gateway, in the words the update sheet uses.</summary>
public static class TaltedexInstallWords
{
    /// <summary>
    /// The sentence for an install method (or a refusal's code) that keeps Taltedex from updating
    /// itself, or null for one this build has no words for, so the gateway's own message is used.
    /// </summary>
    public static string? Method(string? method) => method?.Trim().ToLowerInvariant() switch
    {
        "docker" or "container" => "Taltedex here runs in a Docker container",
        "pip" or "pipx" or "uv" => "Taltedex here was installed as a Python package",
        "brew" or "homebrew" => "Taltedex here was installed with Homebrew",
        "nix" => "Taltedex here was installed with Nix",
        "system" or "apt" or "package" => "Taltedex here was installed by the system’s package manager",
        "source" or "dev" or "editable" => "Taltedex here runs from a source checkout",
        "not_in_place" or "unsupported" => TaltedexUpdate.NotInPlace,
        _ => null,
    };
}
