namespace Taltedex.Core.Transcripts;

using System.Globalization;
using System.Text.RegularExpressions;

/// <summary>A rendered markdown segment.</summary>
public sealed record WordsSegment(string Markdown) : ReplySegment;

/// <summary>A bare web address on a line of its own, shown as a card.</summary>
public sealed record ChipSegment(string Raw, Uri Url) : ReplySegment;

/// <summary>The words on a card: the title, the host, whether the host is shown below it, the
/// name read out for the card and whether it has an icon.</summary>
public sealed record LinkChipFace(
	string Title,
	string Host,
	bool HostShown,
	string AccessibleName,
	bool HasIcon);

/// <summary>Turning a finished reply's lone web addresses into cards. Alone on its
/// <b>line</b> — not merely on its paragraph: next to other words it stays prose.</summary>
public static partial class LinkChips {
	/// <summary>UI Automation's name for a link chip.</summary>
	public const string AutomationId = "chat.link-chip";

	/// <summary>A card, yes or no: never on our own messages, and not while the reply is still
	/// arriving.</summary>
	public static bool Shows(bool mine, bool streaming) => !mine && !streaming;

	/// <summary>The address a paragraph is, if it is nothing else: one <c>https://</c> address
	/// with a dotted host, no whitespace and at most 2048 characters.</summary>
	public static Uri? LoneWebAddress(string paragraph) {
		var text = paragraph.Trim();
		if (!text.StartsWith("https://", StringComparison.Ordinal) || text.Length > 2048 || text.Any(char.IsWhiteSpace)) return null;
		return Uri.TryCreate(text, UriKind.Absolute, out var uri) && uri.Host.Contains('.') ? uri : null;
	}

	/// <summary>The words on a card: the published title or a label made from the address, and
	/// the host unless the title already begins with it.</summary>
	public static LinkChipFace Face(string raw, Uri url, LinkPreview? preview) {
		var host = LinkPreviewParsing.DisplayHost(url);
		var published = preview?.Title.Trim() ?? "";
		var title = published.Length > 0 ? published : LinkPreviewParsing.BareLinkLabel(null, raw);
		// The host is hidden when it is empty or the title already starts with it, ignoring case.
		var shown = host.Length > 0 && !title.StartsWith(host, StringComparison.OrdinalIgnoreCase);
		return new(
			title,
			host,
			shown,
			shown ? $"Link, {title}, {host}" : $"Link, {title}",
			preview?.Icon is not null);
	}

	/// <summary>Words and cards in the order they were said.</summary>
	public static IReadOnlyList<ReplySegment> Split(string markdown, bool settled) {
		if (!settled || !markdown.Contains("https://", StringComparison.Ordinal)) return [new WordsSegment(markdown)];

		// Formulas are set aside before the lines are judged, so their own tokens cannot make a
		// line read as a card; they are put back into every run of words.
		var extracted = MathText.Extract(markdown.Replace("\r\n", "\n"));
		var lines = extracted.Text.Split('\n');
		var chips = ChipLines(lines);
		// With no cards, the original text comes back as it was, line endings included.
		if (chips.Count == 0) return [new WordsSegment(markdown)];

		// Every reference definition travels with each run of words that lacks it: a card must
		// not break a reference link in the text around it.
		var definitions = lines.Where(l => RefDefinition().IsMatch(l)).ToList();
		var result = new List<ReplySegment>();
		var run = new List<string>();

		void Flush() {
			var text = string.Join("\n", run).Trim('\n');
			run.Clear();
			// A run with no words, such as the gap between two adjacent cards, adds no segment.
			if (text.Trim().Length is 0) return;
			// A definition already in the run is not added a second time.
			var needed = definitions.Where(d => !text.Contains(d, StringComparison.Ordinal)).ToList();
			if (needed.Count > 0) text += "\n\n" + string.Join("\n", needed);
			result.Add(new WordsSegment(MathText.Restore(text, extracted.Formulas)));
		}

		for (var i = 0; i < lines.Length; i++) {
			if (chips.TryGetValue(i, out var chip)) {
				Flush();
				result.Add(chip);
			} else run.Add(lines[i]);
		}
		Flush();
		return result;
	}

	/// <summary>Every chip, by the zero-based index of the line it is on: a top-level paragraph of
	/// one line that, once Markdown has had its say, is nothing but a web address.</summary>
	static Dictionary<int, ChipSegment> ChipLines(string[] lines) {
		var result = new Dictionary<int, ChipSegment>();
		string? fence = null;
		var opens = true;    // a block may open here
		var indented = false; // the paragraph being read is nested: a list item or a block quote
		for (var i = 0; i < lines.Length; i++) {
			var line = lines[i];
			var indent = Indent(line);
			var text = line.TrimStart();
			if (fence is not null) {
				// A fence closes on a run of its own sign at least as long, and nothing else.
				if (indent <= 3 && text.StartsWith(fence, StringComparison.Ordinal) && text.TrimEnd().Trim(fence[0]).Length is 0) {
					fence = null;
					opens = true;
				}
				continue;
			}
			if (text.Length is 0) {
				opens = true;
				continue;
			}
			if (indent <= 3 && FenceOpen().Match(text) is { Success: true } open) {
				// The whole run of signs is the sign, not character by character: CommonMark
				// counts runs, and two marks of different length are different fences.
				fence = open.Groups[1].Value;
				// A fence keeps the nested state only when it is itself indented.
				indented = indented && indent > 0;
				continue;
			}
			// A paragraph that takes up after another one says no more about itself than Markdown does.
			var opened = opens;
			opens = false;
			if (indent <= 3 && (AtxHeading().IsMatch(text) || ThematicBreak().IsMatch(text))) {
				opens = true;
				if (indent is 0) indented = false;
				continue;
			}
			if (indent <= 3 && ListItem().IsMatch(text)) indented = true;
			else if (indent <= 3 && !text.StartsWith('>') && !text.StartsWith('|')) {
				// An unindented line that opens a block after a blank line leaves the list or
				// quote and is judged at top level again.
				if (!indented || (indent <= 0 && opened)) {
					indented = false;
					// Only a one-line paragraph can be a card: the next line must end it. A plain
					// next line would continue the paragraph, and a Setext underline would turn it
					// into a heading.
					if (opened && (i + 1 >= lines.Length || EndsParagraph(lines[i + 1]))) {
						var plain = PlainText(text.TrimEnd());
						if (MathText.BlockToken(plain) is null && LoneWebAddress(plain) is { } url)
							result[i] = new ChipSegment(plain.Trim(), url);
					}
				}
			}
		}
		return result;
	}

	/// <summary>Leading columns counting a tab as the stop the next four would give.</summary>
	static int Indent(string line) {
		var columns = 0;
		// A tab moves to the next multiple of four: two spaces and a tab make 4 columns.
		foreach (var c in line) {
			if (c is ' ') columns++;
			else if (c is '\t') columns += 4 - columns % 4;
			else break;
		}
		return columns;
	}

	/// <summary>Whether a line ends the paragraph above it: a blank line, or one that starts a
	/// fence, a heading, a quote, a list or a thematic break that is not a Setext underline. An
	/// indented line never does.</summary>
	static bool EndsParagraph(string next) {
		var text = next.TrimStart();
		if (text.Length is 0) return true;
		if (Indent(next) > 3) return false;
		if (FenceOpen().IsMatch(text) || AtxHeading().IsMatch(text) || text.StartsWith('>')) return true;
		// Only a bullet with words or an ordered item numbered 1 may interrupt a paragraph.
		if (BulletWithWords().IsMatch(text) || OrderedOne().IsMatch(text)) return true;
		// A run like "---" may be a Setext underline, so only a spaced break such as "- - -"
		// counts here.
		return ThematicBreak().IsMatch(text) && !SetextUnderline().IsMatch(text.TrimEnd());
	}

	/// <summary>The text a line shows once Markdown has taken off its autolink brackets, inline
	/// link, code span and emphasis signs, its escapes and its entities.</summary>
	internal static string PlainText(string text) {
		var current = text.Trim();
		// Eight passes bound how deeply link and emphasis wrappers are undone.
		for (var pass = 0; pass < 8; pass++) {
			// Angle-bracket form: `<https://host/x>` is the address itself.
			if (current.Length > 2 && current[0] is '<' && current[^1] is '>' && Autolink().IsMatch(current))
				return current[1..^1];
			if (InlineLink().Match(current) is { Success: true } inline) {
				current = inline.Groups[1].Value.Trim();
				continue;
			}
			if (current.StartsWith('`')) {
				// CommonMark's code span: the fence is a RUN of backticks and it closes only on a
				// run of exactly the SAME length.
				var n = current.TakeWhile(c => c is '`').Count();
				var mark = new string('`', n);
				// The span must have content, and the closing run must be exactly n long: a
				// backtick just before it means a longer run.
				if (current.Length <= 2 * n || current.EndsWith(mark, StringComparison.Ordinal) is false || current[^(n + 1)] is '`')
					break;
				var content = current[n..^n];
				// One space is stripped from each side only when both are there and the content is
				// not all spaces.
				if (content.Length >= 2 && content[0] is ' ' && content[^1] is ' ' && content.Trim().Length > 0)
					content = content[1..^1];
				return content;
			}
			// An emphasis pair of the same run length.
			if (current.Length > 0 && current[0] is '*' or '_') {
				var mark = current[0];
				// At most three signs are stripped per pass, and the closing run must match.
				var n = Math.Min(3, current.TakeWhile(c => c == mark).Count());
				var span = new string(mark, n);
				if (current.Length <= 2 * n || current.EndsWith(span, StringComparison.Ordinal) is false) break;
				current = current[n..^n];
				continue;
			}
			break;
		}
		// Only after the signs are stripped: escapes first, then entities.
		return LinkPreviewParsing.DecodeEntities(Escape().Replace(current, "$1"));
	}

	[GeneratedRegex("^(`{3,}|~{3,})")]
	private static partial Regex FenceOpen();

	[GeneratedRegex(@"^#{1,6}(\s|$)")]
	private static partial Regex AtxHeading();

	[GeneratedRegex(@"^([-*_])[ \t]*(\1[ \t]*){2,}$")]
	private static partial Regex ThematicBreak();

	[GeneratedRegex("^(-+|=+)$")]
	private static partial Regex SetextUnderline();

	[GeneratedRegex(@"^([-+*]|\d{1,9}[.)])([ \t]|$)")]
	private static partial Regex ListItem();

	[GeneratedRegex(@"^[-+*][ \t]+\S")]
	private static partial Regex BulletWithWords();

	[GeneratedRegex(@"^1[.)][ \t]+\S")]
	private static partial Regex OrderedOne();

	[GeneratedRegex(@"^<[A-Za-z][A-Za-z0-9+.\-]{1,31}:[^<>\s]*>$")]
	private static partial Regex Autolink();

	[GeneratedRegex(@"^\[((?:[^\[\]\\]|\\.)*)\]\(\s*<?[^\s()<>]*>?(?:\s+(?:""[^""]*""|'[^']*'|\([^)]*\)))?\s*\)$")]
	private static partial Regex InlineLink();

	[GeneratedRegex(@"^ {0,3}\[[^\]]+\]:\s*\S")]
	private static partial Regex RefDefinition();

	[GeneratedRegex(@"\\([!-/:-@\[-`{-~])")]
	private static partial Regex Escape();
}

/// <summary>A card's pixels on screen: its width and height, its icon's size and the room its
/// text has.</summary>
public sealed record ChipOnScreen(double Width, double Height, double Icon, double TextRoom);

/// <summary>The card's proportions in one place. Everything scales together, at 100 % on
/// 100 %; a card keeps its title at 14 and its host at 11.</summary>
public static class LinkChipSize {
	/// <summary>The icon's pixels at 100 %.</summary>
	public const double IconSize = 18;
	/// <summary>Horizontal padding at 100 %.</summary>
	public const double PadH = 12;
	/// <summary>Vertical padding each way at 100 %.</summary>
	public const double PadV = 10;
	/// <summary>Between title and host at 100 %.</summary>
	public const double LineGap = 2;
	/// <summary>Between icon and words at 100 %.</summary>
	public const double IconGap = 8;
	/// <summary>The title's font size at 100 %.</summary>
	public const double TitleSize = 14;
	/// <summary>The host's font size at 100 %.</summary>
	public const double HostSize = 11;
	/// <summary>One title line's height at 100 %.</summary>
	public const double TitleLineAt100 = 21;
	/// <summary>One host line's height at 100 %.</summary>
	public const double HostLineAt100 = 15;

	/// <summary>The text scale to use: absent, NaN, infinite or not above zero is the base, so the
	/// two lines never size to nothing.</summary>
	public static double Text(double textScale) => double.IsFinite(textScale) && textScale > 0 ? textScale : 1;

	/// <summary>One title line at this scale, rounded up to a whole pixel so the lines below it
	/// stay where they were.</summary>
	public static double TitleLine(double textScale) => Up(TitleLineAt100 * Text(textScale));

	/// <summary>One host line at this scale.</summary>
	public static double HostLine(double textScale) => Up(HostLineAt100 * Text(textScale));

	/// <summary>The card's height at this scale.</summary>
	public static double Height(double textScale) => PadV + TitleLine(textScale) + LineGap + HostLine(textScale) + PadV;

	/// <summary>The text's room inside a card this wide: everything but the icon, the icon's
	/// gap and the horizontal padding on both sides.</summary>
	public static double TextRoom(double chipWidth) =>
		double.IsFinite(chipWidth) ? Math.Max(0, chipWidth - (IconSize + IconGap + PadH) - PadH) : 0;

	/// <summary>The card's pixels on screen: the width it has in this column, its height at this
	/// text scale and the room its text has, all multiplied by the UI scale.</summary>
	public static ChipOnScreen Layout(double column, double uiScale, double textScale) {
		var scale = double.IsFinite(uiScale) && uiScale > 0 ? uiScale : 1;
		var width = LinkChipFit.Width(column);
		// At scale 1, a card is 10 + 21 + 2 + 15 + 10 = 58 high, and a 300-wide card leaves 300 −
		// 38 − 12 = 250 for text.
		return new(width * scale, Height(textScale) * scale, IconSize * scale, TextRoom(width) * scale);
	}

	/// <summary>The words' new value: <paramref name="text"/> unchanged where it fits, otherwise
	/// the longest middle cut of it whose measured width still fits. Counted in text elements, so
	/// a grapheme is never split. Where not even the ellipsis fits, nothing.</summary>
	public static string MiddleTrim(string text, double room, Func<string, double> measure) {
		// Null or empty text comes back as empty without being measured; text that already fits is
		// never cut.
		if (string.IsNullOrEmpty(text) || measure(text) is var whole && whole <= room) return text ?? "";
		var info = new StringInfo(text);
		var count = info.LengthInTextElements;
		string Cut(int keep) {
			// The head takes the odd element: keeping 5 of "abcdefgh" gives "abc…de".
			var head = (keep + 1) / 2;
			var tail = keep - head;
			return info.SubstringByTextElements(0, head) + "…" + (tail > 0 ? info.SubstringByTextElements(count - tail, tail) : "");
		}
		// When not even the ellipsis alone fits, the result is empty rather than a cut wider than
		// the room.
		if (measure("…") > room) return "";
		var lo = 0;
		// The probe rounds up, so when lo is hi minus one it tests hi, and a fit sets lo to mid;
		// rounding down would test lo again and never end.
		var hi = count - 1; // whole > room is known: hi = count would chase a width nothing cut reaches
		while (lo < hi) {
			var mid = (lo + hi + 1) / 2;
			if (measure(Cut(mid)) <= room) lo = mid; else hi = mid - 1;
		}
		return Cut(lo);
	}

	/// <summary>
	/// The tiny subtraction keeps floating-point noise just above a whole number from adding a
	/// pixel. A true fraction still rounds up: 21 × 1.25 = 26.25 gives 27.
	/// </summary>
	static double Up(double value) => Math.Ceiling(value - 1e-9);
}
