/*
 * Maps a pull-request target repository between this record and a JSON object with snake_case
 * keys, filling in "main" as the default main branch.
 */
namespace Taltedex.Core.Coding;

using System.Text.Json.Nodes;

/// <summary>
/// A repository that a session's pull requests target.
/// </summary>
public sealed record SessionPRRepo(
    string Project,
    string Path,
    string Main = "main",
    string? PublicRepo = null,
    bool Mirror = false)
{
    public static SessionPRRepo? From(JsonNode? node)
    {
        // Any non-object node, null included, yields null.
        if (node is not JsonObject) return null;
        var project = J.Text(node, "project");
        var path = J.Text(node, "path");
        // Without both project and path there is no usable record, so null is returned rather than
        // a partial one.
        if (project is null || path is null) return null;
        return new SessionPRRepo(project, path, J.Text(node, "main") ?? "main",
            J.Text(node, "public_repo"), J.Bool(node, "mirror") == true);
    }

    public JsonObject Wire()
    {
        // Blank Main is written as "main", and any other value is trimmed.
        var o = new JsonObject
        {
            ["project"] = Project,
            ["path"] = Path,
            ["main"] = string.IsNullOrWhiteSpace(Main) ? "main" : Main.Trim(),
            ["mirror"] = Mirror,
        };
        // The public_repo key is omitted when blank, while mirror is always written.
        if (!string.IsNullOrWhiteSpace(PublicRepo)) o["public_repo"] = PublicRepo.Trim();
        return o;
    }
}
