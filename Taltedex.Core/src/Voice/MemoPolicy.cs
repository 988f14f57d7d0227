using Taltedex;

namespace Taltedex.Core.Voice;

/// <summary>
/// The policy of the note recorder (shared/MemoPolicy.cs on every Mac
/// surface), moved as it stands: 1:1 by test, whole sessions on the silence
/// of canned inputs where either run can be. What stays behind is the Mac's
/// pull: its synthesized samples, its profile reads of account state the
/// core does not own, the device curtain, and who holds the cue (the run
/// default match the Mac). Higher decisions, save, restore, the ordering
/// of an await, the cable of a cancel, are the recorder's, not policy's.
/// </summary>
public static class MemoPolicy
{
	/// <summary>The default upload limit in bytes (32 MiB).</summary>
	public const int DefaultLimitBytes = 33_554_432;


	/// <summary>The floor a reader honors: a limit the server or a setting
	/// reports below it is raised to it (shared/MemoPolicy.MinimumLimit on
	/// every surface).</summary>
	public const double MinimumLimit = 10;

	/// <summary>May the voice take again after an upload failure (MemoPolicy
	/// .MayRetry on every surface): the same take, not stopped, the session
	/// live, the device not backgrounded.</summary>
	public static bool MayRetry(bool sameTake, bool stopped, bool active,
		bool backgrounded)
		=> sameTake && !stopped && active && !backgrounded;

	/// <summary>The quiet floor (about -50 dBFS) to full (0 dBFS) as 0; 1
	/// span, the two ends the measured intervals settled on; a level the
	/// clamp would letter through at once (shared/MemoPolicy.Level on
	/// every surface).</summary>
	public static double Level(float power) =>
		Math.Max(0, Math.Min(1, (power + 50) / 50));

	/// <summary>The chart's bars from the samples: the largest level in
	/// each interval's slice of the recording, thousandths parity with the
	/// Mac's round(v * 1000) half-up division.</summary>
	public static double[] Peaks(IReadOnlyList<double> samples, int count = 48)
	{
		// With no samples every bar is 0; a count of zero or less gives an empty array.
		if (samples.Count == 0 || count <= 0) return new double[Math.Max(0, count)];
		var bars = new double[count];
		for (var i = 0; i < count; i++)
		{
			// Integer slices: 100 samples into 48 bars gives bar 0 samples 0 and 1, bar 1 samples
			// 2 to 3.
			var from = i * samples.Count / count;
			// With fewer samples than bars each bar still reads one sample: 10 samples, 48 bars,
			// bar 1 reads sample 0.
			var to = Math.Max(from + 1, (i + 1) * samples.Count / count);
			// Levels are taken as non-negative, so an empty slice would stay 0.
			var peak = 0.0;
			for (var j = Math.Min(from, samples.Count - 1);
				 j < Math.Min(to, samples.Count); j++)
				peak = Math.Max(peak, samples[j]);
			// Thousandths, half away from zero: 0.4567 becomes 0.457.
			bars[i] = Math.Round(peak * 1000, MidpointRounding.AwayFromZero) / 1000;
		}
		return bars;
	}

	/// <summary>The server's number of record, rounded half away from
	/// zero; the one formatting of a delivered duration (Mac
	/// twoDecimals), not the test's spelling of it.</summary>
	public static double TwoDecimals(double value) =>
		Math.Round(value * 100, MidpointRounding.AwayFromZero) / 100;

	/// <summary>The moment end of a take: what a stop is answered as (MemoPolicy
	/// .Finish): a limit reason awaits the confirmed file, a cancel discards,
	/// and any other stop completes from one second on.</summary>
	public static MemoFinish Finish(MemoStopReason reason, double elapsed) => reason switch
	{
		MemoStopReason.Limit => MemoFinish.Await,
		MemoStopReason.Cancel => MemoFinish.Discard,
		_ => elapsed >= 1 ? MemoFinish.Draft : MemoFinish.Discard,
	};

	/// <summary>The soft recording limit, after the Mac's VoicePolicy.LimitSeconds:
	/// 0.95 of the byte limit at 6000 bytes a second, up to 600 seconds,
	/// floored.</summary>
	public static double LimitSeconds(int limitBytes = DefaultLimitBytes) =>
		Math.Min(600, Math.Floor(limitBytes * 0.95 / 6000));

	/// <summary>The bar's counter: minute and second, a representation
	/// floor (a negative or non-finite time is not text for either copy).</summary>
	public static string Length(double seconds)
	{
		// Negative, NaN and infinite times show as 0:00; 59.9 floors to 0:59.
		var whole = Math.Max(0, double.IsFinite(seconds)
			? (long)Math.Floor(seconds) : 0);
		// Minutes never roll into hours: 125 gives "2:05" and 3725 gives "62:05".
		return $"{whole / 60}:{whole % 60:00}";
	}

	/// <summary>The same representation, the limit station's denominator (Mac
	/// VoicePolicy.Total): the full minutes it names are the limit
	/// itself.</summary>
	public static string Total(double seconds) =>
		Length(double.IsFinite(seconds) ? Math.Round(seconds,
			MidpointRounding.AwayFromZero) : 0);

}
