using System.Text.RegularExpressions;
using Taltedex.Core.Groups;
using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Bots;

/// <summary>
/// The one-line preview a roster row shows under a bot's name: the last message as plain text,
/// with a leading bold word when it is a delivery from another bot, or the role line when there
/// is nothing to show.
/// </summary>
public static class RosterPreview
{
    /// <summary>A row's preview parts: an optional leading word, the text, and whether the text
    /// is only the stand-in for a missing message.</summary>
    public sealed record Parts(string? Prefix, string Text, bool IsFallback)
    {
        /// <summary>The parts as one line, for search.</summary>
        public string Line => Prefix is null ? Text : Prefix + " " + Text;
    }

    const string NoMessages = "No messages yet";
    static readonly Regex Image = new(@"!\[([^\]]*)\]\([^)]*\)");
    static readonly Regex Link = new(@"\[([^\]]+)\]\([^)]*\)");
    static readonly Regex Heading = new(@"^\s{0,3}#{1,6}\s+", RegexOptions.Multiline);
    static readonly Regex Bullet = new(@"^\s*(?:[-*+]|\d+[.)])\s+", RegexOptions.Multiline);
    static readonly Regex Fence = new(@"^\s*(?:```|~~~).*$", RegexOptions.Multiline);
    static readonly Regex Emphasis = new(@"(\*\*|~~|\*|`)(?=\S)(.+?)(?<=\S)\1|(?<!\w)(__|_)(?=\S)(.+?)(?<=\S)\3(?!\w)");
    static readonly Regex Spaces = new(@"\s+");

    /// <summary>Markdown markup taken out of a text: headings, list bullets, fences, emphasis,
    /// code ticks, links and images (their words stay). Quote marks at a line's start are left
    /// for the caller.</summary>
    public static string StripMarkdown(string text)
    {
        var s = Fence.Replace(text, "");
        s = Image.Replace(s, "$1");
        s = Link.Replace(s, "$1");
        s = Heading.Replace(s, "");
        s = Bullet.Replace(s, "");
        // Nested emphasis ("***x***") needs more than one pass.
        for (var i = 0; i < 3; i++)
        {
            var next = Emphasis.Replace(s, m => m.Groups[2].Success ? m.Groups[2].Value : m.Groups[4].Value);
            if (next == s) break;
            s = next;
        }
        return s;
    }

    /// <summary>A text as a preview shows it: markup stripped and white space collapsed to
    /// single spaces.</summary>
    public static string CleanPreviewText(string text) =>
        Spaces.Replace(StripMarkdown(text), " ").Trim();

    /// <summary>A reply that deliberately says nothing (the silent marker and its stand-ins).</summary>
    public static bool IsSilentOnly(string text) => TimelineNotes.IsSilentWords(text);

    /// <summary>A message another bot delivered: it opens with a sender marker.</summary>
    public static bool IsDelivery(string text) =>
        DeliveryMessages.MayBeDelivery(text) && DeliverySender.Parse(text) is not null;

    /// <summary>The lower-case handle of the bot that delivered the text, or null when the text
    /// is no delivery.</summary>
    public static string? DeliveryHandle(string text) =>
        DeliveryMessages.MayBeDelivery(text) ? DeliverySender.Parse(text)?.Handle : null;

    /// <summary>A session's preview as a row keeps it: a silent reply is no preview, and a
    /// missing one gives <paramref name="fallback"/> or "".</summary>
    public static string RowPreview(string? preview, string? fallback)
    {
        var text = (preview ?? "").Trim();
        return text.Length == 0 || IsSilentOnly(text) ? fallback ?? "" : text;
    }

    /// <summary>The words of a row's preview: a delivery loses its sender marker, which the row
    /// shows as a prefix instead.</summary>
    public static string SourcePreview(RosterProfile profile, string preview) =>
        DeliveryMessages.MayBeDelivery(preview) && DeliverySender.Parse(preview) is { } parsed
            ? parsed.Body
            : preview;

    /// <summary>
    /// The parts a bot row shows. A delivery is prefixed with its sender's name. A text the bot
    /// itself said (<paramref name="childSaid"/> false) that is silent or empty once cleaned gives
    /// way to the role line, or "No messages yet". A text the row holds for the bot, such as a
    /// draft or a lost send, is shown as it is.
    /// </summary>
    public static Parts BotPreview(string text, string? deliveryName = null, bool childSaid = false, string? role = null)
    {
        var clean = CleanPreviewText(text);
        if (clean.Length == 0 || (!childSaid && IsSilentOnly(text)))
            return new Parts(null, RosterText.NonBlank(role) ?? NoMessages, true);
        return new Parts(deliveryName is null ? null : deliveryName + ":", clean, false);
    }
}
