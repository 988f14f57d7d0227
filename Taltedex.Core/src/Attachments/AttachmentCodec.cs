/*
 * Converts chat parts to compact JSON strings and back, for two cases: file attachments that have
 * a Cacheable file, and generated images. Encode picks the case by the part's type, and Decode
 * picks it by the kind string, AttachmentKindName or GeneratedKindName. Optional fields are
 * written only when they have a value, and read back as null when absent. Anything it cannot
 * represent yields null instead of an exception.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Taltedex.Core.Model;

namespace Taltedex.Core.Attachments;

public static class AttachmentCodec
{
    public const string AttachmentKindName = "attachment";
    public const string GeneratedKindName = "generated-image";

    /// <summary>
    /// Returns null for any other part type, and for an attachment part whose Attachment or
    /// Cacheable is null.
    /// </summary>
    public static string? Encode(ChatPart part)
    {
        switch (part)
        {
            case AttachmentPart { Attachment: { Cacheable: { } file } attachment }:
            {
                var props = new JsonObject
                {
                    ["kind"] = file.Kind.ToString(),
                    ["name"] = file.Name,
                };
                // Exactly one source key is written. Decode tries them in the order path, inline,
                // url, tooLarge.
                switch (file.Source)
                {
                    case AttachmentSource.Gateway source: props["path"] = source.Path; break;
                    case AttachmentSource.Inline inline: props["inline"] = inline.MediaKey; break;
                    // AbsoluteUri is used because Decode accepts only an absolute URL.
                    case AttachmentSource.Remote remote: props["url"] = remote.Url.AbsoluteUri; break;
                    case AttachmentSource.TooLarge: props["tooLarge"] = true; break;
                    // A source type not listed here drops the whole part, since no source key
                    // could be written.
                    default: return null;
                }
                // For example, width 640, height 480 and no byte size gives keys kind, name,
                // source key, w and h, with no bytes key.
                if (file.PixelWidth is { } width) props["w"] = width;
                if (file.PixelHeight is { } height) props["h"] = height;
                if (file.ByteSize is { } bytes) props["bytes"] = bytes;
                return props.ToJsonString();
            }

            // Matches only when Image is non-null. Width and height are optional here too.
            case GeneratedImagePart { Image: { } image } gen:
            {
                var props = new JsonObject
                {
                    ["id"] = gen.ToolId,
                    ["source"] = image.Source,
                    ["aspect"] = image.Aspect.ToString(),
                };
                if (image.PixelWidth is { } width) props["w"] = width;
                if (image.PixelHeight is { } height) props["h"] = height;
                return props.ToJsonString();
            }

            default:
                return null;
        }
    }

    /// <summary>
    /// Returns null when text is null or the J.Parse result is not a JsonObject, so the kind is
    /// never examined then.
    /// </summary>
    public static ChatPart? Decode(string kind, string? text)
    {
        if (text == null || J.Parse(text) is not JsonObject props) return null;
        switch (kind)
        {
            case AttachmentKindName:
            {
                // An attachment needs a kind that matches an AttachmentKind name and one
                // recognised source key. Otherwise the part is dropped.
                if (!Enum.TryParse<AttachmentKind>(J.Str(props, "kind"), out var file)) return null;
                AttachmentSource source;
                if (J.Str(props, "path") is { } path) source = new AttachmentSource.Gateway(path);
                else if (J.Str(props, "inline") is { } inline) source = new AttachmentSource.Inline(inline);
                else if (J.Str(props, "url") is { } url && Uri.TryCreate(url, UriKind.Absolute, out var uri)) source = new AttachmentSource.Remote(uri);
                else if (J.Bool(props, "tooLarge") is true) source = new AttachmentSource.TooLarge();
                else return null;
                // A missing name becomes "File". Missing w, h or bytes stay null.
                var message = new MessageAttachment(
                    Kind: file,
                    Source: source,
                    Name: J.Str(props, "name") ?? "File",
                    PixelWidth: J.Int(props, "w") is { } width ? (int?)width : null,
                    PixelHeight: J.Int(props, "h") is { } height ? (int?)height : null,
                    ByteSize: J.Int(props, "bytes"));
                return new AttachmentPart(message);
            }

            case GeneratedKindName:
            {
                // The TryParse result is ignored, so a missing or unknown aspect leaves the enum's
                // default value. A missing id becomes an empty string.
                Enum.TryParse<GeneratedImageInfo.AspectHint>(J.Str(props, "aspect"), out var aspect);
                return new GeneratedImagePart(
                    ToolId: J.Str(props, "id") ?? "",
                    Image: new GeneratedImageInfo(
                        Source: J.Str(props, "source"),
                        PixelWidth: J.Int(props, "w") is { } width ? (int?)width : null,
                        PixelHeight: J.Int(props, "h") is { } height ? (int?)height : null,
                        Aspect: aspect,
                        true,
                        new HashSet<string>()));
            }

            default:
                return null;
        }
    }
}
