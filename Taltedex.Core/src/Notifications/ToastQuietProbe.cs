/*
 * Decides whether a read-only probe of desktop toast quietness may run, and records what it
 * observes along the way. Static checks validate the CI environment variables and a JSON
 * reply-walk configuration. Instance methods step through checkpoints Entry, BeforeFirst,
 * BeforeAway and AfterAway in that order, each going through Inspect. Inspect re-verifies the
 * runner identity, the walk binding and the fixture foreground, then samples the shell
 * notification state, the focus profile and the app setting. The first accepted checkpoint binds
 * the run and commit. Any unaccepted reason is stored as a QuietWalkStopped, and Checkpoint,
 * RequireChat and RequireAwayLifetime rethrow it on every later call.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Notifications;

/// Setup-only quiet-proof orchestration with no delivery authority.
public sealed class ToastQuietProbe {
	private const string Mirror = "valnetro/ixdazo-windows";
	private const string Ref = "refs/heads/feat/windows";
	private const string Fixture = "http://127.0.0.1:9736";
	private const string FixtureUser = "toast-fixture";
	private readonly bool isWindows;
	private readonly Func<string, string?> environment;
	private readonly ReplyWalkBinding walkBinding;
	private readonly IQuietReader quietReader;
	private readonly Action<string> recordLine;
	/// <summary>
	/// Run key and commit captured by the first accepted checkpoint, never replaced, and compared
	/// with every later runner snapshot in Inspect and RequireAwayLifetime.
	/// </summary>
	private (string Run, string Sha)? boundPush;
	/// <summary>
	/// Expected next checkpoint, advanced only after a reading is accepted; after AfterAway it
	/// becomes null, so any further checkpoint is refused as out of order.
	/// </summary>
	private QuietPoint? next = QuietPoint.Entry;
	private QuietWalkStopped? stopped;
	/// <summary>
	/// Chat most recently required, replayed by RecheckChat.
	/// </summary>
	private QuietChat expectedSource = QuietChat.B;

	public ToastQuietProbe(
			bool windows,
			Func<string, string?> env,
			ReplyWalkBinding currentWalk,
			IQuietReader reader,
			Action<string> note) {
		isWindows = windows;
		environment = env;
		walkBinding = currentWalk;
		quietReader = reader;
		recordLine = note;
	}

	/// <summary>
	/// Any mismatch or unset variable yields null rather than throwing, and HQW_APP_PROOF must be
	/// absent entirely.
	/// </summary>
	private static (string Run, string Sha)? Runner(Func<string, string?> env) {
		if (env("GITHUB_ACTIONS") != "true" || env("RUNNER_OS") != "Windows"
				|| env("RUNNER_ENVIRONMENT") != "github-hosted"
				|| env("GITHUB_SERVER_URL") != "https://github.com"
				|| env("GITHUB_REPOSITORY") != Mirror
				|| env("GITHUB_EVENT_NAME") != "push"
				|| env("GITHUB_REF") != Ref
				|| env("GITHUB_WORKFLOW") != "windows"
				|| env("GITHUB_WORKFLOW_REF") != ("valnetro/ixdazo-windows"
					+ "/.github/workflows/windows.yml@refs/heads/feat/windows")
				|| env("GITHUB_JOB") != "build" || env("HQW_PRIVATE_MIRROR") != "true"
				|| env("HQW_DESKTOP_PROOF") != "1" || env("HQW_APP_PROOF") != null) {
			return null;
		}
		var sha = env("GITHUB_SHA");
		// A null SHA fails the length test. Otherwise it must be 40 lowercase hex characters, not
		// all zeros, equal to the workflow SHA, and embedded in the HQW_QUIET_PUSH descriptor.
		if (sha?.Length != 40 || !sha.All(c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f')
				|| sha.All(c => c == '0') || sha != env("GITHUB_WORKFLOW_SHA")
				|| env("HQW_QUIET_PUSH") != $"{Mirror}|true|false|{Ref}|{sha}|false") {
			return null;
		}
		var id = env("GITHUB_RUN_ID");
		var attempt = env("GITHUB_RUN_ATTEMPT");
		if (!IsRunNumber(id) || !IsRunNumber(attempt)) {
			return null;
		}
		// For example, run id 123 with attempt 2 gives the key "123.2".
		return (id + "." + attempt, sha);
	}

	/// <summary>
	/// Only string-valued JSON counts; numbers, booleans, objects and null all give null.
	/// </summary>
	private static string? Text(JsonNode? n)
		=> n is JsonValue v && v.TryGetValue<string>(out var text) ? text : null;

	public static void RequireRunner(bool windows, Func<string, string?> env) {
		if (!windows) {
			throw new QuietWalkStopped("runner", "non-windows");
		}
		(string Run, string Sha)? zero = null;
		if (Or(() => Runner(env), zero) is null) {
			throw new QuietWalkStopped("runner", "runner-not-authorized");
		}
	}
	public static void RequirePlan(bool windows, Func<string, string?> env, JsonNode config) {
		RequireRunner(windows, env);
		// Or turns any exception raised during this walk into false, so a malformed config becomes
		// a plan refusal instead of a crash.
		if (!Or(() => config is JsonObject root && root["extras"] is JsonArray xs
				&& xs.Count is > 0 and <= 128 && IsReplySelection(xs[^1]!, "toasts"), false)) {
			throw new QuietWalkStopped("plan", "not-reply-walk");
		}
	}

	public static bool IsReplyWalk<T>(
			JsonNode? config, JsonNode? extra, string? walk,
			string? liveUrl, string? liveUser, T? boundSession, T currentSession, int? pendingRequests)
			where T : class {
		// The bound session must be the very same instance as the current one, with no requests
		// pending and the live endpoint equal to the fixture.
		return boundSession is not null
			&& ReferenceEquals(boundSession, currentSession)
			&& pendingRequests == 0
			&& liveUrl == Fixture
			&& liveUser == FixtureUser
			&& config is not null
			&& ReferenceEquals(config, extra?.Parent?.Parent)
			&& IsReplySelection(extra!, walk);
	}

	/// <summary>
	/// The selection must be the last entry of a top-level extras array (1 to 128 entries),
	/// extrasOnly must be absent or false, and the selection must carry the fixture URL, user and
	/// tag, no places, and exactly one walk equal to the requested one.
	/// </summary>
	private static bool IsReplySelection(JsonNode extra, string? walk) {
		if (walk == "toasts" && extra is JsonObject selected && extra.Parent is JsonArray extras
					&& extras.Count is > 0 and <= 128
					&& extras.Parent is JsonObject root && root.Parent is null
					&& ReferenceEquals(root["extras"], extras)
					&& ReferenceEquals(extras[^1], selected)
					&& Text(root["url"]) == "http://127.0.0.1:9711"
					&& (!root.ContainsKey("extrasOnly")
						|| (root["extrasOnly"] is JsonValue value && value.TryGetValue<bool>(out var limited)
							&& !limited))
					&& Text(selected["url"]) == Fixture
					&& Text(selected["username"]) == FixtureUser && Text(selected["tag"]) == "toasts"
					&& selected["places"] is JsonArray { Count: 0 }
					&& selected["walks"] is JsonArray walks
					&& walks.Count == 1 && Text(walks[0]) == walk) {
			// Every earlier entry needs a non-empty tag other than toasts, a URL on another
			// fixture port, and at most 128 string walks, none of them equal to the selected walk.
			for (var i = 0; i < extras.Count - 1; i++) {
				if (extras[i] is not JsonObject earlier) { return false; }
				var tag = Text(earlier["tag"]);
				if (tag is not { Length: > 0 } || tag == "toasts") { return false; }
				var earlierUrl = Text(earlier["url"]);
				if (earlierUrl is null || earlierUrl == Fixture || !OtherFixtureOrigin(earlierUrl)
					|| earlier["walks"] is not JsonArray ws
					|| ws.Count > 128
					|| ws.Any(n => Text(n) is not string value || value == walk)) {
					return false;
				}
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// The port must be exactly four digits starting with 97 or 98: ":9811" passes, ":9911" and
	/// ":97110" fail. The fixture origin itself also fits, which is why the caller excludes it
	/// separately.
	/// </summary>
	private static bool OtherFixtureOrigin(string s)
		=> s.StartsWith("http://127.0.0.1:", StringComparison.Ordinal)
			&& s.AsSpan("http://127.0.0.1:".Length) is [
				'9', '7' or '8', >= '0' and <= '9', >= '0' and <= '9'
			];

	/// <summary>
	/// Unknown points map to "invalid", which Inspect reports as invalid-phase.
	/// </summary>
	private static string Name(QuietPoint point) => point switch {
		QuietPoint.Entry => "entry",
		QuietPoint.BeforeFirst => "before-first",
		QuietPoint.BeforeAway => "before-away",
		QuietPoint.AfterAway => "after-away",
		_ => "invalid",
	};

	public void Checkpoint(QuietPoint point) {
		if (stopped is not null) { throw stopped; }
		var phase = Name(point);
		// An out-of-order point is still inspected so that its refusal line is recorded.
		var reading = Read(point, next == point);
		RecordOrStop(phase, reading, true);
		if (boundPush is null) { boundPush = reading.Push; }
		next = point switch {
			QuietPoint.Entry => QuietPoint.BeforeFirst,
			QuietPoint.BeforeFirst => QuietPoint.BeforeAway,
			QuietPoint.BeforeAway => QuietPoint.AfterAway,
			_ => null,
		};
		// Each checkpoint ends by confirming chat B without sampling, which also resets
		// expectedSource to B.
		RequireChat(QuietChat.B);
	}

	public void RequireChat(QuietChat expected) {
		if (stopped is not null) { throw stopped; }
		var phase = expected switch {
			QuietChat.A => "guard-a",
			QuietChat.B => "guard-b",
			_ => "invalid",
		};
		// Before Entry is accepted, the guard is refused as entry-required. Requiring A only
		// relaxes right after Entry, while next is BeforeFirst.
		var reading = Inspect(phase, expected,
			requireA: expected == QuietChat.A || next != QuietPoint.BeforeFirst,
			sample: false,
			refusal: boundPush is null ? "entry-required" : null);
		// Accepted guard readings are not logged; only stops produce a line.
		RecordOrStop(phase, reading, false);
		expectedSource = expected;
	}

	public void RecheckChat() => RequireChat(expectedSource);

	public void RequireAwayLifetime() {
		if (stopped is not null) {
			throw stopped;
		}
		// Valid only after BeforeAway was accepted, with the runner still matching the bound push
		// and the walk binding holding with requireA set.
		var refusal = next == QuietPoint.AfterAway && boundPush is not null
			? Or<(string Run, string Sha)?>(() => Runner(environment), null) != boundPush
				? "runner-not-authorized"
				: !Or(() => walkBinding(true), false) ? "not-reply-walk" : null
			: "checkpoint-out-of-order";
		if (refusal is not null) {
			// Assigning stopped makes the refusal sticky for all later calls.
			throw stopped = new QuietWalkStopped("walk", refusal);
		}
	}

	private void RecordOrStop(string phase, QuietReading reading, bool log) {
		// These reasons are accepted outcomes. Any other reason stops the walk.
		if (reading.Reason is not ("context-verified" or "banner-not-observed"
				or "focus-quiet" or "shell-not-accepting" or "app-not-enabled")) {
			stopped = new QuietWalkStopped(phase, reading.Reason);
		}
		if (log || stopped is not null) {
			try {
				// A failure to record the line stops the walk even when the reading itself was
				// accepted.
				recordLine(reading.Line);
			} catch (Exception e) when (e is not OutOfMemoryException) {
				throw stopped = new QuietWalkStopped(phase, "readback-unrecorded");
			}
			// The foreground detail line is best-effort; its failure is ignored because the walk
			// is already stopping.
			if (stopped is not null && reading.FailedForeground is { } foreground) {
				try {
					recordLine("fixture-foreground/v1 phase=" + phase + " clause="
						+ (Enum.GetName(foreground) ?? "Unreadable"));
				} catch (Exception e) when (e is not OutOfMemoryException) {
				}
			}
		}
		if (stopped is not null) { throw stopped; }
	}

	internal QuietReading Read(QuietPoint point, bool inOrder = true) {
		return Inspect(Name(point), QuietChat.B,
			requireA: point != QuietPoint.Entry, sample: true,
			refusal: inOrder ? null : "checkpoint-out-of-order");
	}

	private QuietReading Inspect(
			string phase, QuietChat chat, bool requireA, bool sample, string? refusal) {
		// These defaults appear in the output line when a check returns early.
		string run = "unbound", sha = "unbound", quns = "not-read";
		string focus = "not-read", app = "not-read";
		(string Run, string Sha)? push = null;
		QuietForeground? failedForeground = null;
		// Result reads the locals through a closure, so the line shows their values at the moment
		// of return.
		QuietReading Result(string reason) => new(reason,
				$"toast-quiet/v1 run={run} sha={sha} phase={phase} quns={quns} focus={focus} app={app}"
					+ $" writes=0 restore=not-needed banner=unverified gap={reason}",
				push, failedForeground);
		if (!isWindows) {
			return Result("non-windows");
		}
		if (phase == "invalid") {
			return Result("invalid-phase");
		}
		var snapshot = Or(() => Runner(environment), null);
		if (snapshot is not { } verifiedPush || (boundPush is { } bound && verifiedPush != bound)) {
			return Result("runner-not-authorized");
		}
		push = verifiedPush;
		(run, sha) = verifiedPush;
		if (refusal is not null) {
			return Result(refusal);
		}
		if (!Or(() => walkBinding(requireA), false)) {
			return Result("not-reply-walk");
		}
		if (!ReadChat()) {
			return Result("foreground-unverified");
		}
		if (!sample) {
			return Result("context-verified");
		}
		// Exceptions and values outside 1 to 7 both become "unknown".
		quns = Or<int?>(quietReader.ReadQuns, null) switch {
			1 => "QUNS_NOT_PRESENT",
			2 => "QUNS_BUSY",
			3 => "QUNS_RUNNING_D3D_FULL_SCREEN",
			4 => "QUNS_PRESENTATION_MODE",
			5 => "QUNS_ACCEPTS_NOTIFICATIONS",
			6 => "QUNS_QUIET_TIME",
			7 => "QUNS_APP",
			_ => "unknown",
		};
		// Status must be 0. Zero bytes or a zero stamp means unpublished, any other size than 4 is
		// invalid-size, and only profiles 0 to 2 are named.
		focus = Or<QuietProfileRead?>(quietReader.ReadFocus, null) is { Status: 0 } f
			? f.Bytes == 0 || f.Stamp == 0 ? "unpublished"
				: f.Bytes != 4 ? "invalid-size"
				: f.Profile switch {
					0 => "off", 1 => "priority-only", 2 => "alarms-only",
					_ => "unknown-profile",
				}
			: "unreadable";
		var packaged = Or<string?>(quietReader.ReadAppSetting, null);
		app = packaged is "Enabled" or "DisabledByManifest" or "DisabledByGroupPolicy"
				or "DisabledForUser" or "DisabledForApplication" or "Unsupported"
				or "Unregistered" ? packaged : "unknown";
		// Runner, binding and foreground are re-read after sampling. Any change discards the
		// samples rather than attributing them to a shifted context.
		snapshot = Or(() => Runner(environment), null);
		if (snapshot != verifiedPush || !Or(() => walkBinding(requireA), false) || !ReadChat()) {
			quns = focus = app = "discarded";
			return Result("sample-context-lost");
		}
		// Unknown values are refused before quiet outcomes are judged. For example, focus
		// priority-only with the shell accepting yields focus-quiet.
		if (focus is not ("off" or "priority-only" or "alarms-only")) {
			return Result("focus-unknown");
		}
		if (quns == "unknown") {
			return Result("shell-state-unknown");
		}
		if (app == "unknown") {
			return Result("app-setting-unknown");
		}
		if (focus != "off") {
			return Result("focus-quiet");
		}
		if (quns != "QUNS_ACCEPTS_NOTIFICATIONS") {
			return Result("shell-not-accepting");
		}
		return Result(app == "Enabled" ? "banner-not-observed" : "app-not-enabled");
		// A read that throws counts as Unreadable. Any result other than Verified is kept in
		// failedForeground for RecordOrStop's extra line.
		bool ReadChat()
			=> Or(() => quietReader.ReadFixtureForeground(chat), QuietForeground.Unreadable) is var seen
				&& (seen is QuietForeground.Verified || SetFailed(seen));
		bool SetFailed(QuietForeground value) {
			failedForeground = value;
			return false;
		}
	}

	/// <summary>
	/// Every exception except OutOfMemoryException becomes the fallback.
	/// </summary>
	private static T Or<T>(Func<T> read, T fallback) {
		try { return read(); } catch (Exception e) when (e is not OutOfMemoryException) { return fallback; }
	}

	/// <summary>
	/// One to 20 ASCII digits with no leading zero, so "0" and "07" are both rejected.
	/// </summary>
	internal static bool IsRunNumber(string? s)
		=> s is { Length: > 0 and <= 20 } and [not '0', ..] && s.All(char.IsAsciiDigit);
}
