/*
 * Extracts ref_text from a JSON answer and returns it untrimmed. It throws an Installer failure
 * carrying the answer's message unless attached is true and the trimmed text is non-empty.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Screen;

public static class ScreenSetupAttach
{
    public static string RefText(JsonNode? answer)
    {
        var t = ScreenJson.Str(answer, "ref_text");
        var text = t?.Trim() ?? "";
        if (ScreenJson.Bool(answer, "attached") != true || text.Length == 0)
            throw new ScreenSetupError(ScreenSetupFailure.Installer, ScreenJson.Str(answer, "message"));
        return t ?? text;
    }
}
