using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Taltedex.Core.Notifications;

namespace Taltedex.Core.Shell;

/// <summary>
/// The packaged app's proof of a delivered desktop notification, tied to the
/// workflow run: the run and attempt stamp the reply, and only the proof's own
/// activation arguments route back to the fixture session.
/// </summary>
public sealed class DesktopProof
{
    /// <summary>The fixture origin the packaged job uses.</summary>
    public const string Fixture = "http://127.0.0.1:9736";

    /// <summary>The one session the packaged proof opens by activation.</summary>
    public const string Chat = "20260929_120000_aabbcc02";

    /// <summary>The one profile that session belongs to.</summary>
    public const string Profile = "sam";

    /// <summary>The marker argument a packaged activation must carry for the same phase and stamp.</summary>
    public const string Marker = "hqTestReply";

    /// <summary>The run and attempt, for messages, error screens, and the process's log.</summary>
    public string Stamp { get; }

    /// <summary>The marked app name for this proof's stamp.</summary>
    public string AppName => AppNameFor(Stamp);

    /// <summary>The marked app name resolved from an exact positive workflow-run pair, or
    /// null when either value is absent, zero, too long, or not ordinary decimal digits.</summary>
    public static string AppNameFor(string stamp)
    {
        // A null stamp, a stamp with no dot or with two dots, or a part like "07" or "" yields
        // null. For example "4711.2" gives "IxdaZo test 4711.2".
        var parts = stamp?.Split('.');
        if (parts?.Length == 2 && Number(parts[0]) && Number(parts[1]))
            return "IxdaZo test " + stamp;
        return null;
    }

    /// <summary>An exact positive decimal value: at most twenty digits, no leading zero, nothing else.</summary>
    private static bool Number(string s) =>
        s is { Length: > 0 and <= 20 } && s[0] != '0' && s.All(char.IsAsciiDigit);

    /// <summary>
    /// Private, so only ForRunner creates a proof here, and every Stamp has already passed Number
    /// on both halves.
    /// </summary>
    private DesktopProof(string stamp) => Stamp = stamp;

    /// <summary>The proof for the packaged job's runner: a GitHub-hosted Windows runner on
    /// the pushed branch of the mirrored workflow, with HQW_DESKTOP_PROOF set and an exact
    /// run and attempt; otherwise null.</summary>
    public static DesktopProof ForRunner(Func<string, string> env, bool windows)
    {
        // Every gate must hold. An unset variable fails its comparison, so a local or forked run
        // gets no proof instead of a partial one.
        if (!windows ||
            env("GITHUB_ACTIONS") != "true" ||
            env("RUNNER_ENVIRONMENT") != "github-hosted" ||
            env("RUNNER_OS") != "Windows" ||
            env("GITHUB_EVENT_NAME") != "push" ||
            env("GITHUB_REF") != "refs/heads/feat/windows" ||
            env("GITHUB_REPOSITORY") != "valnetro/ixdazo-windows" ||
            env("HQW_PRIVATE_MIRROR") != "true" ||
            env("GITHUB_WORKFLOW_REF") != "valnetro/ixdazo-windows/.github/workflows/windows.yml@refs/heads/feat/windows" ||
            env("HQW_DESKTOP_PROOF") != "1" ||
            !Number(env("GITHUB_RUN_ID")) ||
            !Number(env("GITHUB_RUN_ATTEMPT")))
            return null;
        // The stamp is "run.attempt", so a retried attempt of the same run gets a different stamp,
        // app name and reply body.
        return new DesktopProof($"{env("GITHUB_RUN_ID")}.{env("GITHUB_RUN_ATTEMPT")}");
    }

    /// <summary>The only address a packaged click may open: the loopback origin on a port
    /// in the fixture range — a host and a port, and nothing else.</summary>
    public static bool FixtureAddress(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Port is >= 9700 and < 9900
        && url == $"http://127.0.0.1:{uri.Port}";

    /// <summary>Whether an automation id names a control the proof drives: never a password
    /// box, a "prompt." control, or a clarify control, and inside a dialog only the listed
    /// sheets.</summary>
    public static bool SafeControl(string id, bool password, bool dialog) =>
        !password && !id.StartsWith("prompt.", StringComparison.Ordinal)
        && id is not ("clarify.note" or "clarify.answerNow")
        && (!dialog || id is "shortcuts.sheet" or "new-chat-sheet"
            or "group-info" or "group-bots-picker" or "group-settings" or "table.sheet");

    /// <summary>Which phase a step's arguments name, for paths that render both phases.</summary>
    public static ReplyPhase? Phase(string[] args) => args is [{ } p] ? p switch
    {
        "warm" => ReplyPhase.Warm,
        "cold" => ReplyPhase.Cold,
        _ => null,
    } : null;

    /// <summary>
    /// This "phase:stamp" form, for example "warm:4711.2", is what IsActivation takes apart. Its
    /// lower-case prefix must stay in step with the one built there.
    /// </summary>
    public string Id(ReplyPhase phase) => phase.ToString().ToLowerInvariant() + ":" + Stamp;

    /// <summary>
    /// The stamp ends every body, so each run's reply is distinct. MayShow and IsReplyPayload
    /// compare these exact strings, so rewording here changes what they accept.
    /// </summary>
    public string Body(ReplyPhase phase) =>
        (phase == ReplyPhase.Warm
            ? "The draft is ready for review."
            : "Cold launch check: the notes are ready.") + " HQ test " + Stamp;

    /// <summary>
    /// Title "Sam" and an empty subtitle are what MayShow and IsReplyPayload require of the shown
    /// toast.
    /// </summary>
    public NotificationCopy Copy(ReplyPhase phase) => new("Sam", "", Body(phase));

    /// <summary>Exact arguments: the mark, the action's route, the fixture session, and a
    /// profile — no others.</summary>
    private static bool Route(IEnumerable<KeyValuePair<string, string>> args, string kind, string marker)
    {
        // Both session and stored must name the fixture session. Each key may appear once with
        // exactly this value.
        var want = new Dictionary<string, string>
        {
            ["session"] = Chat, ["stored"] = Chat, ["kind"] = kind, ["profile"] = Profile,
        };
        // With no marker the key is not expected, so any hqTestReply argument makes the route
        // fail.
        if (marker != null) want.Add(Marker, marker);
        // Removing on match makes a repeated key fail on its second occurrence. An unknown key
        // fails at once.
        foreach (var (key, value) in args)
            if (!want.Remove(key, out var expected) || value != expected) return false;
        // Keys still left mean a required argument was missing.
        return want.Count == 0;
    }

    /// <summary>Whether the app's visible toast is the proof's reply: the fixture session's
    /// group and route, exactly one empty request argument, and one of the expected reply
    /// bodies — or the stream's own failure.</summary>
    public bool MayShow(LocalToast t) =>
        t.Buttons.Count == 0 && t.Title == "Sam" && t.Subtitle == "" &&
        t.Group == LocalToast.Key(Chat) && t.Tag == LocalToast.Key(t.Id) &&
        t.Arguments.Count(a => a.Key == "request" && a.Value == "") == 1 &&
        Route(t.Arguments.Where(a => a.Key != "request" || a.Value != ""), t.Kind, null) &&
        ((t.Kind == "message.complete" && t.Body is var b &&
            (b == Body(ReplyPhase.Warm) || b == Body(ReplyPhase.Cold)
             || b == "The summary is ready too.")) ||
         (t.Kind == "turnError" && t.Body == ToastsWalkProof.Failure.Body));

    /// <summary>Which phase a toast MayShow accepts names in its body, or null for a body
    /// that is neither: never a fallback phase.</summary>
    public ReplyPhase? NavigationPhase(LocalToast t) =>
        !MayShow(t) ? null
        : t.Body == Body(ReplyPhase.Warm) ? ReplyPhase.Warm
        : t.Body == Body(ReplyPhase.Cold) ? ReplyPhase.Cold
        : null;

    /// <summary>Whether a toast's arguments are the proof's own activation: its action kind,
    /// the fixture session and profile, the mark on the expected phase and on exactly the
    /// expected stamp, and nothing else.</summary>
    public static bool IsActivation(
        IEnumerable<KeyValuePair<string, string>> args, ReplyPhase phase, string expectedStamp,
        out string stamp)
    {
        // Materialized because the pairs are read twice, once for the mark and once by Route, and
        // both reads must see the same arguments.
        var list = args.ToList();
        var prefix = phase.ToString().ToLowerInvariant() + ":";
        // A missing marker reads as "" and fails the prefix check. A second marker later fails in
        // Route as a repeat.
        var mark = list.FirstOrDefault(p => p.Key == Marker).Value ?? "";
        // Assigned before any return, so a rejected activation always reports "".
        stamp = "";
        if (!mark.StartsWith(prefix, StringComparison.Ordinal)) return false;
        // For a mark "cold:4711.2" the tail is "4711.2".
        var tail = mark[prefix.Length..];
        var rest = tail.Split('.');
        // The tail must be a well-formed pair and also equal the expected stamp exactly. Route
        // then requires the marker value to be the whole mark.
        if (rest is not [{ Length: > 0 and <= 20 } run, { Length: > 0 and <= 20 } attempt] ||
            !Number(run) || !Number(attempt) || tail != expectedStamp ||
            !Route(list, "message.complete", mark))
            return false;
        stamp = tail;
        return true;
    }

    /// <summary>Whether an activation arrived as a Windows toast does: a single
    /// name=value;name=value string of bounded tokens.</summary>
    public static bool IsWireActivation(string raw, ReplyPhase phase, string stamp) =>
        raw is { Length: > 0 and <= 1024 } &&
        raw.Split(';').All(p => p.IndexOf('=') > 0 && p.IndexOf('=') == p.LastIndexOf('=') && !p.EndsWith('=')) &&
        IsActivation(NotificationArguments.Decode(raw), phase, stamp, out _);

    /// <summary>The attached-action activation translated into the app's typed target: the
    /// payload of a toast, and nothing else.</summary>
    public static NotificationTarget ReplyTarget(
        string raw, IEnumerable<KeyValuePair<string, string>> args, ReplyPhase phase, string stamp) =>
        IsWireActivation(raw, phase, stamp) && IsActivation(args, phase, stamp, out _)
            ? new NotificationTarget(Chat, Profile)
            : null;

    /// <summary>Whether a shown notification's content is this run's own reply on the
    /// payload's exact shape: one visual binding whose two texts are the title and this
    /// run's reply, and the toast markup's launch carrying this run's activation.</summary>
    public bool IsReplyPayload(string xml, ReplyPhase phase)
    {
        // Null, empty or oversized payloads are refused before any parsing.
        if (xml is not { Length: > 0 and <= 8192 }) return false;
        try
        {
            // DTDs and external resolution are off on this untrusted content.
            using var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
            });
            // A payload with more than one root element or with a DTD throws here and lands in the
            // catch.
            var toast = XDocument.Load(reader).Root;
            return toast?.Name == "toast"
                && ((string)toast.Attribute("activationType") is null or "foreground")
                && !toast.Attributes().Any(a => a.Name != "launch" && a.Name != "activationType")
                && toast.Elements().ToList() is [var v]
                && v.Name == "visual" && !v.HasAttributes
                && v.Elements().ToList() is [var b]
                && b.Name == "binding" && (string)b.Attribute("template") == "ToastGeneric"
                && b.Attributes().Count() == 1
                && b.Elements().ToList() is [var a1, var a2]
                && new[] { a1, a2 }.All(e => e.Name == "text" && !e.HasAttributes && !e.HasElements)
                && a1.Value == "Sam" && a2.Value == Body(phase)
                && IsWireActivation((string)toast.Attribute("launch"), phase, Stamp);
        }
        catch (XmlException)
        {
            // Malformed markup counts as not this run's reply instead of failing the check.
            return false;
        }
    }
}
