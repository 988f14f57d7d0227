namespace Taltedex.Core.Screen;

/// <summary>The device screen's control bar under the picture.</summary>
public sealed record ScreenBarModel
{
    public string Caption { get; init; } = "";
    public bool Held { get; init; }
    public string? Take { get; init; }
    /// <summary>
    /// Defaults to true, unlike the other flags here, which default to false.
    /// </summary>
    public bool TakeEnabled { get; init; } = true;

    /// <summary>False unless the handback is offered.</summary>
    public bool Give { get; init; }

    /// <summary>Puts a held device back before its lease runs out.</summary>
    public bool Force { get; init; }

    public ScreenSession.Busy? Busy { get; init; }
    public bool Fit { get; init; }

    /// <summary>A status row's keyboard - the meta keys and the typing row.</summary>
    public bool Keyboard { get; init; }

    /// <summary>Whether typing is offered.</summary>
    public bool Typing { get; init; }

    public bool Mac { get; init; }
    /// <summary>
    /// Each instance gets its own empty set. Record equality compares the set by reference, not by
    /// its contents.
    /// </summary>
    public IReadOnlySet<ScreenKeys.Modifier> Armed { get; init; } =
        new HashSet<ScreenKeys.Modifier>();
}

/// <summary>A screen control as the user sees it: a label and its element id.</summary>
public sealed record ScreenPill(string Text, string Id, bool Shown);
