/*
 * Turns a waiting client's self-description into a record. It keeps the trimmed name and stores
 * blank optional fields as null, so DisplayLabel falls back to the name alone.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Composer;

/// <summary>
/// What a client that is waiting to be allowed to sign in told the server about itself: its name, version and kind.
/// </summary>
public sealed record PendingAdmissionClient(string Name, string? Version = null, string? Kind = null)
{
    /// <summary>The client's name, followed by its version when it gave one.</summary>
    public string DisplayLabel =>
        string.IsNullOrWhiteSpace(Version) ? Name : $"{Name} {Version}";

    /// <summary>
    /// Reads what a client said about itself. Anything that is not an object, or has no name, gives null.
    /// </summary>
    public static PendingAdmissionClient? Parse(JsonNode? json)
    {
        // Arrays, strings and numbers are rejected along with null.
        if (json is not JsonObject)
            return null;
        // A name that is only whitespace trims to empty and rejects the whole description.
        var name = J.Str(json, "name")?.Trim();
        if (string.IsNullOrEmpty(name))
            return null;
        // Blank version or kind becomes null rather than an empty string.
        var version = J.Str(json, "version")?.Trim();
        var kind = J.Str(json, "kind")?.Trim();
        return new PendingAdmissionClient(
            name,
            string.IsNullOrEmpty(version) ? null : version,
            string.IsNullOrEmpty(kind) ? null : kind
        );
    }
}
