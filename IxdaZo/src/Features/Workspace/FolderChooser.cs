using IxdaZo.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Taltedex.Core.Workspace;

namespace IxdaZo.Features.Workspace;

/// <summary>Choose Folder…: a dialog that walks the folders on the computer running Taltedex, from
/// a starting folder up to its parents and down into its subfolders, and answers the folder shown
/// when Choose is pressed; null when cancelled.</summary>
internal static class FolderChooser
{
    public static async Task<string?> ShowAsync(XamlRoot root, WorkspaceVisit visit, string start)
    {
        var current = start;
        var path = W.Text(current, 12, W.Secondary);
        path.FontFamily = W.Mono;
        var list = new ListView { Height = 320, SelectionMode = ListViewSelectionMode.None, IsItemClickEnabled = true };
        AutomationProperties.SetAutomationId(list, "workspace.chooser.list");
        var state = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch };
        var up = new Button { Content = W.Glyph("\uE74A", 14) };
        ToolTipService.SetToolTip(up, "Enclosing Folder");
        AutomationProperties.SetName(up, "Enclosing Folder");
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        head.Children.Add(up);
        head.Children.Add(path);
        var panel = new StackPanel { Spacing = 8, MinWidth = 420 };
        panel.Children.Add(head);
        panel.Children.Add(list);
        panel.Children.Add(state);
        CancellationTokenSource? read = null;

        async void Open(string folder)
        {
            read?.Cancel();
            var cts = read = new CancellationTokenSource();
            current = folder;
            path.Text = folder;
            up.IsEnabled = WorkspaceRoot.Parent(folder) is not null;
            list.Items.Clear();
            state.Content = W.Loading();
            var content = await WorkspaceListing.ReadAsync(visit, folder, isRoot: false, chooser: true, cts.Token);
            if (cts.IsCancellationRequested) return;
            state.Content = null;
            switch (content)
            {
                case ListingContent.Entries entries:
                    foreach (var entry in entries.Rows)
                    {
                        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Tag = entry.Path };
                        row.Children.Add(W.Glyph(W.Symbol("folder"), 15, W.Accent));
                        row.Children.Add(W.Text(entry.Name, 14));
                        AutomationProperties.SetName(row, entry.Name);
                        list.Items.Add(row);
                    }
                    if (entries.Rows.Count == 0) state.Content = W.Text("No folders inside.", 13, W.Secondary);
                    break;
                case ListingContent.State failed:
                    state.Content = W.State(failed.Glyph, failed.Words.Title, failed.Words.Body,
                        primary: failed.Retry ? ("Try Again", () => Open(current)) : null);
                    break;
            }
        }

        list.ItemClick += (_, e) => { if (e.ClickedItem is FrameworkElement { Tag: string folder }) Open(folder); };
        up.Click += (_, _) => { if (WorkspaceRoot.Parent(current) is { } parent) Open(parent); };
        var dialog = new ContentDialog
        {
            Title = "Choose Folder", Content = panel, XamlRoot = root,
            PrimaryButtonText = "Choose", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary,
        };
        Open(start);
        try { return await SafeDialog.ShowAsync(root, dialog) == ContentDialogResult.Primary ? current : null; }
        finally { read?.Cancel(); }
    }
}
