using System.Text.Json.Nodes;
using Taltedex.Core.Net;
using Taltedex.Core.Rpc;

namespace Taltedex.Core.Attachments;

/// <summary>
/// The shared attachment request logic for the chat loop and the window-UI client.
///
/// Both display models drive the SAME `file.*` / `image.*`
/// attachment conversation against the SAME gateway: whichever surface the
/// user happens to be looking at, an attach or detach is one request —
/// no new protocol. So the request building (the `session_id` / `path` /
/// `profile` params, the per-kind `ref_path` precedence) and the
/// failure/OK classification live HERE, in pure, headlessly-testable
/// statics; the model shells only own their own state and UI.
///
/// `profile` is the session's bound profile (its `session.create`
/// reply's `profile`), NOT the bare profile-config path. The
/// gateway's `resolve_session` maps the session_id to the live process
/// and reads the profile's `config_path` through it; a bare path in that
/// field is the object-typed {@code invalid_params} failure,
/// so a wrong param here silently breaks every gateway attach path.
/// </summary>
public static class AttachmentSender
{
    /// <summary>
    /// What a bare-image bubble says for the text it displays, when its text
    /// is otherwise empty — a bubble frame needs something to show.
    /// </summary>
    public const string DefaultQuestion = "What do you see in this image?";

    /// <summary>
    /// The text a send puts in the bubble: the file refs and the composer's text,
    /// with an image-only send falling back to <see cref="DefaultQuestion"/>.
    /// </summary>
    public static string PromptText(
        string typed, IEnumerable<string> fileRefs, bool hasImages)
    {
        // Trimming keeps whitespace-only input from counting as typed text, so it cannot block the
        // image-only fallback below.
        var typedText = typed.Trim();
        // Empty refs are dropped so they cannot leave stray blank lines. Refs keep their given
        // order, one per line.
        var refsText = string.Join("\n", fileRefs.Where(r => r.Length > 0));
        // Refs come before the typed text, separated by a blank line. For example, refs
        // ["@file:a", ""] and typed "  hi " give "@file:a\n\nhi".
        var combined = string.Join(
            "\n\n", new[] { refsText, typedText }.Where(s => s.Length > 0));
        // With no refs, no typed text and no images, the result is the empty string, not the
        // default question.
        return combined.Length == 0 && hasImages ? DefaultQuestion : combined;
    }

    /// <summary>
    /// What the SENT user bubble shows, when image chips exist: nothing
    /// typed but image chips → {@see DefaultQuestion} (the one
    /// default both surfaces send); anything else → the composer text.
    /// </summary>
    public static string BubbleText(
        string typed, IEnumerable<DraftAttachment> attachments)
    {
        // Only image chips trigger the default. A draft holding only file chips with blank text
        // still shows the blank text.
        var hasImages = attachments.Any(a => a.Kind == DraftKind.Image);
        // Non-blank text is returned untrimmed. This differs from PromptText, which trims.
        return typed.Trim().Length != 0 || !hasImages ? typed : DefaultQuestion;
    }

    /// <summary>
    /// The `image.attach` params for one chip.
    /// </summary>
    public static JsonObject ImageAttachParams(string session, string path, string? profile)
    {
        var o = new JsonObject
        {
            ["session_id"] = session,
            ["path"] = path,
        };
        // A null profile leaves the key out entirely rather than sending a JSON null.
        if (profile is not null) o["profile"] = profile;
        return o;
    }

    /// <summary>
    /// The `file.attach` params for one chip.
    /// </summary>
    public static JsonObject FileAttachParams(
        string session, string path, string name, string? profile)
    {
        var o = new JsonObject
        {
            ["session_id"] = session,
            ["path"] = path,
            ["name"] = name,
        };
        if (profile is not null) o["profile"] = profile;
        return o;
    }

    /// <summary>
    /// The `image.detach` params for one retired chip.
    /// </summary>
    public static JsonObject ImageDetachParams(string session, string path, string? profile) =>
        ImageAttachParams(session, path, profile);

    /// <summary>
    /// Whether a request error is the STALE signal — the gateway's own
    /// "session is no longer live", which the wire carries as the jsonrpc
    /// errors 4001 / 4007 (`protocol.md` §Failure taxonomy). 4001 always
    /// matches; 4007 matches only when its message says the session is
    /// no longer live.
    /// </summary>
    public static bool IsStale(GatewayException e) =>
        e.Code == "rpc" &&
        (e.RpcCode == 4001 ||
         e.RpcCode == 4007 &&
         e.Message.Contains("no longer live", StringComparison.OrdinalIgnoreCase));

    /// <summary>The generic reason a failed attach reports when the gateway gave none.</summary>
    private static string DidntAccept(string name) => $"Your gateway didn’t accept “{name}”.";

    /// <summary>
    /// Attach one image chip via `image.attach`. OK carries
    /// the NORMALIZED jpeg's path (the conversion folder copy); an OK
    /// reply always has one, but a reply without it falls back to the
    /// source path. A non-OK reply fails with ITS message ("no image
    /// found", …).
    /// </summary>
    public static async Task<(Attached? attached, AttachFailure? failure)> AttachImageAsync(
        RpcConnection rpc, string session, string path, string name, string? profile,
        CancellationToken ct = default)
    {
        try
        {
            var result = await rpc.RequestAsync(
                "image.attach", ImageAttachParams(session, path, profile),
                TimeSpan.FromSeconds(60), ct);
            // The check is `!= true`, so a missing or non-boolean "attached" counts as a refusal.
            // AttachFileAsync instead only rejects an explicit false.
            if (J.Bool(result, "attached") != true)
                return (null, new AttachFailure(false, J.Text(result, "message") ?? DidntAccept(name)));
            // A missing "path" falls back to the caller's source path, which then becomes the
            // detach identity.
            var stored = J.Text(result, "path") ?? path;
            // The reply's declared dimensions drive the chip's reserved
            // frame — a client-side decode can't be the only source of
            // truth.
            return (new Attached(null, stored, Uploaded: false,
                Width: (int?)J.Int(result, "width"), Height: (int?)J.Int(result, "height")), null);
        }
        catch (GatewayException e)
        {
            // Stale is tested first, so a stale rejection is always flagged Stale even when its
            // message is empty.
            if (IsStale(e))
                return (null, new AttachFailure(true, e.Message));
            // Only rpc-coded errors with a non-empty message surface that message. Every other
            // error code gets the generic wording.
            var reason = e.Code == "rpc" && e.Message.Length > 0 ? e.Message : DidntAccept(name);
            return (null, new AttachFailure(false, reason));
        }
    }

    /// <summary>MIME type for an image NAME (its extension), matching the gateway's map.</summary>
    public static string ImageMime(string name) => MediaKinds.Ext(name) switch
    {
        "png" => "image/png",
        "gif" => "image/gif",
        "webp" => "image/webp",
        _ => "image/jpeg",
    };

    /// <summary>
    /// Whether the gateway at the other end of this connection advertises
    /// `session_authority: true` in its `session.ready` payload. Absent
    /// means it does not.
    /// </summary>
    public static bool IsAuthority(RpcConnection rpc) =>
        J.Bool(rpc.ReadyPayload, "session_authority") == true;

    /// <summary>
    /// Attach one pasted/dropped image's BYTES via
    /// <c>image.attach_bytes</c>. A pasted attachment's
    /// bytes live in memory, not at a path, so there is nothing to
    /// reattach. Returns the chip's identity AND the validated MIME the frame
    /// construction needs — a successful reply whose mime is NOT in
    /// <see cref="AuthorityImageMimes"/> is treated as a plain failure
    /// rather than a third outcome.
    /// </summary>
    public static async Task<(Attached? attached, string? mime, AttachFailure? failure)>
        AttachImageBytesAsync(
            RpcConnection rpc, string session, byte[] data, string name, string? profile,
            CancellationToken ct = default)
    {
        // Base64 grows the payload by a third, so a 3 MB image travels as about 4 MB of text.
        var p = new JsonObject
        {
            ["session_id"] = session,
            ["content_base64"] = Convert.ToBase64String(data),
            ["filename"] = name,
        };
        if (profile is not null) p["profile"] = profile;
        try
        {
            var result = await rpc.RequestAsync(
                "image.attach_bytes", p, TimeSpan.FromSeconds(60), ct);
            // Both an explicit true and a "path" are required. Unlike a path attach, there is no
            // source path to fall back to.
            if (J.Bool(result, "attached") != true || J.Text(result, "path") is not { } stored)
                return (null, null, new AttachFailure(false, J.Text(result, "message") ?? DidntAccept(name)));
            // A reply without "mime" is typed from the name's extension. Any unrecognised
            // extension maps to image/jpeg, which passes the check below.
            var mime = J.Text(result, "mime") ?? ImageMime(name);
            // Accept only the image MIME set the frame construction supports.
            return AuthorityImageMimes.Contains(mime)
                ? (new Attached(null, stored, Uploaded: false), mime, null)
                : (null, null, new AttachFailure(false, DidntAccept(name)));
        }
        catch (GatewayException e)
        {
            // A stale-session rejection is reported as stale, unless the
            // gateway's message is the bare `invalid_params`.
            if (IsStale(e) && e.Message != "invalid_params")
                return (null, null, new AttachFailure(true, e.Message));
            // The bare "invalid_params" message is never shown. It is replaced by the generic
            // wording, as is any non-rpc error.
            var reason = e.Code == "rpc" && e.Message.Length > 0 && e.Message != "invalid_params"
                ? e.Message
                : DidntAccept(name);
            return (null, null, new AttachFailure(false, reason));
        }
    }

    /// <summary>
    /// Attach one non-image file chip via `file.attach`. OK's
    /// `ref_text` is what the composer inserts; its `path` (else
    /// `ref_path`) is the detach identity.
    /// </summary>
    public static async Task<(Attached? attached, AttachFailure? failure)> AttachFileAsync(
        RpcConnection rpc, string session, string path, string name, string? profile,
        CancellationToken ct = default)
    {
        try
        {
            var result = await rpc.RequestAsync(
                "file.attach", FileAttachParams(session, path, name, profile),
                TimeSpan.FromSeconds(60), ct);
            // Acceptance hinges on "ref_text". A reply missing "attached" still succeeds if it
            // carries ref_text.
            if (J.Bool(result, "attached") == false || J.Text(result, "ref_text") is not { } refText)
                return (null, new AttachFailure(false, J.Text(result, "message") ?? DidntAccept(name)));
            // Precedence is "path", then "ref_path", then the source path.
            var stored = J.Text(result, "path") ?? J.Text(result, "ref_path") ?? path;
            // Uploaded is true only when the reply says exactly true. Absent means false.
            return (new Attached(refText, stored, J.Bool(result, "uploaded") == true), null);
        }
        catch (GatewayException e)
        {
            if (IsStale(e))
                return (null, new AttachFailure(true, e.Message));
            var reason = e.Code == "rpc" && e.Message.Length > 0 ? e.Message : DidntAccept(name);
            return (null, new AttachFailure(false, reason));
        }
    }

    /// <summary>
    /// Release a REMOVED image chip's staged copy (`image.detach`,
    /// fire-and-forget at the call site). Failures are dropped — a vanished
    /// session's copy dies with it.
    /// </summary>
    public static async Task DetachImageAsync(
        RpcConnection rpc, string session, string path, string? profile)
    {
        try
        {
            // A shorter 15 s timeout with no cancellation token. Only GatewayException is
            // swallowed, so any other exception still reaches the caller.
            await rpc.RequestAsync(
                "image.detach", ImageDetachParams(session, path, profile),
                TimeSpan.FromSeconds(15));
        }
        catch (GatewayException)
        {
            // Best effort — a vanished session's copy dies with it.
        }
    }

    /// <summary>
    /// The source path of an `@file:` reference, or null when the text
    /// isn't one — the attaches dedup keys on it, so a re-referenced path
    /// is still one live attachment.
    /// </summary>
    public static string? RefPath(string refText)
    {
        // Leading and trailing whitespace is trimmed first, so "  @file:x.txt " yields the
        // unquoted "x.txt".
        var t = refText.Trim();
        return t.StartsWith("@file:")
            ? AttachmentHydration.Unquote(t["@file:".Length..])
            : null;
    }

    /// <summary>
    /// The image MIMEs <c>image.attach_bytes</c> accepts in an OK reply.
    /// </summary>
    public static readonly HashSet<string> AuthorityImageMimes =
        new HashSet<string> { "image/png", "image/jpeg", "image/gif", "image/webp" };

    /// <summary>
    /// What an attach produced: the ref inserted in the composer (none for an
    /// image) plus, for an image, the normalized JPEG's server path and its
    /// dimensions (the path is the detach-on-delete identity, the dimensions
    /// the bubble frame's fallback).
    /// </summary>
    public sealed record Attached(
        string? RefText, string StoredPath, bool Uploaded, int? Width = null, int? Height = null);

    /// <summary>
    /// Why an attach failed. Stale (the composer's session is no longer
    /// live — the gateway's 4001/4007) is the actionable case. Any other
    /// failure carries the gateway's own message.
    /// </summary>
    public sealed record AttachFailure(bool Stale, string Reason);
}

/// <summary>
/// A file staged for sharing: its `Path` and the `Folder` that holds it.
/// </summary>
public sealed record StagedFile(string Path, string Folder);
