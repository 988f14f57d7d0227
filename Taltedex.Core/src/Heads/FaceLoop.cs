/*
 * Lays a mood's clips back to back into one loop, then reads head and eye poses from it in several
 * forms. The constructor deals the clip order from a seeded dice and fixes `Clips`, `Starts` and
 * `Period`, which every other member then only reads. `PoseAt` reads a clip directly. `Samples`
 * builds a time-ordered keyframe buffer pinned to `0` and `Period`. The static `Interpolated` and
 * `UniformPoses` consume such a buffer. `SoftSamples` filters the buffer into a smoothed stream
 * with breathing sway whose ends either join at the seam or hold the final pose.
 */
namespace Taltedex.Core.Heads;

/// <summary>
/// One sample of a face loop: time inside the loop (seconds, `0 ⩽ At ⩽ Period`) plus the body
/// and eyes pose at it. Value type so interpolation allocates nothing.
/// </summary>
public readonly record struct FaceSample(double At, FaceBody Body, FaceEyes Eyes);

/// <summary>
/// A looping face phrase built from a short sequence of the mood's clips, played back to back.
///
/// <para>Unless the mood plays once or has a single clip, the loop is two shuffled sets of all
/// the mood's clips. The second set is redealt (a few times at most) when it would repeat a clip
/// across a join, including the wrap from the loop's end back to its start.</para></summary>
public sealed class FaceLoop
{
	/// <summary>The mood this loop voices.</summary>
	public BotMood Mood { get; }

	/// <summary>The clips, in order.</summary>
	public IReadOnlyList<FaceClip> Clips { get; }

	/// <summary>Loop-time at which each clip starts.</summary>
	public IReadOnlyList<double> Starts { get; }

	/// <summary>Total loop length in seconds.</summary>
	public double Period { get; }

	/// <summary>
	/// A loop of `seed`'s dice over `mood`'s clips for the `facing` spot.
	///
	/// <para>A set holds every clip of the mood once, in shuffled order. A mood that plays once,
	/// or has only one clip, gets a single clip picked by the dice.</para></summary>
	public FaceLoop(BotMood mood, int facing, int seed)
	{
		Mood = mood;
		IReadOnlyList<FaceClip> all = FaceRoutines.Clips(mood, facing);
		MatrixActDice dice = new(seed);
		// the PICKS: indices into `all`, read in order
		List<int> picks;
		if (mood.IsOnce() || all.Count == 1)
			picks = [dice.NextInt(0, all.Count)];
		else
		{
			List<int> first = PickSet();
			List<int> second = PickSet();
			// Redeals while the second set would start on the first set's last clip or end on its
			// first clip, e.g. first `[2,0,1]` with second `[1,2,0]` repeats clip 1 at the join.
			// After twelve tries the latest deal is kept even if it still repeats.
			for (int tries = 0; tries < 12 && (second[0] == first[^1] || second[^1] == first[0]); tries++)
				second = PickSet();
			picks = [.. first, .. second];
		}
		List<FaceClip> clips = new(picks.Count);
		List<double> starts = new(picks.Count);
		double t = 0;
		// Starts are running sums of clip lengths: lengths 1.5 and 2.0 give starts 0 and 1.5 and a
		// `Period` of 3.5.
		foreach (int p in picks) { FaceClip c = all[p]; clips.Add(c); starts.Add(t); t += c.Length; }
		Clips = clips;
		Starts = starts;
		Period = t;

		List<int> PickSet()
		{
			List<int> set = Enumerable.Range(0, all.Count).ToList();
			// Swaps each slot from the back with a slot at or below it, so every index appears
			// exactly once in the set.
			for (int i = set.Count - 1; i >= 0; i--)
			{
				int j = dice.NextInt(0, i + 1);
				(set[i], set[j]) = (set[j], set[i]);
			}
			return set;
		}
	}

	/// <summary>
	/// Every clip's marks, shifted into loop-time by the clip's start.
	/// </summary>
	public IReadOnlyList<double> Marks
	{
		get
		{
			List<double> marks = [];
			for (int i = 0; i < Clips.Count; i++)
				foreach (double m in Clips[i].Marks) marks.Add(m + Starts[i]);
			return marks;
		}
	}

	/// <summary>Head body and eyes at loop-time `t` (wrapped modulo `Period`).</summary>
	public (FaceBody Body, FaceEyes Eyes) PoseAt(double t)
	{
		if (Period <= 0 || Clips.Count == 0) return (FaceBody.Rest, FaceEyes.Rest);
		// C# `%` keeps the sign of the dividend, so `-1 % 3.5` is `-1`, which the next line lifts
		// to 2.5.
		double at = t % Period;
		if (at < 0) at += Period;
		int idx = 0;
		// Searches from the last start downward for the latest clip starting at or before `at`;
		// `Starts[0]` is 0, so index 0 is the fallback.
		for (int i = Starts.Count - 1; i >= 0; i--)
			if (Starts[i] <= at) { idx = i; break; }
		double local = at - Starts[idx];
		FaceClip c = Clips[idx];
		return (c.BodyAt(local), c.EyesAt(local));
	}

	/// <summary>
	/// Pose keyframes: body AND eyes at each clip's sample times for `rate` (30 Hz default),
	/// in loop-time over the whole loop.
	/// </summary>
	public List<FaceSample> Samples(double rate = 30)
	{
		List<FaceSample> samples = [];
		for (int i = 0; i < Clips.Count; i++)
		{
			FaceClip c = Clips[i];
			double start = Starts[i];
			foreach (double local in c.Times(rate))
			{
				double at = start + local;
				// keep loop-time strictly increasing: drop a sample that does not move past the last one
				if (samples.Count > 0 && at <= samples[^1].At + 1e-9) continue;
				samples.Add(new FaceSample(at, c.BodyAt(local), c.EyesAt(local)));
			}
		}
		// pin the ends to the loop's bounds
		if (samples.Count > 0)
		{
			// Only the times are moved, not the poses, so interpolation covers the whole range
			// from 0 to `Period` without gaps.
			samples[0] = samples[0] with { At = 0 };
			samples[^1] = samples[^1] with { At = Period };
		}
		return samples;
	}

	/// <summary>
	/// Value-interpolated pose at loop-time `t` (wrapped), piecewise-linear over the sample buffer.
	/// </summary>
	public static (FaceBody Body, FaceEyes Eyes) Interpolated(IReadOnlyList<FaceSample> samples, double t, double period, bool once)
	{
		if (samples.Count == 0) return (FaceBody.Rest, FaceEyes.Rest);
		if (samples.Count == 1 || period <= 0) return (samples[0].Body, samples[0].Eyes);
		// `once` loops clamp instead of wrapping: playback past the phrase end holds the final pose
		double at = once ? Math.Clamp(t, 0, period) : t % period;
		if (at < 0) at += period;
		// Times before the first or after the last sample hold that end pose. This also handles a
		// clamped `once` time equal to `period`.
		if (at <= samples[0].At) return (samples[0].Body, samples[0].Eyes);
		int last = samples.Count - 1;
		if (at >= samples[last].At) return (samples[last].Body, samples[last].Eyes);
		// binary search for the bracketing pair (`At` increases along the buffer)
		int lo = 0, hi = last;
		// Keeps `samples[lo].At <= at < samples[hi].At` until the pair is adjacent.
		while (lo + 1 < hi)
		{
			int mid = (lo + hi) >> 1;
			if (samples[mid].At <= at) lo = mid; else hi = mid;
		}
		FaceSample A = samples[lo], B = samples[hi];
		double span = B.At - A.At;
		// A zero-length span would divide by zero, so it takes A's pose.
		double w = span > 1e-12 ? (at - A.At) / span : 0;
		return (A.Body.Mixed(B.Body, w), A.Eyes.Mixed(B.Eyes, w));
	}

	/// <summary>Body turn and tip on a uniform grid of `rate` × `period` steps (at least one)
	/// over the loop, read from the interpolated samples.</summary>
	/// <param name="once">Aperiodic phrase: clamp at the end and hold the final pose; otherwise the
	/// grid's last point repeats the first pose so the loop closes.</param>
	public static List<(double At, double Turn, double Tip)> UniformPoses(
		IReadOnlyList<FaceSample> samples, double period, double rate = 30, bool once = false)
	{
		if (samples.Count <= 1 || period <= 0)
			return samples.Select(s => (s.At, s.Body.Turn, s.Body.Tip)).ToList();
		// Rounds away from zero: a period of 2.5 at 30 Hz gives 75 steps and 76 points. A very
		// short period still gets one step.
		int count = Math.Max(1, (int)Math.Round(period * rate, MidpointRounding.AwayFromZero));
		List<(double, double, double)> grid = new(count + 1);
		for (int i = 0; i <= count; i++)
		{
			// The end point is set to `period` exactly rather than computed, so rounding cannot
			// leave it just short.
			double t = i == count ? period : period * i / count;
			// a looping phrase closes on its first pose
			if (!once && i == count) { grid.Add((period, grid[0].Item2, grid[0].Item3)); continue; }
			(FaceBody b, _) = Interpolated(samples, t, period, once);
			grid.Add((t, b.Turn, b.Tip));
		}
		return grid;
	}

	/// <summary>Smoothed samples at `rate` (60 Hz default), `once` taken from the mood.</summary>
	public List<FaceSample> SoftSamples(double rate = 60) => SoftSamples(Mood.IsOnce(), rate);

	/// <summary>
	/// The samples smoothed for transmission: each of the ten body and eye channels runs twice
	/// through a critically damped follower, then a slow breathing sway is layered on.
	///
	/// <para>Angles are unwrapped first and the eyes are carried in head space while filtering.
	/// A looping phrase warms the filter up on the loop's tail so the seam joins, and its last
	/// sample repeats the first shifted by the loop's angle drift. A `once` phrase eases into its
	/// raw final pose over its last moments and gets no breathing.</para>
	/// </summary>
	public List<FaceSample> SoftSamples(bool once, double rate = 60)
	{
		List<FaceSample> raw = Samples(rate);
		if (raw.Count <= 1) return raw;

		// channels: body X, Y, Roll, Turn, Tip, Squash, eyes X, Y, Wide, Tilt
		double[][] channels = new double[raw.Count][];
		for (int n = 0; n < raw.Count; n++)
		{
			FaceSample s = raw[n];
			channels[n] = [s.Body.X, s.Body.Y, s.Body.Roll, s.Body.Turn, s.Body.Tip, s.Body.Squash,
				s.Eyes.X, s.Eyes.Y, s.Eyes.Wide, s.Eyes.Tilt];
		}
		// unwrap Roll, Turn and Tip so no step jumps by more than half a turn
		for (int r = 1; r < channels.Length; r++)
			for (int ch = 2; ch <= 4; ch++)
			{
				while (channels[r][ch] - channels[r - 1][ch] > 180) channels[r][ch] -= 360;
				while (channels[r][ch] - channels[r - 1][ch] < -180) channels[r][ch] += 360;
			}
		// eyes follow the head while filtering
		for (int t = 0; t < channels.Length; t++)
		{
			channels[t][6] += channels[t][3] / 34;
			channels[t][7] += channels[t][4] / 26;
		}
		// Measured after unwrapping, so a loop that turns a full circle drifts by 360 rather than
		// 0.
		double[] drift = new double[10];
		for (int ch = 0; ch < 10; ch++)
			drift[ch] = channels[^1][ch] - channels[0][ch];

		double[] firstHz = [4.4, 4.4, 2.8, 2.8, 2.8, 4.4, 6.2, 6.2, 5.2, 4.6];
		double[] secondHz = [6.8, 6.8, 4.8, 4.8, 4.8, 6.8, 9.5, 9.5, 8, 7.2];
		// Hz to rad/s: 2.8 Hz gives about 17.6; the angle channels get the lowest cutoffs.
		double[] firstOmega = firstHz.Select(f => 2 * Math.PI * f).ToArray();
		double[] secondOmega = secondHz.Select(f => 2 * Math.PI * f).ToArray();
		// Roll, Turn, Tip and the head-carrying eye X and Y are the channels shifted by drift
		// across the seam.
		int[] angleChannels = [2, 3, 4, 6, 7];

		double[][] Filter(double[][] input, double[] freq)
		{
			// Recomputed per pass because the second pass filters the first pass's output, whose
			// drift can differ.
			double[] inputDrift = new double[10];
			for (int ch = 0; ch < 10; ch++)
				inputDrift[ch] = input[^1][ch] - input[0][ch];
			double[] at = (double[])input[0].Clone();
			double[] speed = new double[10];

			void Step(int idx)
			{
				// Step times come from `raw` for both passes; a zero gap leaves state unchanged.
				double dt = raw[idx + 1].At - raw[idx].At;
				if (dt <= 0) return;
				double[] from = input[idx];
				double[] to = input[idx + 1];
				for (int ch = 0; ch < 10; ch++)
				{
					double omega = freq[ch];
					double decay = Math.Exp(-omega * dt);
					// Chases the segment's midpoint with the closed-form step of a critically
					// damped spring: the offset becomes `(offset + rise·dt)·e^(−ω·dt)` and the
					// speed decays likewise, so large `dt` cannot overshoot.
					double target = 0.5 * (from[ch] + to[ch]);
					double offset = at[ch] - target;
					double rise = speed[ch] + omega * offset;
					at[ch] = target + (offset + rise * dt) * decay;
					speed[ch] = (speed[ch] - omega * rise * dt) * decay;
				}
			}

			double[][] output = new double[raw.Count][];
			if (!once)
			{
				// warm up on the loop's tail so the start continues from the end
				double warm = Math.Min(Period, 3.2);
				int lo = 0;
				for (int i = 0; i < raw.Count; i++)
					if (raw[i].At >= Period - warm) { lo = i; break; }
				at = (double[])input[lo].Clone();
				for (int i = lo; i < raw.Count - 1; i++) Step(i);
				foreach (int ch in angleChannels) at[ch] -= inputDrift[ch];
				// A loop shorter than the warm-up gets one more full lap of the filter to settle.
				if (Period < 3.2)
				{
					for (int i = 0; i < raw.Count - 1; i++) Step(i);
					foreach (int ch in angleChannels) at[ch] -= inputDrift[ch];
				}
			}
			for (int i = 0; i < raw.Count - 1; i++)
			{
				// Each output is the state before stepping, so `output[0]` is the warmed state.
				output[i] = (double[])at.Clone();
				Step(i);
			}
			if (!once)
			{
				// The closing sample repeats the first, shifted by this pass's drift, so the seam
				// matches.
				double[] closing = (double[])output[0].Clone();
				foreach (int ch in angleChannels) closing[ch] += inputDrift[ch];
				output[raw.Count - 1] = closing;
			}
			else
				output[raw.Count - 1] = (double[])at.Clone();
			return output;
		}

		// The second pass, with higher cutoffs, removes what the first leaves.
		double[][] smooth = Filter(Filter(channels, firstOmega), secondOmega);

		if (once)
		{
			// ease into the raw final pose
			double[] final = channels[^1];
			// The easing window is 0.32 s or a quarter of the period: a period of 1.0 gives 0.25,
			// starting at 0.75.
			double ease = Math.Min(0.32, Period * 0.25);
			double easeFrom = Period - ease;
			for (int y = 0; y < raw.Count; y++)
			{
				if (raw[y].At <= easeFrom) continue;
				double w = FaceBody.Quintic((raw[y].At - easeFrom) / Math.Max(ease, 1e-6));
				for (int ch = 0; ch < 10; ch++)
					smooth[y][ch] += (final[ch] - smooth[y][ch]) * w;
			}
			// Puts the last sample exactly on the raw final pose rather than on the eased value.
			smooth[^1] = (double[])final.Clone();
		}

		// Uses a whole number of breaths so the phase at `Period` is a multiple of 2π: a period of
		// 7 gives 2.06, rounded to 2 cycles.
		double cycles = once ? 0 : Math.Max(1, Math.Round(Period / 3.4, MidpointRounding.AwayFromZero));
		int last = raw.Count - 1;
		// At the seam, breath is 0 and sway is `sin(0.65)`. These are exactly the unseamed values
		// at phase 0, so both ends agree with their neighbours.
		double seamSway = once ? 0 : Math.Sin(0.65);
		List<FaceSample> result = new(raw.Count);
		for (int n = 0; n < raw.Count; n++)
		{
			FaceSample s = raw[n];
			double[] v = smooth[n];
			bool seam = !once && (n == 0 || n == last);
			double phase = Period > 0 ? 2 * Math.PI * cycles * s.At / Period : 0;
			double breath = seam ? 0 : Math.Sin(phase);
			double sway = once ? 0 : seam ? seamSway : Math.Sin(phase + 0.65);
			result.Add(new FaceSample(s.At,
				new FaceBody(v[0], v[1] - 0.004 * breath, v[2] + 0.8 * sway, v[3], v[4] - 0.5 * breath, v[5] - 0.015 * breath),
				new FaceEyes(v[6] - v[3] / 34, v[7] - v[4] / 26, s.Eyes.Lids, v[8], v[9])));
		}
		if (!once && result.Count > 1)
		{
			// the seam: the first pose again, carried by the loop's angle drift
			FaceSample first = result[0];
			// Rebuilds the last sample from the first: angles shifted by the raw-channel drift,
			// and eyes identical.
			FaceBody body = first.Body with
			{
				Roll = first.Body.Roll + drift[2],
				Turn = first.Body.Turn + drift[3],
				Tip = first.Body.Tip + drift[4],
			};
			result[last] = new FaceSample(Period, body, first.Eyes);
		}
		return result;
	}
}
