namespace Taltedex.Core.Settings;

/// <summary>Wire names and titles for the message bubble styles; unknown styles read as Solid.</summary>
public static class BubbleStyles
{
    /// <summary>
    /// Enum values outside the four named styles map to "solid", matching Parse's fallback
    /// behaviour.
    /// </summary>
    public static string Raw(this BubbleStyle s) => s switch
    {
        BubbleStyle.Glass => "glass",
        BubbleStyle.Tinted => "tinted",
        BubbleStyle.Card => "card",
        _ => "solid"
    };

    /// <summary>Wire/preference → style; unknown values are null (the caller keeps its effective style).</summary>
    public static BubbleStyle? Parse(string? raw) => raw switch
    {
        "solid" => BubbleStyle.Solid,
        "glass" => BubbleStyle.Glass,
        "tinted" => BubbleStyle.Tinted,
        "card" => BubbleStyle.Card,
        _ => null,
    };

    /// <summary>
    /// Titles use the same fallback to Solid as Raw, so a style's title and wire name always agree.
    /// </summary>
    public static string Title(this BubbleStyle s) => s switch
    {
        BubbleStyle.Glass => "Glass",
        BubbleStyle.Tinted => "Tinted",
        BubbleStyle.Card => "Card",
        _ => "Solid"
    };
}
