/*
 * Builds what a chat's info panel shows: a display name that falls back to a fixed label for blank
 * titles, a short label for each gateway connection state, and the panel content built from the
 * listed row or from one made from the stored id.
 */
namespace Taltedex.Core.Sessions;

public static class ChatInfoPanel {
    public const string EmptyTitle = "No Info";

    public const string EmptyHint = "This chat has nothing to show yet.";

    public const string Untitled = "This chat";

    public static string Name(string title) {
        return !string.IsNullOrWhiteSpace(title) ? title.Trim() : Untitled;
    }

    public static string GatewayNote(Rpc.ConnectionState state) {
        return state switch {
            Rpc.ConnectionState.Open => "Connected",
            Rpc.ConnectionState.Offline => "Offline",
            Rpc.ConnectionState.SignedOut => "Signed Out",
            _ => "Connecting…"
        };
    }

    public static ChatInfoPanelContent? Content(string title, string profile, SidebarSessionRow? listed,
        string storedId, string? profileModel, string botName, string gatewayHost, string gatewayState) {
        var row = listed ?? new SidebarSessionRow { Id = storedId.Trim(), Profile = profile };
        // A blank model is filled from the profile's trimmed model when that has text, and
        // otherwise set to null, so a whitespace model never reaches the rows.
        if (string.IsNullOrWhiteSpace(row.Model) && !string.IsNullOrWhiteSpace(profileModel)) row = row with { Model = profileModel.Trim() };
        else if (string.IsNullOrWhiteSpace(row.Model)) row = row with { Model = null };
        var rows = ChatInfoRows.Rows(row, botName, gatewayHost, gatewayState);
        // No rows gives null rather than an empty panel.
        if (rows.Count == 0) return null;
        return new ChatInfoPanelContent(Name(title), profile, rows, ChatInfoRows.CopyText(rows, profile));
    }
}
