using System.Text.Json.Serialization;

namespace Taltedex.Core.Screen;

/// <summary>The device screen's centre panel: the picture plus its title.</summary>
public sealed record ScreenPanelModel
{
    public bool Hidden { get; init; }

    public string Id { get; init; } = "";

    public bool Spinner { get; init; }

    public string? Title { get; init; }

    public string Body { get; init; } = "";
    public string? Footnote { get; init; }
    public string? Code { get; init; }
    public string? Primary { get; init; }
    /// <summary>
    /// Non-nullable, unlike Primary: defaults to empty, so there is an id string even when no
    /// primary label is set.
    /// </summary>
    public string PrimaryId { get; init; } = "";
    public string? Secondary { get; init; }
    /// <summary>
    /// Same as PrimaryId, for the Secondary label.
    /// </summary>
    public string SecondaryId { get; init; } = "";

    /// <summary>A device round-trip is actually outstanding behind the panel.</summary>
    public bool Working { get; init; }

    /// <summary>The pill and QR overlays sit over the picture area.</summary>
    public bool OverPicture { get; init; }
}
