using Taltedex.Core;
using Taltedex.Core.Shell;
using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Shell;

/// <summary>
/// What the page cards walk checks: the chat it opens, the cards drawn for one page, the picture a card
/// draws and the card’s menu. Each check returns what went wrong, or null when all holds.
/// </summary>
public static class PageCardsWalkProof
{
    public const string Bot = "deploys";
    public const string Session = "s-page-cards";
    public const string Title = "The release page";
    public const string PagePath = "/home/taltedex/site/index.html";
    /// <summary>
    /// The last segment of PagePath, the name the expected card faces are built from.
    /// </summary>
    public const string PageName = "index.html";

    /// <summary>
    /// How long the wait for a picture of a page card is allowed to run.
    /// </summary>
    public static readonly TimeSpan PictureWait = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The two cards drawn for the page: both show it, the earlier one folded to the folded height and
    /// the newest full, each reading the face <see cref="PageCards"/> gives it, and neither showing a pin.
    /// </summary>
    public static string? Cards(IReadOnlyList<Card> cards, double fullHeight, double foldedHeight)
    {
        if (cards.Count != 2)
        {
            return $"{cards.Count} page cards are drawn, not 2";
        }

        // The cards are expected in drawn order, so index 0 is the earlier card and index 1 the
        // newest.
        var (earlier, newest) = (cards[0], cards[1]);
        // The page is checked before folding and height, so a card for another page is reported as
        // that rather than as a wrong shape.
        if (cards.Any(c => c.Path != PagePath))
        {
            return $"a card shows {cards.First(c => c.Path != PagePath).Path}, not {PagePath}";
        }

        if (!earlier.Folded)
        {
            return "the earlier card isn't folded though the page is handed over again below";
        }

        if (newest.Folded)
        {
            return "the newest card is folded";
        }

        // Heights may differ by up to 0.5 to allow for rounding. With foldedHeight 120, 119.6
        // passes and 119.4 fails.
        if (Math.Abs(earlier.Height - foldedHeight) > 0.5)
        {
            return $"the folded card is {earlier.Height} tall, not {foldedHeight}";
        }

        if (Math.Abs(newest.Height - fullHeight) > 0.5)
        {
            return $"the card is {newest.Height} tall, not {fullHeight}";
        }

        // The two expected faces differ only in the third argument, matching the earlier card
        // folded and the newest not.
        var folded = PageCards.Face(PageName, null, true, false, false);
        var unfolded = PageCards.Face(PageName, null, false, false, false);
        if (earlier.Name != folded.Name || earlier.Hint != folded.Hint)
        {
            return $"the folded card reads {earlier.Name} / {earlier.Hint}";
        }

        if (newest.Name != unfolded.Name || newest.Hint != unfolded.Hint)
        {
            return $"the card reads {newest.Name} / {newest.Hint}";
        }

        // The pin is checked last, so any shape or face fault is reported first.
        return cards.Any(c => c.Pinned) ? "a card shows a pin before anything was pinned" : null;
    }

    /// <summary>
    /// A card’s picture: it arrived within <see cref="PictureWait"/>, is at least 8 pixels each way and
    /// more than one colour, and the card kept the full height it had before the picture came.
    /// </summary>
    public static string? Pictured(PagePixels? picture, TimeSpan took, double heightBefore, double heightAfter,
        double fullHeight)
    {
        // A null picture means the wait ran out, so it is reported before the time is compared.
        if (picture is null)
        {
            return $"no picture of the page arrived in {PictureWait.TotalSeconds:0} s";
        }

        // A time exactly equal to PictureWait passes.
        if (took > PictureWait)
        {
            return $"the picture took {took.TotalSeconds:0.0} s, over {PictureWait.TotalSeconds:0} s";
        }

        if (picture.Width < 8 || picture.Height < 8)
        {
            return $"the picture is {picture.Width}×{picture.Height} pixels";
        }

        // Fewer than 2 colours fails.
        if (picture.Colours(64) < 2)
        {
            return "the picture is one colour: a blank page, not the page drawn";
        }

        // The before height is tied to the full height first, so the after comparison measures
        // change from a known-good height.
        if (Math.Abs(heightBefore - fullHeight) > 0.5)
        {
            return $"the card was {heightBefore} tall before its picture, not {fullHeight}";
        }

        return Math.Abs(heightAfter - heightBefore) > 0.5
            ? $"the card went from {heightBefore} to {heightAfter} tall when its picture came"
            : null;
    }

    /// <summary>
    /// A card’s menu titles against the items <see cref="PageCards"/> builds for a card pinned or not.
    /// </summary>
    public static string? MenuReads(IReadOnlyList<string> titles, bool pinned)
    {
        // The comparison keeps order, so the same titles in another order fail.
        var expected = PageCards.Menu(true, pinned).Select(i => i.Title).ToList();
        return titles.SequenceEqual(expected) ? null
            : $"the page card's menu reads {string.Join(", ", titles)}, not {string.Join(", ", expected)}";
    }

    public sealed record Card(string Path, bool Folded, double Height, string Name, string Hint, bool Pinned);
}
