namespace Taltedex.Core.Sessions;

/// <summary>One fact in a chat's info panel; Mono values are ids and paths.</summary>
public sealed record ChatInfoRow(string Label, string Value, bool Mono = false, string? Note = null);

/// <summary>The facts a chat's info panel lists, in display order, and their clipboard text.</summary>
public static class ChatInfoRows
{
    /// <summary>Bot, chat id, model, folder, branch and source where known, then the gateway
    /// with its connection state.</summary>
    public static List<ChatInfoRow> Rows(SidebarSessionRow row, string botName, string gatewayHost, string? gatewayState)
    {
        var rows = new List<ChatInfoRow>();
        if (!string.IsNullOrWhiteSpace(botName)) rows.Add(new("Bot", botName.Trim(), Note: row.Profile == botName.Trim() ? null : row.Profile));
        if (row.Id.Length > 0) rows.Add(new("Chat ID", row.Id, Mono: true));
        if (!string.IsNullOrWhiteSpace(row.Model)) rows.Add(new("Model", row.Model));
        if (!string.IsNullOrWhiteSpace(row.Cwd)) rows.Add(new("Folder", row.Cwd, Mono: true));
        if (!string.IsNullOrWhiteSpace(row.GitBranch)) rows.Add(new("Branch", row.GitBranch, Mono: true));
        if (!string.IsNullOrWhiteSpace(row.Source)) rows.Add(new("Source", row.Source));
        if (!string.IsNullOrWhiteSpace(gatewayHost)) rows.Add(new("Gateway", gatewayHost, Note: gatewayState));
        return rows;
    }

    /// <summary>The panel as text: the profile, then one "Label: Value (Note)" line a row.</summary>
    public static string CopyText(IReadOnlyList<ChatInfoRow> rows, string profile) =>
        string.Join("\n", new[] { "Profile: " + profile }.Concat(rows.Select(r =>
            r.Note is null ? $"{r.Label}: {r.Value}" : $"{r.Label}: {r.Value} ({r.Note})")));
}
