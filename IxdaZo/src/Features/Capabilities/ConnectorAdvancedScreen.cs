/*
 * A connector's advanced page: its entry as the gateway stores it (secrets masked), what the
 * server wrote to the log since it last started, and removing it. The entry and the removal belong
 * to the connector screen underneath; this page only shows them.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Taltedex.Core.Capabilities;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Capabilities;

internal sealed class ConnectorAdvancedScreen(ConnectorScreen connector) : Screen
{
    /// <summary>The log the gateway writes its connectors' output to.</summary>
    private const string LogFile = "mcp-stderr";

    private List<string>? _log;
    private string? _logError;
    private bool _reading, _removing;

    public override string Title => "Advanced";

    public override IEnumerable<MenuFlyoutItemBase> Menu()
    {
        yield return Kit.Item("Refresh Logs", Kit.Refresh, () => _ = ReadLog());
    }

    public override async void Shown()
    {
        if (_log is null && _logError is null) await ReadLog();
    }

    public override Task RefreshAsync() => ReadLog();

    /// <summary>The log since this connector last started, cut and masked for the screen.</summary>
    private async Task ReadLog()
    {
        if (connector.Model.Api is not { } api || _reading) return;
        _reading = true;
        Render();
        try
        {
            var lines = await api.LogsAsync(LogFile, 2000, null, connector.Profile);
            _log = ConnectorLogs.Clean(ConnectorLogs.Section(lines, connector.Name) ?? []);
            _logError = null;
        }
        catch (Exception error)
        {
            _logError = McpEntryMask.Phone.Text(CapabilitiesWords.Detail(error));
        }
        _reading = false;
        Render();
    }

    private static string Json(JsonNode entry) => entry.ToJsonString(new JsonSerializerOptions { WriteIndented = true });

    private static UIElement Mono(string text) => Kit.Pad(Kit.Text(text, 12, selectable: true).Also(t =>
        t.FontFamily = Kit.Res<Microsoft.UI.Xaml.Media.FontFamily>("CodeFont")), 12);

    public override void Build(StackPanel page)
    {
        // A save that lost the entry leaves its old text here, so it can be added again by hand.
        if (connector.LostEntry is { } lost)
            page.Children.Add(Kit.Section("Configuration Before the Save", [Mono(McpEntryMask.Phone.Text(Json(lost)))],
                headerExtra: Kit.Link("Copy", () => Kit.Copy(Json(lost)))));
        else if (connector.Entry is { } entry)
            page.Children.Add(Kit.Section("Configuration", [Mono(McpEntryMask.Phone.Text(Json(entry)))]));
        else if (connector.IsPlugin)
            page.Children.Add(Kit.Section("Configuration", [Kit.Plain("This connector comes with a plugin, which keeps its configuration.")]));

        UIElement log = _reading && _log is null ? Kit.Busy("Reading the log…")
            : _logError is { } error ? Kit.Plain("Couldn’t read the log. " + error)
            : _log is not { Count: > 0 } lines ? Kit.Plain("Nothing written since it last started.")
            : Mono(string.Join("\n", lines));
        page.Children.Add(Kit.Section("Logs", [log]));

        if (!connector.IsPlugin && !connector.Model.ReadOnly)
            page.Children.Add(Kit.Section(null,
                [Kit.Row(_removing ? "Removing…" : "Remove " + connector.Name, click: _removing ? null : Remove, tint: Kit.Critical)]));
    }

    private async void Remove()
    {
        if (!await Kit.Confirm(Root, "Remove " + connector.Name + "?",
                $"{connector.Model.BotName} will no longer have its tools.", "Remove", destructive: true)) return;
        _removing = true;
        Render();
        var removed = await connector.Remove();
        _removing = false;
        if (removed && Host.Top == this) Pop();
        else Render();
    }
}
