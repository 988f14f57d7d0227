/*
 * Builds an image attachment description from a tool call's arguments and JSON result, and derives
 * display values from it. From reads the aspect hint from the arguments. It then reads the result,
 * which may be an object or a string holding JSON, and returns null when success is false or no
 * image source is present. A null result yields a source-less placeholder only while running.
 * Ratio, Frame and Name are computed from the stored fields.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Attachments;

/// <summary>
/// Image attachment read from a tool result. A value without a Source marks a generation
/// that is still running and has no displayable asset yet.
/// </summary>
public sealed record GeneratedImageInfo(
    string? Source,
    int? PixelWidth,
    int? PixelHeight,
    GeneratedImageInfo.AspectHint Aspect,
    bool Success,
    IReadOnlySet<string> Echoes)
{
    /// <summary>
    /// Real pixel sizes win when both are positive: 1024x768 gives about 1.333. Without them,
    /// Landscape and unknown hints give 16/9.
    /// </summary>
    public double Ratio => PixelWidth is > 0 and var w && PixelHeight is > 0 and var h
        ? (double)w / h
        : Aspect switch
        {
            AspectHint.Square => 1.0,
            AspectHint.Portrait => 9.0 / 16.0,
            _ => 16.0 / 9.0
        };

    public string Name
    {
        get
        {
            if (Source is null) return "Image";
            // Only http and https URLs use their last path segment, unescaped. Other sources go
            // through the path helper, whose "Photo" result becomes "Image".
            if (Uri.TryCreate(Source, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https")
            {
                var segment = uri.Segments.LastOrDefault()?.Trim('/');
                return string.IsNullOrEmpty(segment) ? "Image" : Uri.UnescapeDataString(segment);
            }
            var name = MediaKinds.NameOfPath(Source, true);
            return name == "Photo" ? "Image" : name;
        }
    }

    /// <summary>
    /// Example: column 500 with Portrait ratio 0.5625 gives width 320 and height 568.9. That
    /// exceeds 400, so height becomes 400 and width 225.
    /// </summary>
    public (double Width, double Height) Frame(double column)
    {
        var width = Math.Min(column, 320);
        var height = width / Ratio;
        if (height > 400)
        {
            height = 400;
            width = 400 * Ratio;
        }
        return (width, height);
    }

    public enum AspectHint { Landscape, Square, Portrait }

    public static GeneratedImageInfo? From(JsonNode args, JsonNode? result, bool running)
    {
        // The arguments may arrive as a JSON string. The aspect_ratio match ignores case, and a
        // missing value gives Landscape.
        var hint = ((J.Str(args is JsonValue v && v.TryGetValue<string>(out var s) ? J.Parse(s) : args, "aspect_ratio") ?? "").ToLowerInvariant()) switch
        {
            "square" => AspectHint.Square,
            "portrait" => AspectHint.Portrait,
            _ => AspectHint.Landscape
        };

        if (result is null) return running ? new GeneratedImageInfo(null, null, null, hint, true, new HashSet<string>()) : null;

        var obj = AsObject(result);
        if (obj is null || J.Bool(obj, "success") == false) return null;

        // host_image is preferred over image, and whitespace is trimmed.
        var source = (J.Str(obj, "host_image") ?? J.Str(obj, "image"))?.Trim();
        if (string.IsNullOrEmpty(source)) return null;

        int? pw = null, ph = null;
        var pixelSize = J.Str(obj, "pixel_size");
        if (pixelSize is not null)
        {
            // "1024X768" parses to 1024 by 768. "1024x" yields a zero part and is ignored.
            var parts = pixelSize.ToLowerInvariant().Split('x')
                .Select(p => int.TryParse(p.Trim(), out var i) ? i : 0).ToArray();
            if (parts.Length == 2 && parts[0] > 0 && parts[1] > 0)
            {
                pw = parts[0];
                ph = parts[1];
            }
        }
        return new GeneratedImageInfo(source, pw, ph, hint, true, EchoesOf(obj));
    }

    public static IReadOnlySet<string> EchoesOf(JsonNode? result)
    {
        var obj = AsObject(result);
        if (obj is null) return new HashSet<string>();
        return new[] { "host_image", "image", "agent_visible_image" }
            .Select(k => J.Str(obj, k))
            .Where(s => !string.IsNullOrEmpty(s))
            .Select(s => s!)
            .ToHashSet();
    }

    /// <summary>
    /// Only a JsonObject, or a string value that parses to one, is accepted.
    /// </summary>
    private static JsonObject? AsObject(JsonNode? n)
    {
        if (n is not JsonObject o)
        {
            if (n is not JsonValue val || !val.TryGetValue<string>(out var s)) return null;
            o = J.Parse(s) as JsonObject;
        }
        return o;
    }
}
