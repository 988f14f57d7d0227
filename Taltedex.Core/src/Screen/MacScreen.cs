using System.Text.Json.Nodes;

namespace Taltedex.Core.Screen;

/// <summary>
/// What the Mac screen plugin's health says about driving the Mac: whether control is set up,
/// whether input can go through now, and what blocks it on the Mac itself.
/// </summary>
public sealed record MacScreen(bool Control, bool InputReady, bool Locked, bool SecureInput)
{
    /// <summary>
    /// Null unless the health is an object. Only an explicit true counts for each check, and
    /// input is ready once control is enabled and Accessibility allows the helper's events.
    /// </summary>
    public static MacScreen? Parse(JsonNode? health)
    {
        if (health is not JsonObject) return null;
        var helper = health["helper"];
        var control = ScreenJson.Bool(health, "control") == true;
        var events = ScreenJson.Bool(helper?["tcc"], "events") == true;
        return new MacScreen(
            control,
            control && events,
            ScreenJson.Bool(helper, "locked") == true,
            ScreenJson.Bool(helper, "secure_input") == true);
    }
}
