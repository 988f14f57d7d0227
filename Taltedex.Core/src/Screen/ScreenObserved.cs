namespace Taltedex.Core.Screen;

// The desktop as the last wake observed it: the wire status plus what the
// single attached viewer is.
public sealed record ScreenObserved(
    ScreenStatus Status,
    string Ticket,
    string Path,
    ScreenViewer Viewer)
{
    public static ScreenObserved? Parse(System.Text.Json.Nodes.JsonNode? value)
    {
        // A non-object value makes this null, which rejects the whole observation.
        var status = ScreenStatus.Parse(value);
        // All or nothing: ticket and viewer_id must be non-empty, while path only has to be
        // present and may be empty.
        if (status is null
            || ScreenJson.Str(value, "ticket") is not { Length: > 0 } ticket
            || ScreenJson.Str(value, "path") is not { } path
            || ScreenJson.Str(value, "viewer_id") is not { Length: > 0 } viewer)
        {
            return null;
        }

        return new ScreenObserved(status, ticket, path, new ScreenViewer(viewer));
    }
}
