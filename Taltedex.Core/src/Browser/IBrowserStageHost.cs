namespace Taltedex.Core.Browser;

/// <summary>What the stage's touches and keys reach: the viewer that owns it.</summary>
public interface IBrowserStageHost
{
    /// <summary>True while this viewer is the one in control of the page.</summary>
    bool StageHasControl { get; }

    void StageSend(BrowserInput input);

    /// <summary>A tap is about to land on the page.</summary>
    void StageWillTap();

    /// <summary>The stage's aspect or zoom just changed.</summary>
    void StageZoomed();

    /// <summary>A tap on the page while only watching.</summary>
    void StageWatchTap();
}
