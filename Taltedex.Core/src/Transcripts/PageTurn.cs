namespace Taltedex.Core.Transcripts;

/// What a card does about its picture when it starts and when a picture arrives.
public static class PageCardPictures
{
    /// <summary>
    /// A card still building with no picture waits. Otherwise it shows the cached picture or loads
    /// one.
    /// </summary>
    public static PageCardPictureStep Begin(bool building, bool hasPicture, bool cached)
        => building && !hasPicture ? PageCardPictureStep.Wait : cached ? PageCardPictureStep.ShowCached : PageCardPictureStep.Load;
    /// <summary>
    /// Late answers for cards that moved on are ignored. A failed answer keeps any picture already
    /// shown.
    /// </summary>
    public static PageCardArrival Arrived(bool stillWanted, bool got, bool hadPicture)
        => !stillWanted ? PageCardArrival.Ignore : !got ? hadPicture ? PageCardArrival.KeepOld : PageCardArrival.Failed : PageCardArrival.Show;
}

/// Whether the page-drawing queue was seen busy since it was last asked.
public sealed class PageTurnEdge
{
    /// <summary>
    /// Sticky: any busy sighting between two Ended calls counts.
    /// </summary>
    private bool _ran;

    /// `busy` is `PageSnapshots.IsBusy`.
    public void Saw(bool busy) { lock (_gate) _ran |= busy; }
    /// True once after the queue was seen busy, then false until it is seen busy again.
    public bool Ended() { lock (_gate) { bool e = _ran; _ran = false; return e; } }
    private readonly object _gate = new();
}
