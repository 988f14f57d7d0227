using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Taltedex.Core.Transcripts;

/// <summary>
/// Chat find that knows about emoji skin-tone modifiers. A query glyph without a tone also finds
/// its toned forms. A bare tone in the query must meet the same bare tone in the text.
/// </summary>
internal static class ChatFindEmojiModifiers {
	// The five Fitzpatrick skin-tone modifiers.
	static readonly SearchValues<string> Tones = SearchValues.Create(["🏻", "🏼", "🏽", "🏾", "🏿"], StringComparison.Ordinal);

	internal static bool ContainsTone(ReadOnlySpan<char> text) => text.ContainsAny(Tones);

	// A tone standing on its own, or a glyph that starts with a combining mark.
	static bool HasNoBase(ReadOnlySpan<char> glyph) {
		// Only the first rune decides. A tone or mark later in the element does not make it
		// baseless.
		Rune.DecodeFromUtf16(glyph, out Rune rune, out _);
		return rune.Value is >= 0x1F3FB and <= 0x1F3FF
			|| Rune.GetUnicodeCategory(rune) is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark;
	}

	// A text element with its tones stripped. Glyphs without a base are kept literally.
	readonly record struct Glyph(ReadOnlyMemory<char> Key, bool HasTone, bool Literal);

	static Glyph GlyphAt(string value, int start, out int end) {
		int length = StringInfo.GetNextTextElementLength(value, start);
		end = start + length;
		ReadOnlyMemory<char> key = value.AsMemory(start, length);
		// Each tone is one surrogate pair and so spans two chars. The +2 steps below rely on that.
		int tone = key.Span.IndexOfAny(Tones);
		bool bare = HasNoBase(key.Span);
		// Without a tone, the element is its own key. A bare tone or a mark-led element keeps its
		// tone, so it is found only literally.
		if (tone < 0 || bare)
			return new(key, tone >= 0, bare);
		// A single trailing tone is sliced off without allocating.
		if (tone + 2 == length)
			return new(key[..tone], true, false);
		// ZWJ-joined multi-tone emoji
		StringBuilder builder = new(length);
		ReadOnlySpan<char> remaining = key.Span;
		do {
			builder.Append(remaining[..tone]);
			remaining = remaining[(tone + 2)..];
			tone = remaining.IndexOfAny(Tones);
		} while (tone >= 0);
		return new(builder.Append(remaining).ToString().AsMemory(), true, false);
	}

	/// <summary>
	/// The query's ordinary matches whose bare tones agree with the query's, merged with its
	/// tone-insensitive glyph matches. Where two matches overlap, the earlier one is kept.
	/// </summary>
	internal static IReadOnlyList<ChatFindRange> Ranges(string query, string text, CompareInfo compare, CompareOptions options) {
		List<Glyph> pattern = [];
		for (int start = 0, end; start < query.Length; start = end)
			pattern.Add(GlyphAt(query, start, out end));
		// The query's bare tones, in query order. An ordinary match must hold exactly these.
		ReadOnlyMemory<char>[] literalNeedle = [.. pattern.Where(g => g.HasTone && g.Literal).Select(g => g.Key)];
		List<ChatFindRange> literals = null;
		int firstLiteral = 0;
		// A match with no tone at all passes only when the query has no bare tone. Otherwise its
		// bare tones must equal the needle one for one and in order, and each must lie wholly
		// inside the match.
		bool SameLiterals(int start, int length) {
			if (!ContainsTone(text.AsSpan(start, length)))
				return literalNeedle.Length == 0;
			literals ??= LiteralTones(text);
			// Match starts only increase across calls, so a bare tone that ends before this start
			// is passed once and for good.
			while (firstLiteral < literals.Count && literals[firstLiteral].Start + literals[firstLiteral].Length <= start)
				firstLiteral++;
			int matched = 0;
			for (int i = firstLiteral; i < literals.Count && literals[i].Start < start + length; i++) {
				ChatFindRange tone = literals[i];
				if (matched == literalNeedle.Length || tone.Start < start || tone.Start + tone.Length > start + length
					|| !literalNeedle[matched++].Span.SequenceEqual(text.AsSpan(tone.Start, tone.Length)))
					return false;
			}
			return matched == literalNeedle.Length;
		}
		// the next ordinary match whose bare tones agree; a rejected one is retried one text element later
		ChatFindRange? NextOrdinary(int from) {
			for (; from < text.Length; ) {
				// A zero-length match would never move the search forward, so it ends the search
				// like no match.
				int index = compare.IndexOf(text.AsSpan(from), query.AsSpan(), options, out int matched);
				if (index < 0 || matched == 0)
					break;
				int start = from + index;
				if (SameLiterals(start, matched))
					return new ChatFindRange(start, matched);
				// Stepping a whole text element keeps the retry from starting inside a surrogate
				// pair or an emoji sequence.
				from = start + StringInfo.GetNextTextElementLength(text, start);
			}
			return null;
		}
		using var variants = VariantMatches(pattern, text, compare, options).GetEnumerator();
		// Variant matches are produced lazily, in increasing start order.
		bool variantPending = variants.MoveNext();
		ChatFindRange? ordinary = NextOrdinary(0);
		List<ChatFindRange> ranges = [];
		while (variantPending || ordinary.HasValue) {
			// the earlier match wins, the variant one on a tie
			ChatFindRange match = variantPending && !(ordinary.HasValue && variants.Current.Start > ordinary.Value.Start)
				? variants.Current : ordinary.Value;
			ranges.Add(match);
			int end = match.Start + match.Length;
			// Matches that overlap the one just taken are dropped. The ordinary search then
			// restarts at its end.
			while (variantPending && variants.Current.Start < end)
				variantPending = variants.MoveNext();
			if (ordinary.HasValue && ordinary.Value.Start < end)
				ordinary = NextOrdinary(end);
		}
		return ranges;
	}

	// the text's bare tones, each as a whole text element
	static List<ChatFindRange> LiteralTones(string text) {
		List<ChatFindRange> tones = [];
		for (int start = 0; start < text.Length;) {
			int length = StringInfo.GetNextTextElementLength(text, start);
			ReadOnlySpan<char> glyph = text.AsSpan(start, length);
			if (ContainsTone(glyph) && HasNoBase(glyph))
				tones.Add(new ChatFindRange(start, length));
			start += length;
		}
		return tones;
	}

	// KMP over glyphs, where glyphs match through Same rather than plain equality
	static IEnumerable<ChatFindRange> VariantMatches(List<Glyph> pattern, string text, CompareInfo compare, CompareOptions options) {
		int[] prefix = new int[pattern.Count];
		// prefix[i] is the length of the longest proper border of pattern[0..i] under Same.
		// Advance reads only entries already filled.
		for (int i = 1, k = 0; i < prefix.Length; i++)
			prefix[i] = k = Advance(k, pattern[i]);
		// a ring of the latest glyph starts, so a full match knows where it began
		int[] starts = new int[pattern.Count];
		// ringed holds the start of the latest toned text glyph, and -1 before any.
		bool anchor = pattern.Any(g => g.HasTone);
		for (int start = 0, slot = 0, matched = 0, ringed = -1, next; start < text.Length; start = next) {
			// After storing this start, slot points at the oldest entry, the start of the glyph
			// pattern.Count elements back. With 3 glyphs at 0, 2, 5 and 7, a match ending at 7
			// reads begin 2.
			starts[slot] = start;
			slot = (slot + 1) % starts.Length;
			Glyph glyph = GlyphAt(text, start, out next);
			if (glyph.HasTone)
				ringed = start;
			matched = Advance(matched, glyph);
			if (matched == pattern.Count) {
				int begin = starts[slot];
				// a query without tones reports only matches that cover a toned glyph
				if (anchor || ringed >= begin)
					yield return new ChatFindRange(begin, next - begin);
				// Falling back to the border lets overlapping matches be yielded. The merge in
				// Ranges keeps the earlier one.
				matched = prefix[matched - 1];
			}
		}

		// equal keys match, and so do keys of the same base when neither glyph is literal
		bool Same(Glyph a, Glyph b) =>
			a.Key.Span.SequenceEqual(b.Key.Span)
				|| !a.Literal && !b.Literal && SameBase(a.Key.Span, b.Key.Span, compare, options);

		int Advance(int n, Glyph glyph) {
			// On a mismatch, fall back through shorter borders. If n reaches 0 without a match,
			// the pattern restarts.
			while (!Same(pattern[n], glyph)) {
				if (n == 0)
					return 0;
				n = prefix[n - 1];
			}
			return n + 1;
		}
	}

	// The runs up to each joining character are compared under the find options. The rune that
	// ends each run must be the same in both.
	static bool SameBase(ReadOnlySpan<char> a, ReadOnlySpan<char> b, CompareInfo compare, CompareOptions options) {
		// the length up to the first spacing mark, control or format character
		static int Structural(ReadOnlySpan<char> s) {
			int length = 0;
			foreach (Rune rune in s.EnumerateRunes()) {
				UnicodeCategory category = Rune.GetUnicodeCategory(rune);
				if (category is UnicodeCategory.SpacingCombiningMark or UnicodeCategory.Control or UnicodeCategory.Format)
					break;
				length += rune.Utf16SequenceLength;
			}
			return length;
		}
		while (true) {
			// A run stops at a format character such as ZWJ, or at a spacing mark. Nonspacing
			// marks such as variation selectors stay in the run for the culture compare.
			int margin = Structural(a);
			int other = Structural(b);
			if (compare.Compare(a[..margin], b[..other], options) != 0)
				return false;
			a = a[margin..];
			b = b[other..];
			// Both must run out together. One ending early means the two have a different number
			// of runs.
			if (a.IsEmpty || b.IsEmpty)
				return a.IsEmpty && b.IsEmpty;
			// Here a starts with the separator rune, which b must repeat char for char. Each pass
			// consumes at least that rune, so the loop ends.
			Rune.DecodeFromUtf16(a, out _, out int consumed);
			if (!b.StartsWith(a[..consumed], StringComparison.Ordinal))
				return false;
			a = a[consumed..];
			b = b[consumed..];
		}
	}
}
