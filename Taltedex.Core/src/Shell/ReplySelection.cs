namespace Taltedex.Core.Shell;

/// The on-thread reply's plain shape, checked once so the Windows coordinator
/// and the macOS one cannot drift - the rule and its wording live here, not in either
/// UI. Every child is local and no password; besides the `Dismiss notification`
/// and `More options` header buttons nothing is interactive, images and panes
/// carry no name, and the texts are the title once and the body once.
public static class ReplySelection
{
    /// Whether the on-screen children are the one group, plain.
    public static bool Plain(IEnumerable<ReplyChild> children, string title, string body) {
        // A title counts once and a body once. An empty list, a repeated title, or a missing body
        // or title all end false.
        int titles = 0, bodies = 0;
        foreach (var child in children) {
            if (!child.Local || child.Password) return false;
            // A header button passes only if role, id and name all match one of the two. A partial
            // match falls through to the interactive check.
            if (child is { Role: "Button", Id: "DismissButton", Name: "Dismiss notification" }
                or { Role: "Button", Id: "MoreButton", Name: "More options" }) continue;
            if (child.Interactive) return false;
            // Only unnamed images and panes are skipped. A named one reaches the Text check and
            // fails.
            if (child.Role is "Image" or "Pane" && child.Name.Length == 0) continue;
            if (child.Role != "Text") return false;
            // If title and body are equal, each match counts as a title only, so bodies stays 0
            // and the shape fails.
            if (child.Name == title) titles++;
            else if (child.Name == body) bodies++;
            else return false;
        }
        return titles == 1 && bodies == 1;
    }

    /// One seated reply and its row: the group, then the unique body text,
    /// then that text's list item - checked plain and named for its reply,
    /// so stacked history rows and a wrapper never pass for the row to click.
    public static T Select<T>(IReplyView<T> view, DesktopProof proof, ReplyPhase phase) where T : class {
        var groups = view.AppGroups();
        if (groups.Count != 1) throw new ReplyGap("missing or ambiguous test-app group");
        var group = groups[0];
        var body = proof.Body(phase);
        var texts = view.ExactBodyTexts(group, body);
        if (texts.Count != 1) throw new ReplyGap("missing or ambiguous fixture reply");
        var row = view.ListItemContaining(texts[0], group);
        // A body text that sits in no list item, or in a row that isn't plain, is reported the
        // same way as a non-plain row.
        if (row is null || !view.IsPlainRow(row, "Sam", body))
            throw new ReplyGap("not a unique plain notification body");
        return row;
    }
}
