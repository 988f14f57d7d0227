using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Taltedex.Core.Model;
using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Attachments;

/// <summary>
/// Recovers rich attachments from Taltedex's own serialization. Nothing here touches the wire: the
/// gateway already shipped the marker forms ('@file:' refs, '@image:' refs the client inlines,
/// 'MEDIA:' directives from the agent, and a '[Image attached at: path]' line the gateway itself
/// put in a message that had an actual image part) and user/tool history carries the multimodal
/// parts the model was sent. Both are parsed back here.
/// </summary>
public static class AttachmentHydration
{
	// ---------- markup -------------------------------------------------------

	private static readonly Regex ImageRe =
		new(@"^@image:(`[^`\n]+`|""[^""\n]+""|'[^'\n]+'|\S+)$");

	private static readonly Regex AttachedAtRe =
		new(@"^\[Image attached at: (.+)\]$");

	private static readonly Regex MediaLineRe =
		new(@"^MEDIA:\s*(""[^""\n]+""|`[^`\n]+`|'[^'\n]+'|\S+)$");

	private static readonly Regex ReferenceLineRe =
		new(@"^@(file|folder|url|image|tool|line|terminal|session):(`[^`\n]+`|""[^""\n]+""|'[^'\n]+'|\S+)$");

	// Inline MEDIA: directives anywhere in prose.
	private static readonly Regex InlineMediaRe =
		new(@"MEDIA:\s*(""[^""\n]+""|`[^`\n]+`|'[^'\n]+'|(?:/|~/|[A-Za-z]:\\)\S+)");

	// Strip surrounding quotes a user might add around paths containing spaces.
	public static string Unquote(string value)
	{
		// Only tabs and spaces are trimmed, and the quotes come off only as a matching pair at
		// both ends. A lone quote character (length 1) is returned as is.
		var v = value.Trim('\t', ' ');
		return v.Length >= 2 && v[0] == v[^1] && (v[0] == '"' || v[0] == '\'' || v[0] == '`')
			? v[1..^1] : v;
	}

	/// <summary>Peel leading '@file:'/'@folder:'/'@url:' reference lines off the text.</summary>
	public static (List<string> Refs, string Remaining) SplitLeadingRefs(string text)
	{
		var lines = text.Split('\n').ToList();
		var refs = new List<string>();
		while (lines.Count > 0
			&& (lines[0].StartsWith("@file:") || lines[0].StartsWith("@folder:") || lines[0].StartsWith("@url:")))
		{
			var candidate = lines[0].TrimEnd();
			// An '@file:' line that the pattern rejects, such as an unquoted path with a space in
			// it, ends the peeling, so it and every line after it stay in the text.
			if (!ReferenceLineRe.IsMatch(candidate)) break;
			refs.Add(candidate);
			lines.RemoveAt(0);
		}
		// With no refs the text comes back untouched and untrimmed. Only a peeled result is
		// trimmed.
		return refs.Count == 0
			? (new List<string>(), text)
			: (refs, string.Join('\n', lines).Trim());
	}

	private static MessageAttachment Image(string path) =>
		new(AttachmentKind.Image, new AttachmentSource.Gateway(path), MediaKinds.NameOfPath(path, true));

	private static MessageAttachment FileAt(string path, AttachmentKind kind = AttachmentKind.File) =>
		new(kind, new AttachmentSource.Gateway(path), MediaKinds.NameOfPath(path, false));

	// ---------- markup (text) -------------------------------------------------

	/// <summary>
	/// Strips '@image:path' ref lines and the '[Image attached at: p]' line, and lifts them into
	/// Image attachments. Image-only messages collapse to empty so the channel's "[screenshot]"
	/// placeholder (which only exists because a channel needs non-empty text) doesn't show as a
	/// caption, while a real caption next to an image is untouched.
	/// </summary>
	public static Lifted LiftText(string raw)
	{
		// Fast path: with none of the three marker substrings present, the text cannot hold a
		// liftable line, so it is returned verbatim.
		if (!raw.Contains('@') && !raw.Contains("[Image attached at:") && !raw.Contains("MEDIA:"))
			return new Lifted(raw, Array.Empty<string>(), Array.Empty<MessageAttachment>());

		var images = new List<MessageAttachment>();
		var files = new List<MessageAttachment>();     // MEDIA: non-image files/video, but NOT audio
		var seenImageRefs = new List<string>();
		var rest = new List<string>();

		foreach (var line in raw.Split('\n'))
		{
			var trimmed = line.TrimEnd();

			// '@image:path' — an @image reference the client inlines; lift it so the editor
			// doesn't render the raw marker. '@image:'.Length == 7.
			var imgMatch = trimmed.StartsWith("@image:") ? ImageRe.Match(trimmed) : null;
			// If the strict pattern fails, everything after '@image:' is still taken as the path.
			// An unquoted path with spaces is therefore lifted rather than left as text.
			var imgSeg = imgMatch is { Success: true } ? imgMatch.Groups[1].Value
				: trimmed.StartsWith("@image:") ? trimmed["@image:".Length..] : null;
			if (imgSeg is not null)
			{
				var path = Unquote(imgSeg);
				// An empty path, as in a bare '@image:' line, falls through and may still be kept
				// as text.
				if (path.Length > 0)
				{
					seenImageRefs.Add(trimmed);
					images.Add(Image(path));
					continue;
				}
			}

			// '[Image attached at: path]' — the gateway's description of a real image part.
			if (trimmed.StartsWith("[Image attached at: "))
			{
				var m = AttachedAtRe.Match(trimmed);
				if (m is { Success: true } && m.Groups[1].Value.Trim() is { Length: > 0 } path)
				{
					images.Add(Image(path));
					continue;
				}
			}

			// 'MEDIA: /abs/path' (the agent's own directive): non-image files/video become a file
			// attachment, images an image attachment. Audio stays in the text.
			if (trimmed.StartsWith("MEDIA:"))
			{
				var m = MediaLineRe.Match(trimmed);
				if (m is { Success: true })
				{
					var path = Unquote(m.Groups[1].Value);
					var kind = MediaKinds.Kind(path);
					// Here only '/' and '~' paths are lifted. A drive-letter path stays in the
					// text.
					if (path.Length > 0 && kind != MediaKind.Audio
					                    && (path.StartsWith('/') || path.StartsWith('~')))
					{
						if (kind == MediaKind.Image) images.Add(Image(path));
						else files.Add(FileAt(path));
						continue;
					}
				}
			}

			// The original line is kept, not the trimmed copy, so trailing whitespace survives.
			rest.Add(line);
		}

		// A '[screenshot]' or '[image]' placeholder line means nothing next to real image
		// attachments, so it is dropped.
		if (images.Count > 0)
			rest.RemoveAll(l => l == "[screenshot]" || l == "[image]");

		// When nothing was lifted, raw is used exactly, so unchanged text round-trips byte for
		// byte.
		var strippedText = images.Count == 0 && files.Count == 0 && seenImageRefs.Count == 0
			? raw
			: string.Join('\n', rest);
		// Leading refs are peeled after image and MEDIA lines are gone, so an '@file:' line below
		// an '@image:' line still counts as leading.
		var (refs, afterRefs) = SplitLeadingRefs(strippedText);

		var lifted = new List<MessageAttachment>();
		foreach (var line in refs)
		{
			if (line.StartsWith("@folder:")) lifted.Add(FileAt(Unquote(line["@folder:".Length..]), AttachmentKind.Folder));
			else if (line.StartsWith("@url:"))
			{
				var url = Unquote(line["@url:".Length..]);
				lifted.Add(new MessageAttachment(AttachmentKind.Link, new AttachmentSource.Gateway(url),
					LinkDisplay(url)));
			}
			else if (line.StartsWith("@file:")) lifted.Add(FileAt(Unquote(line["@file:".Length..])));
		}

		// Text is trimmed only when something was lifted. afterRefs is already trimmed.
		var text = refs.Count == 0
			? (images.Count == 0 && files.Count == 0 ? strippedText : strippedText.Trim())
			: afterRefs;

		// Attachment order is MEDIA files, then leading refs, then images. Refs are the image ref
		// lines followed by the peeled ref lines.
		return new Lifted(text, seenImageRefs.Concat(refs).ToArray(),
			files.Concat(lifted).Concat(images).ToArray());
	}

	/// <summary>A link attachment's URL without its http(s):// scheme, for the chip label.</summary>
	public static string LinkDisplay(string url)
	{
		foreach (var scheme in new[] { "https://", "http://" })
			if (url.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
				return url[scheme.Length..];
		return url;
	}

	// ---------- multimodal content (user history) -----------------------------

	/// <summary>
	/// User history: the markers in the text are lifted first, then the stored image content
	/// parts either fill in the lifted image attachments (when their counts match) or are
	/// appended after them. A bare "[image]" or "[screenshot]" text becomes empty.
	/// </summary>
	public static Lifted LiftUser(string raw, JsonNode? content)
	{
		var text = LiftText(raw);
		var images = ImageParts(content);
		if (images.Count == 0) return text;
		var contentImages = images.Select(AttachmentFromPart).Where(a => a != null).Select(a => a!).ToList();
		var out_ = text.Attachments.ToList();
		var imageIdx = out_.Select((a, i) => (a, i)).Where(x => x.Item1.Kind == AttachmentKind.Image).ToList();
		// Stored parts pair with lifted images by position only when the counts are equal.
		// Otherwise every stored image is appended, so 2 markers and 1 part yield 3 images.
		if (imageIdx.Count > 0 && imageIdx.Count == contentImages.Count)
		{
			for (var k = 0; k < imageIdx.Count; k++)
			{
				var content_ = contentImages[k];
				// Only inline data replaces the marker's source. The marker keeps its kind and
				// name in every case.
				if (content_.Source is AttachmentSource.Inline)
					out_[imageIdx[k].i] = imageIdx[k].a with
					{
						Source = content_.Source, PixelWidth = content_.PixelWidth,
						PixelHeight = content_.PixelHeight, ByteSize = content_.ByteSize
					};
			}
		}
		else out_.AddRange(contentImages);
		// This catches a placeholder that LiftText kept because no image marker was in the text,
		// with the images coming only from content parts.
		var t = text.Text is "[image]" or "[screenshot]" ? "" : text.Text;
		return text with { Text = t, Attachments = out_ };
	}

	/// <summary>Any OpenAI/Anthropic-shaped image content part.</summary>
	public static bool IsImagePart(JsonObject o)
	{
		var type = J.Str(o, "type") ?? "";
		// A part carrying an 'image_url' key counts as an image whatever its type says.
		return type is "image_url" or "input_image" or "image" || o.ContainsKey("image_url");
	}

	public static List<JsonObject> ImageParts(JsonNode? content) =>
		content is JsonArray arr
			? arr.OfType<JsonObject>().Where(IsImagePart).ToList()
			: new();

	/// <summary>Rebuild an attachment from a stored image content part, or null if unusable.</summary>
	public static MessageAttachment? AttachmentFromPart(JsonObject part)
	{
		// The lookup order matters. The first found wins: nested image_url.url, a string
		// image_url, url, then source.url.
		var urlValue = J.Str(J.Obj(part, "image_url"), "url") ?? J.Str(part, "image_url") ?? J.Str(part, "url")
			?? J.Str(J.Obj(part, "source"), "url");
		if (urlValue is null)
		{
			var source = J.Obj(part, "source");
			if (source is not null && J.Str(source, "type") == "base64" && J.Str(source, "media_type") is { } media &&
			    J.Str(source, "data") is { } data)
				urlValue = "data:" + media + ";base64," + data;
		}
		return urlValue is not null ? AttachmentFromUrlString(urlValue) : null;
	}

	/// <summary>
	/// A content-part image URL back to an attachment: base64 data URI -> inline attachment
	/// (never inflates the store), bounded HTTPS URL -> remote, absolute local path -> gateway.
	/// </summary>
	public static MessageAttachment? AttachmentFromUrlString(string value)
	{
		const int maxBase64Bytes = 32 * 1024 * 1024;
		if (value.StartsWith("data:"))
		{
			var comma = value.IndexOf(',');
			if (comma < 0) return null;
			var header = value[..comma];
			var body = value[(comma + 1)..];
			if (!(header.Contains(";base64") && value.StartsWith("data:image/"))) return null;
			// Size is estimated before decoding, as length/4*3. A 44,739,244-char body estimates
			// 33,554,433 bytes, one over the 32 MiB limit, and gets a TooLarge placeholder.
			// Whitespace and padding count towards the estimate.
			if (body.Length / 4L * 3L > maxBase64Bytes) return new MessageAttachment(AttachmentKind.Image,
				new AttachmentSource.TooLarge(), "Photo");
			byte[] decoded;
			// Whitespace is removed so that line-wrapped base64 still decodes. Malformed data
			// yields null.
			try { decoded = Convert.FromBase64String(new string(body.Where(c => !char.IsWhiteSpace(c)).ToArray())); }
			catch (FormatException) { return null; }
			if (decoded.Length == 0) return null;
			var key = InlineMediaStore.Store(decoded);
			// The pixel size may be null, and then width and height stay null while the byte size
			// is still set.
			var pixelSize = ImageHeader.PixelSize(decoded);
			return new MessageAttachment(AttachmentKind.Image, new AttachmentSource.Inline(key), "Photo",
				pixelSize?.Item1, pixelSize?.Item2, decoded.Length);
		}
		// Only https is accepted. An http URL matches none of the branches and returns null.
		if (Uri.TryCreate(value, UriKind.Absolute, out var url) && url.Scheme == "https")
		{
			// The name is the unescaped last segment: 'a%20b.png' becomes 'a b.png'. A bare host
			// gives an empty segment, and the name is then "Photo".
			var leaf = Uri.UnescapeDataString(url.Segments.LastOrDefault()?.Trim('/') ?? "");
			return new MessageAttachment(AttachmentKind.Image, new AttachmentSource.Remote(url),
				leaf.Length == 0 ? "Photo" : leaf);
		}
		if (value.StartsWith('/') || value.StartsWith('~'))
			return Image(value);
		return null;
	}

	// ---------- user parts ------------------------------------------------------

	/// <summary>
	/// Parts for a user message: image attachments first, then the other attachments, then the
	/// remaining text.
	/// </summary>
	public static List<ChatPart> UserParts(string raw, JsonNode? content)
	{
		var h = LiftUser(raw, content);
		var parts = new List<ChatPart>();
		// Images come first regardless of where their markers sat. The text part is always added,
		// even when empty.
		parts.AddRange(h.Attachments.Where(a => a.IsImage).Select(a => new AttachmentPart(a)));
		parts.AddRange(h.Attachments.Where(a => !a.IsImage).Select(a => new AttachmentPart(a)));
		parts.Add(new TextPart(h.Text));
		return parts;
	}

	// ---------- replies (MEDIA: directives in assistant prose) -----------------

	/// <summary>
	/// Parts for an assistant message. Local file paths the agent named in 'MEDIA: &lt;path&gt;'
	/// directives (images and non-audio files) become attachments; the directive lines leave
	/// the text. Unrecognized paths stay exactly as written.
	/// </summary>
	public static List<ChatPart> ReplyParts(string text)
	{
		if (!text.Contains("MEDIA:")) return new List<ChatPart> { new TextPart(text) };

		var found = new List<MessageAttachment>();
		var keptLines = new List<string>();
		var inFence = false;
		foreach (var line in text.Split('\n'))
		{
			// A line starting with a fence toggles the fenced state. MEDIA text inside a fence
			// stays literal, and the fence line itself is kept.
			if (line.TrimStart().StartsWith("```"))
			{
				inFence = !inFence;
				keptLines.Add(line);
				continue;
			}
			if (inFence || !line.Contains("MEDIA:"))
			{
				keptLines.Add(line);
				continue;
			}
			var trimmed = line.Trim();
			// A card path that resolves to an attachment is kept as text and is not collected.
			if (PageCards.CardPath(trimmed) is { } cardPath && ReplyAttachment(cardPath) is not null)
			{
				keptLines.Add(line);
				continue;
			}

			// A whole-paragraph 'MEDIA: /path' directive becomes a file attachment.
			var directive = MediaLineRe.Match(trimmed);
			// A whole-line directive leaves the text entirely. If its path is unusable, the line
			// goes on to inline replacement.
			if (directive is { Success: true } && ReplyAttachment(Unquote(directive.Groups[1].Value)) is { } fileAttachment)
			{
				found.Add(fileAttachment);
				continue;
			}

			keptLines.Add(InlineMediaRe.Replace(line, m =>
			{
				// An unquoted path leaves trailing sentence punctuation outside the attachment.
				var path = Unquote(m.Groups[1].Value);
				var trail = "";
				var captured = m.Groups[1].Value;
				if (captured.Length > 0 && captured[0] is not ('"' or '\'' or '`'))
					while (path.Length > 1 && ".,;:!?)".Contains(path[^1])) { trail = path[^1] + trail; path = path[..^1]; }
				var attachment = ReplyAttachment(path);
				// An unusable path leaves the matched text exactly as written.
				if (attachment is null) return m.Value;
				found.Add(attachment);
				return attachment.Name + trail;
			}));
		}

		// With nothing found, the original text is returned untrimmed.
		if (found.Count == 0) return new List<ChatPart> { new TextPart(text) };
		var prose = string.Join('\n', keptLines).Trim();
		var parts = new List<ChatPart>();
		// Prose goes before attachments here, the reverse of the order in UserParts. Empty prose
		// is omitted.
		if (prose.Length > 0) parts.Add(new TextPart(prose));
		parts.AddRange(found.Select(a => new AttachmentPart(a)));
		return parts;
	}

	/// <summary>
	/// The file an assistant message's 'MEDIA: &lt;path&gt;' line surfaces as an attachment: absolute
	/// (posix or windows) paths. Image-capable types become image attachments,
	/// every other non-audio file a file attachment. Null for anything unusable, which stays text.
	/// </summary>
	public static MessageAttachment? ReplyAttachment(string path)
	{
		if (path.Length == 0) return null;
		// Accepted paths start with '/', with '~', or with a drive letter followed by a backslash.
		if (!path.StartsWith('/') && !path.StartsWith('~') && !Regex.IsMatch(path, @"^[A-Za-z]:\\")) return null;
		var kind = MediaKinds.Kind(path);
		if (kind == MediaKind.Audio) return null;
		return kind == MediaKind.Image ? Image(path) : FileAt(path);
	}

	public sealed record Lifted(string Text, IReadOnlyList<string> Refs, IReadOnlyList<MessageAttachment> Attachments);
}
