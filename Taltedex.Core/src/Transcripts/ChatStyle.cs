using System;
using System.Collections.Generic;

namespace Taltedex.Core.Transcripts;

/// <summary>
/// The font for thinking and tool notices: the size and line height to draw, the weight, and the
/// points and line height they were derived from.
/// </summary>
public sealed record NoticeFont(double FontSize, double LineHeight, int Weight, double MacPoints, double MacLineHeight);

/// <summary>
/// Notice sizes from the UI scale percent, the text scale and whether the desktop look is used.
/// </summary>
public static class ChatStyle {
	public const double Catalyst = 0.77;

	/// <summary>The largest category's ratio to the default one (AX5 over large).</summary>
	public const double RatioCap = 53.0 / 17;

	/// <summary>The smallest notice size, in points, on the desktop look.</summary>
	public const double MacSmallest = 15;
	public const double DesktopFootnote = 12.5;
	public const int NoticeWeight = 400;

	/// <summary>The notice font's ascender and descender per unit of size.</summary>
	public const double Ascender = 0.966796875;
	public const double Descender = 0.2109375;

	/// <summary>The index in <see cref="Categories"/> of the default text size.</summary>
	public const int DefaultCategory = 3;

	/// <summary>The factor applied on top of the UI scale, larger on the desktop look.</summary>
	public static double MacBase(bool desktopLook) => desktopLook ? 1.3 : 1.15;

	/// <summary>A text scale that is not finite or not positive counts as 1.</summary>
	public static double Text(double textScale) => !double.IsFinite(textScale) || textScale <= 0 ? 1.0 : textScale;

	/// <summary>The text size categories, smallest first, with their base points and message-row points.</summary>
	public static readonly IReadOnlyList<(string Name, double Base, double MessageRow)> Categories = [
		("xSmall", 14.0, 12.0), ("small", 15.0, 12.0), ("medium", 16.0, 12.0),
		("large", 17.0, 13.0), ("xLarge", 19.0, 15.0), ("xxLarge", 21.0, 17.0),
		("xxxLarge", 23.0, 19.0), ("AX1", 28.0, 23.0), ("AX2", 33.0, 27.0),
		("AX3", 40.0, 33.0), ("AX4", 47.0, 38.0), ("AX5", 53.0, 44.0),
	];

	/// <summary>The last category whose ratio to the default does not exceed the text scale. A scale
	/// of exactly 1 is the default category.</summary>
	public static int Category(double textScale) {
		double k = Text(textScale);
		if (k == 1.0) return DefaultCategory;
		int match = 0;
		for (int i = 0; i < Categories.Count; i++)
			if (Categories[i].Base / Categories[DefaultCategory].Base <= k + 1e-9) match = i;
		return match;
	}

	/// <summary>
	/// Rounds to the nearest half point, with midpoints going up: 16.25 becomes 16.5.
	/// </summary>
	static double Half(double v) => Math.Round(v * 2, MidpointRounding.AwayFromZero) / 2;

	/// <summary>The notice size in points. The desktop look scales the footnote size by the
	/// category's ratio, capped and floored. Otherwise the message-row size is scaled within the cap.</summary>
	public static double NoticePoints(bool desktopLook, int uiScalePercent, double textScale) {
		var (_, basePt, messageRow) = Categories[Category(textScale)];
		double ratio = basePt / Categories[DefaultCategory].Base;
		// A percent below 1 counts as 1, so the scale never reaches zero.
		double scale = Math.Max(1, uiScalePercent) / 100.0 * MacBase(desktopLook);
		if (desktopLook) {
			// Default category at 100%: r = 1.3 and 12.5 × 1.3 = 16.25, which rounds to 16.5,
			// above the 15 floor.
			double r = Math.Min(ratio * scale, Math.Max(RatioCap, ratio));
			return Math.Max(MacSmallest, Half(DesktopFootnote * r));
		}
		// Default category at 100%: 13 × 1.15 = 14.95, which rounds to 15. At AX5 the cap is 1, so
		// the row size of 44 stands.
		double capped = Math.Min(scale, Math.Max(1.0, RatioCap / ratio));
		return capped != 1.0 ? Half(messageRow * capped) : messageRow;
	}

	/// <summary>The line height for a size: ascender and descender, each rounded to a whole point.</summary>
	public static double MacLineHeight(double points) =>
		Math.Round(points * Ascender, MidpointRounding.AwayFromZero) + Math.Round(points * Descender, MidpointRounding.AwayFromZero);

	/// <summary>The notice font. The drawn size comes from the default category and the line height
	/// from the chosen one. Both are multiplied by <see cref="Catalyst"/> and divided by the UI scale.</summary>
	public static NoticeFont Notice(bool desktopLook, int uiScalePercent, double textScale) {
		double zoom = Math.Max(1, uiScalePercent) / 100.0;
		// A text scale of 1 pins the drawn size to the default category, whatever size is chosen.
		double macFoot = NoticePoints(desktopLook, uiScalePercent, 1);
		double foot = NoticePoints(desktopLook, uiScalePercent, textScale);
		double lineHeight = MacLineHeight(foot);
		// Desktop look, 100%, default size: 16.5 points and a line of 16 + 3 = 19, drawn as 12.705
		// over 14.63.
		return new(macFoot * Catalyst / zoom, lineHeight * Catalyst / zoom, NoticeWeight, foot, lineHeight);
	}

	/// <summary>The skin's sans family on the desktop look, otherwise null.</summary>
	public static string NoticeFamily(bool desktopLook, string skinSansFamily) => desktopLook && !String.IsNullOrEmpty(skinSansFamily) ? skinSansFamily : null;

	/// <summary>Timer digits are tabular only when no sans family overrides the notice font.</summary>
	public static bool TimerTabular(bool desktopLook, string skinSansFamily) => NoticeFamily(desktopLook, skinSansFamily) is null;
}
