using System.Text;
using System.Text.Json;

namespace Taltedex.Core.Browser;

/// <summary>A message FROM the browser worker. Closed set of cases, so parsing returns exactly one of
/// them or null. A message lives on one line in the worker protocol.</summary>
public abstract record BrowserServerMessage
{
    /// <summary>
    /// With the constructor private, only the nested records can derive, so the set of cases stays
    /// closed.
    /// </summary>
    private BrowserServerMessage() { }

    /// <summary>Parses one worker message; null when it is malformed or of an unknown type.</summary>
    public static BrowserServerMessage Parse(string json) => Parse(Encoding.UTF8.GetBytes(json));

    /// <summary>The same decode over the reader's own buffer. Empty or oversized input, malformed JSON
    /// and unknown types all yield null.</summary>
    public static BrowserServerMessage Parse(ReadOnlySpan<byte> utf8)
    {
        // The limit is the frame image cap of 4,194,304 plus 4,096 bytes, which leaves room for
        // the rest of a frame message around a maximal image.
        if (utf8.Length == 0 || utf8.Length > 4198400) return null!;
        try
        {
            // The span is copied because a JsonDocument keeps hold of its input, and a span cannot
            // outlive this call.
            using var doc = JsonDocument.Parse(utf8.ToArray());
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null!;
            if (!TryStr(root, "type", out var type)) return null!;
            switch (type)
            {
                case "ping":
                    // One shared instance serves every keep-alive, since a Ping carries no data.
                    return Ping.Instance;
                case "ended":
                    return new Ended(TryStr(root, "reason", out var reason) && reason.Length > 0
                        ? BrowserJson.Prefix(reason, 32) : "closed");
                case "error":
                    return new Error(TryStr(root, "message", out var message) && message.Length > 0
                        ? BrowserJson.Prefix(message, 300) : "The browser didn’t take that.");
                case "copied":
                    return new Copied(TryStr(root, "text", out var text) ? BrowserJson.Prefix(text, 65536) : "");
                case "state":
                    var view = ParseState(root);
                    // A state or frame that fails validation drops the whole message. No partial
                    // message is returned.
                    return view is null ? null! : new State(view);
                case "frame":
                    var frame = ParseFrame(root);
                    return frame is null ? null! : new Frame(frame);
                default:
                    return null!;
            }
        }
        catch (JsonException)
        {
            return null!;
        }
    }

    private static BrowserViewState ParseState(JsonElement obj)
    {
        if (!obj.TryGetProperty("tabs", out var rawTabs) || rawTabs.ValueKind != JsonValueKind.Array) return null!;
        if (!obj.TryGetProperty("control", out var rawControl) || rawControl.ValueKind != JsonValueKind.Object) return null!;
        if (!TryStr(rawControl, "state", out var controlText)) return null!;
        var control = BrowserControls.Parse(controlText);
        // An unknown control state rejects the whole state message rather than leaving control
        // unset.
        if (control is null) return null!;

        var tabs = new List<BrowserTab>();
        var scanned = 0;
        foreach (var entry in rawTabs.EnumerateArray())
        {
            // Every entry counts toward the cap of 64, skipped ones included, so a long array of
            // junk still stops after 64.
            if (scanned++ >= 64) break;
            if (entry.ValueKind != JsonValueKind.Object || !TryStr(entry, "id", out var id) ||
                id.Length == 0 || id.Length > 256) continue;
            var title = TryStr(entry, "title", out var rawTitle) ? BrowserJson.Prefix(rawTitle, 300) : "";
            var url = TryStr(entry, "url", out var rawUrl) ? BrowserJson.Prefix(rawUrl, 4096) : "";
            tabs.Add(new BrowserTab(id, title, url));
        }

        // "ask": the worker's last question, trimmed; blank → null.
        string? ask = null;
        if (TryStr(obj, "ask", out var rawAsk))
        {
            var trimmedAsk = rawAsk.Trim();
            if (trimmedAsk.Length > 0)
                ask = BrowserJson.Prefix(trimmedAsk, 200);
        }

        // "field": which kinds of field sit under the cursor and hold the focus; absent → null.
        BrowserPageFields? fields = null;
        if (obj.TryGetProperty("field", out var rawField) && rawField.ValueKind == JsonValueKind.Object)
            fields = new BrowserPageFields(
                TryStr(rawField, "under", out var under) ? BrowserFieldKinds.Parse(under) : null,
                TryStr(rawField, "focus", out var focus) ? BrowserFieldKinds.Parse(focus) : null);

        // "follow": an absent value means follow on.
        var follow = !obj.TryGetProperty("follow", out var rawFollow) || rawFollow.ValueKind != JsonValueKind.False;

        // "mine": read from the control object; only an explicit true counts.
        var mine = rawControl.TryGetProperty("mine", out var rawMine) && rawMine.ValueKind == JsonValueKind.True;

        // "epoch": the control's episode id, read from the control object; absent → null.
        var epoch = TryInt(rawControl, "epoch");

        // "tab": the tab the worker steers — the one its frames show.
        var activeTab = TryStr(obj, "tab", out var rawTab) ? rawTab : null;

        // "dialog": the question the page is holding open.
        BrowserPageDialog? dialog = null;
        if (obj.TryGetProperty("dialog", out var rawDialog) && rawDialog.ValueKind == JsonValueKind.Object)
            dialog = ParseDialog(rawDialog);

        return new BrowserViewState(tabs, activeTab, follow, new BrowserControlState(control.Value, mine, epoch),
                                    ask, fields, dialog);
    }

    /// A page dialog: accounts capped at 20, name and e-mail at 200 each, a Prompt's default at 2000;
    /// an Accounts dialog without accounts → null.
    private static BrowserPageDialog? ParseDialog(JsonElement d)
    {
        if (TryInt(d, "id") is not { } id) return null;
        if (!TryStr(d, "kind", out var kindText) || BrowserPageDialogKinds.Parse(kindText) is not { } kind)
            return null;
        var accounts = new List<BrowserDialogAccount>();
        if (d.TryGetProperty("accounts", out var rawAccounts) && rawAccounts.ValueKind == JsonValueKind.Array)
        {
            var scanned = 0;
            foreach (var a in rawAccounts.EnumerateArray())
            {
                // As with tabs, malformed entries count toward the cap of 20.
                if (scanned++ >= 20) break;
                if (a.ValueKind != JsonValueKind.Object) continue;
                var name = TryStr(a, "name", out var n) ? BrowserJson.Prefix(n, 200) : "";
                var email = TryStr(a, "email", out var e) ? BrowserJson.Prefix(e, 200) : "";
                // An account is kept when it has a name or an e-mail; one with both empty is
                // dropped.
                if (name.Length != 0 || email.Length != 0) accounts.Add(new BrowserDialogAccount(name, email));
            }
        }
        // This check runs after filtering, so an Accounts dialog whose entries were all blank or
        // malformed is rejected.
        if (kind == BrowserPageDialogKind.Accounts && accounts.Count == 0) return null;
        // The default is not trimmed, so leading and trailing spaces in a Prompt's default
        // survive.
        var defaultText = kind == BrowserPageDialogKind.Prompt && TryStr(d, "default", out var def)
            ? BrowserJson.Prefix(def, 2000) : null;
        return new BrowserPageDialog(id, kind,
            TrimmedField("site", 253),
            TrimmedField("message", 2000) ?? "",
            defaultText,
            TrimmedField("title", 300),
            accounts);

        string? TrimmedField(string key, int limit)
        {
            if (!TryStr(d, key, out var raw)) return null;
            var trimmed = raw.Trim();
            return trimmed.Length != 0 ? BrowserJson.Prefix(trimmed, limit) : null;
        }
    }

    private static BrowserFrame ParseFrame(JsonElement obj)
    {
        // Sequence numbers start at 1, and zero or negative is rejected.
        if (TryInt(obj, "seq") is not { } seq || seq < 1) return null!;
        if (TryDouble(obj, "width") is not { } width ||
            !double.IsFinite(width) || width <= 0 || width > 8192) return null!;
        if (TryDouble(obj, "height") is not { } height ||
            !double.IsFinite(height) || height <= 0 || height > 8192) return null!;
        if (!TryStr(obj, "image", out var image)) return null!;
        // The size check runs on the whole data URL before any decoding. The payload must start
        // with the base64 form of the JPEG start bytes.
        if (Encoding.UTF8.GetByteCount(image) > 4194304 ||
            !image.StartsWith(JpegHead, StringComparison.Ordinal)) return null!;
        byte[] jpeg;
        try
        {
            // The slice starts after JpegPrefix, not JpegHead, so the checked start bytes are
            // decoded as part of the image.
            jpeg = Convert.FromBase64String(image[JpegPrefix.Length..]);
        }
        catch (FormatException)
        {
            return null!;
        }
        // Decoded data of four bytes or fewer is rejected.
        if (jpeg.Length <= 4) return null!;
        var activeTab = TryStr(obj, "tab", out var rawTab) ? rawTab : null;
        var epoch = TryInt(obj, "epoch");
        return new BrowserFrame(seq, activeTab, epoch, width, height, jpeg);
    }

    private static bool TryStr(JsonElement obj, string key, out string value)
    {
        if (obj.TryGetProperty(key, out var element) && element.ValueKind == JsonValueKind.String)
        {
            value = element.GetString() ?? "";
            return true;
        }

        value = "";
        return false;
    }

    private static double? TryDouble(JsonElement obj, string key)
        => obj.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetDouble(out var d) ? d : null;

    /// <summary>A number property, provided it is finite and in Int32 range; truncated to a whole number.</summary>
    private static int? TryInt(JsonElement obj, string key)
    {
        if (TryDouble(obj, key) is not { } number) return null;
        if (!double.IsFinite(number) || Math.Abs(number) >= 9e15) return null;
        if (number is < int.MinValue or > int.MaxValue) return null;
        // The cast truncates toward zero, so 3.9 gives 3 and -3.9 gives -3.
        return (int)number;
    }

    private const string JpegPrefix = "data:image/jpeg;base64,";
    private const string JpegHead = JpegPrefix + "/9j/";

    public sealed record State(BrowserViewState View) : BrowserServerMessage;
    public sealed record Frame(BrowserFrame Data) : BrowserServerMessage;
    public sealed record Ended(string Reason) : BrowserServerMessage;        // browser closed or detached
    public sealed record Error(string Message) : BrowserServerMessage;       // the page didn't take a command
    public sealed record Ping : BrowserServerMessage {                       // keeps the pipe open
        public Ping() { }
        public static readonly Ping Instance = new();
    }

    public sealed record Copied(string Text) : BrowserServerMessage;                // what the page said to the clipboard
}
