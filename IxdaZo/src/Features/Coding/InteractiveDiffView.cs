/*
 * Shows a file's unified patch as rows and keeps draft review comments in a shared
 * DiffCommentStore. Render parses the patch hunk by hunk and tracks old and new line counters so
 * each row gets its numbers and an anchor (side and line). Clicking an anchored row opens a flyout
 * that adds a comment to the store. Every store change fires Changed, which reruns Render and
 * rebuilds all rows and comment cards from scratch.
 */
using System.Text.RegularExpressions;
using Taltedex.Core.Coding;
using IxdaZo.Features.Kanban;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.Coding;

/// <summary>A changed file's diff, line by line with the old and new line numbers, where a click on
/// a line drafts a review comment on it. Draft comments show under their lines and can be resolved
/// or deleted; with a send handler, the open comments go to the bot as one review message.</summary>
public sealed class InteractiveDiffView : UserControl
{
    /// <summary>
    /// Captures the old and new start lines of a hunk header; the line counts after the commas are
    /// optional and ignored.
    /// </summary>
    private static readonly Regex Hunk = new(@"^@@ -(\d+)(?:,\d+)? \+(\d+)(?:,\d+)? @@");

    private readonly SessionPRFile _file;
    private readonly DiffCommentStore _comments;
    private readonly string? _prLabel;
    private readonly Action<string>? _onSendReview;
    private readonly StackPanel _lines = new() { Spacing = 0, Padding = new Thickness(0, 4, 0, 12) };

    public InteractiveDiffView(SessionPRFile file, DiffCommentStore comments, string? prLabel, Action<string>? onSendReview)
    {
        _file = file;
        _comments = comments;
        _prLabel = prLabel;
        _onSendReview = onSendReview;
        Content = _lines;
        AutomationProperties.SetAutomationId(this, "coding.diff");
        // Adding, resolving or deleting a comment redraws the whole view through this handler;
        // unsubscribing on Unloaded stops redraws of a view that is no longer shown.
        _comments.Changed += Render;
        Unloaded += (_, _) => _comments.Changed -= Render;
        Render();
    }

    private void Render()
    {
        _lines.Children.Clear();
        if (string.IsNullOrEmpty(_file.Patch))
        {
            _lines.Children.Add(PageKit.Text(_file.Binary ? "Binary file; no diff to show." : "No diff came with this file.",
                13, color: PageKit.Secondary));
            return;
        }
        // Rows before the first hunk header get numbers counted from zero.
        int oldLine = 0, newLine = 0;
        // CRLF is folded to LF first so a trailing carriage return doesn't stay in the row text.
        foreach (var raw in _file.Patch.Replace("\r\n", "\n").Split('\n'))
        {
            if (Hunk.Match(raw) is { Success: true } m)
            {
                // For "@@ -10,3 +12,4 @@" the counters become 10 and 12, the numbers of the next
                // rows on each side.
                oldLine = int.Parse(m.Groups[1].Value);
                newLine = int.Parse(m.Groups[2].Value);
                _lines.Children.Add(Line(raw, null, null, PageKit.Secondary, null));
                continue;
            }
            // Added rows are anchored on the new side and removed rows on the old side, and each
            // advances only its own counter. A "\" marker row gets no number and no anchor. A
            // context row advances both counters but is anchored on the new side.
            if (raw.StartsWith('+'))
                _lines.Children.Add(Line(raw, null, newLine, PageKit.Success, (DiffLineSide.New, newLine++)));
            else if (raw.StartsWith('-'))
                _lines.Children.Add(Line(raw, oldLine, null, PageKit.Critical, (DiffLineSide.Old, oldLine++)));
            else if (raw.StartsWith('\\'))
                _lines.Children.Add(Line(raw, null, null, PageKit.Tertiary, null));
            else
                _lines.Children.Add(Line(raw, oldLine++, newLine, null, (DiffLineSide.New, newLine++)));
        }
        // The button appears only when a send handler was given and this file has at least one
        // unresolved comment.
        if (_onSendReview is { } send && _comments.ForFile(_file.Path).Any(c => !c.Resolved))
        {
            var button = PageKit.Push("Send Review to Bot", () => send(_comments.FormatReviewMessage(_prLabel)), accent: true);
            button.Margin = new Thickness(8, 12, 8, 0);
            _lines.Children.Add(button);
        }
    }

    /// <summary>
    /// Three columns: old number, new number and the monospaced text. Rows with an anchor are
    /// wrapped in a stack so their comment cards sit directly under them.
    /// </summary>
    private FrameworkElement Line(string text, int? oldNumber, int? newNumber, Brush? ink, (DiffLineSide Side, int Number)? anchor)
    {
        var grid = new Grid { ColumnSpacing = 8, Padding = new Thickness(6, 1, 6, 1) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(Number(oldNumber, 0));
        grid.Children.Add(Number(newNumber, 1));
        var body = new TextBlock { Text = text, FontFamily = new FontFamily("Consolas"), FontSize = 12, IsTextSelectionEnabled = true };
        if (ink != null) body.Foreground = ink;
        Grid.SetColumn(body, 2);
        grid.Children.Add(body);
        // Rows without an anchor return the bare grid and get no tap handler, so they can't be
        // commented on.
        if (anchor is not { } at) return grid;

        var stack = new StackPanel();
        stack.Children.Add(grid);
        foreach (var comment in _comments.ForLine(_file.Path, at.Side, at.Number))
            stack.Children.Add(CommentCard(comment));
        // A click on the line drafts a comment on it.
        grid.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        // The transparent brush set just above makes the whole row, gaps included, hit-testable
        // for Tapped.
        grid.Tapped += (_, _) => AskComment(grid, at.Side, at.Number);
        return stack;
    }

    private static TextBlock Number(int? n, int column)
    {
        // A null number shows as an empty cell, which leaves that column blank for hunk headers
        // and for one side of added or removed rows.
        var t = new TextBlock { Text = n?.ToString() ?? "", FontSize = 11, Foreground = PageKit.Tertiary,
            TextAlignment = TextAlignment.Right, FontFamily = new FontFamily("Consolas") };
        Grid.SetColumn(t, column);
        return t;
    }

    private void AskComment(FrameworkElement target, DiffLineSide side, int number)
    {
        var box = new TextBox { PlaceholderText = "Comment on line " + number, AcceptsReturn = true, Width = 320, MinHeight = 64 };
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(box);
        var flyout = new Flyout { Content = panel };
        panel.Children.Add(PageKit.Push("Add Comment", () =>
        {
            // Adding raises Changed, so the new comment appears through a full Render; the flyout
            // is then closed by hand.
            _comments.Add(_file.Path, side, number, box.Text);
            flyout.Hide();
        }, accent: true));
        flyout.ShowAt(target);
    }

    private FrameworkElement CommentCard(DiffComment comment)
    {
        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(PageKit.Text(comment.Body, 12, wrap: true, color: comment.Resolved ? PageKit.Tertiary : null));
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The label and the action both follow the current state, so the same button resolves an
        // open comment and reopens a resolved one.
        actions.Children.Add(PageKit.Quiet(comment.Resolved ? "Reopen" : "Resolve", () => _comments.SetResolved(comment.Id, !comment.Resolved)));
        actions.Children.Add(PageKit.Quiet("Delete", () => _comments.Delete(comment.Id)));
        stack.Children.Add(actions);
        var card = PageKit.Card(stack, 8);
        card.Margin = new Thickness(88, 2, 8, 4);
        return card;
    }
}
