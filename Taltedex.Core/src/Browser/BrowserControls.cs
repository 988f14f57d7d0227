namespace Taltedex.Core.Browser;

public static class BrowserControls
{
    /// <summary>Parses a raw control value, or null when it is unknown.</summary>
    public static BrowserControl? Parse(string raw) => raw switch
    {
        "bot" => BrowserControl.Bot,
        "waiting" => BrowserControl.Waiting,
        "person" => BrowserControl.Person,
        _ => null,
    };

    /// <summary>
    /// Any value other than Waiting or Person, Bot included, is written as "bot".
    /// </summary>
    public static string Raw(this BrowserControl control) => control switch
    {
        BrowserControl.Waiting => "waiting",
        BrowserControl.Person => "person",
        _ => "bot",
    };
}
