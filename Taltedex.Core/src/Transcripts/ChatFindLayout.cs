using System;
using Taltedex.Core.Bots;

namespace Taltedex.Core.Transcripts;

/// <summary>
/// Layout measures for the chat find bar.
/// </summary>
public static class ChatFindLayout {
	/// <summary>The smallest field worth typing into on one row.</summary>
	public const double MinimumField = 88;

	/// <summary>The width of one navigation arrow.</summary>
	public const double Arrow = 44;

	/// <summary>The room between consecutive elements.</summary>
	public const double Gap = 4;

	/// <summary>The room after the match count.</summary>
	public const double AfterCount = 10;

	/// <summary>The bar's height while no drawn height is known.</summary>
	public const double MinimumHeight = 48;

	/// <summary>The room added below the open bar.</summary>
	public const double InsetGap = 8;

	/// <summary>
	/// Whether the bar stacks onto two rows. It always stacks under an accessibility text size. It
	/// keeps its previous answer while there is no width yet. Otherwise it stacks whenever one row
	/// cannot hold the arrows, the count, the smallest field and the Done button.
	/// </summary>
	public static bool Stacked(double contentWidth, double countReserve, double liveCount, double doneWidth, double textScale, bool previous) {
		if (UndoPillClock.AccessibilityTextScale(textScale)) return true;
		// A width of zero or less means the bar is not measured yet. Keeping the last answer
		// avoids a flip before layout.
		if (contentWidth <= 0) return previous;
		// The wider of the reserved and live count, rounded up, so a changing count does not move
		// the limit by fractions.
		double count = Math.Ceiling(Math.Max(countReserve, liveCount));
		// With a count of 32 and Done at 60: 88 + 4 + 32 + 10 + 88 + 4 + 60 = 286, so any width
		// below 286 stacks.
		return contentWidth < 2 * Arrow + Gap + count + AfterCount + MinimumField + Gap + doneWidth;
	}

	/// <summary>
	/// Where the transcript starts. While the bar is open, the transcript is pushed down by the bar's
	/// drawn height (or the minimum height before one is known) plus the inset gap.
	/// </summary>
	public static double TranscriptTop(double original, bool open, double drawnHeight) =>
		open ? original + (drawnHeight > 0 ? drawnHeight : MinimumHeight) + InsetGap : original;
}
