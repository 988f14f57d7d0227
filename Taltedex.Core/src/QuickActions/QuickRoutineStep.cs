/*
 * Models one step of a quick routine as a flat record that keeps Kind as a raw string, so steps
 * with kinds this code does not recognize still load, compare and save unchanged. Create builds a
 * step from a typed kind, and KnownKind maps the stored string back. Summary uses KnownKind to
 * choose which name fields make up a short label. Read and ToJson convert to and from JSON
 * objects, and an absent key stands for a null field. Equality compares every field through the
 * shared QuickTileJson.Text comparer, while the hash uses only Id.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.QuickActions;

public sealed record QuickRoutineStep
{
    public required string Id
    {
        get;
        init;
    }

    public required string Kind
    {
        get;
        init;
    }

    public string? Bot
    {
        get;
        init;
    }

    public string? BotName
    {
        get;
        init;
    }

    public string? Message
    {
        get;
        init;
    }

    public string? Command
    {
        get;
        init;
    }

    public string? Job
    {
        get;
        init;
    }

    public string? JobName
    {
        get;
        init;
    }

    public string? Page
    {
        get;
        init;
    }

    public string? PageName
    {
        get;
        init;
    }

    public string? Pin
    {
        get;
        init;
    }

    /// <summary>Display title for an "Open tile" step.</summary>
    public string? PinName
    {
        get;
        init;
    }

    /// <summary>
    /// Null when Parse does not map Kind to a known value; Summary then falls back to its default
    /// label.
    /// </summary>
    public QuickRoutineStepKind? KnownKind => QuickRoutineStepKinds.Parse(this.Kind);

    public static QuickRoutineStep Create(
        QuickRoutineStepKind kind,
        string? id = null,
        string? bot = null,
        string? botName = null,
        string? message = null,
        string? command = null,
        string? job = null,
        string? jobName = null,
        string? page = null,
        string? pageName = null,
        string? pin = null,
        string? pinName = null)
    {
        // Without an id, a fresh GUID in upper-case text becomes the Id, so each created step gets
        // its own Id unless the caller supplies one.
        return new QuickRoutineStep
        {
            Id = id ?? Guid.NewGuid().ToString().ToUpperInvariant(),
            Kind = QuickRoutineStepKinds.Raw(kind),
            Bot = bot,
            BotName = botName,
            Message = message,
            Command = command,
            Job = job,
            JobName = jobName,
            Page = page,
            PageName = pageName,
            Pin = pin,
            PinName = pinName,
        };
    }

    public string Summary
    {
        get
        {
            // Each case prefers the display name, then the raw identifier, then a generic word;
            // for example, a RunJob step with Job set and JobName null reads "Run " followed by
            // Job.
            switch (this.KnownKind)
            {
                case QuickRoutineStepKind.RunJob:
                    return "Run " + (this.JobName ?? this.Job ?? "job");

                case QuickRoutineStepKind.Send:
                    return this.SendSummary();

                case QuickRoutineStepKind.SlashCommand:
                    return (this.Command ?? "/command") + " to " + (this.BotName ?? this.Bot ?? "bot");

                case QuickRoutineStepKind.OpenPage:
                    return "Open " + (this.PageName ?? this.Page ?? "page");

                case QuickRoutineStepKind.OpenChat:
                    return "Open " + (this.BotName ?? this.Bot ?? "chat");

                // Only PinName feeds this label; Pin itself is not used here.
                case QuickRoutineStepKind.OpenTile:
                    return "Open " + (this.PinName ?? "tile");

                default:
                    return "Unknown step";
            }
        }
    }

    private string SendSummary()
    {
        var target = this.BotName ?? this.Bot ?? "bot";
        // A missing or whitespace-only message counts as empty and gives the short form without
        // quotes.
        var trimmed = (this.Message ?? "").Trim();
        if (trimmed.Length == 0)
        {
            return "Send to " + target;
        }

        // Long messages are cut to their first 24 characters with no ellipsis, so a 30-character
        // message shows characters 0 through 23.
        var head = trimmed.Length > 24
            ? trimmed.Substring(0, 24)
            : trimmed;
        return "Send “" + head + "” to " + target;
    }

    public bool Equals(QuickRoutineStep? other)
    {
        static bool Same(string? a, string? b) =>
            QuickTileJson.Text.Equals(a, b);

        return ReferenceEquals(this, other)
            || (other is not null
                && Same(this.Id, other.Id)
                && Same(this.Kind, other.Kind)
                && Same(this.Bot, other.Bot)
                && Same(this.BotName, other.BotName)
                && Same(this.Message, other.Message)
                && Same(this.Command, other.Command)
                && Same(this.Job, other.Job)
                && Same(this.JobName, other.JobName)
                && Same(this.Page, other.Page)
                && Same(this.PageName, other.PageName)
                && Same(this.Pin, other.Pin)
                && Same(this.PinName, other.PinName));
    }

    /// <summary>
    /// Hashing only Id stays consistent with Equals, because equal steps always have an equal Id
    /// under the same comparer.
    /// </summary>
    public override int GetHashCode() => QuickTileJson.Text.GetHashCode(this.Id);

    internal static QuickRoutineStep? Read(System.Text.Json.JsonElement el)
    {
        if (el.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            return null;
        }

        var f = QuickTileJson.Fields(el);
        var ok = true;
        string? Str(string key)
        {
            // A missing key or a JSON null yields a null field; any other non-string value marks
            // the whole object as invalid.
            if (!f.TryGetValue(key, out var v) || v.ValueKind is System.Text.Json.JsonValueKind.Undefined or System.Text.Json.JsonValueKind.Null)
            {
                return null;
            }

            if (v.ValueKind != System.Text.Json.JsonValueKind.String)
            {
                ok = false;
                return null;
            }

            return v.GetString();
        }

        var id = Str("id");
        var kind = Str("kind");
        // Id and kind are required; checking ok here also catches a non-string id or kind before
        // the optional fields are read.
        if (!ok || id is null || kind is null)
        {
            return null;
        }

        var step = new QuickRoutineStep
        {
            Id = id,
            Kind = kind,
            Bot = Str("bot"),
            BotName = Str("botName"),
            Message = Str("message"),
            Command = Str("command"),
            Job = Str("job"),
            JobName = Str("jobName"),
            Page = Str("page"),
            PageName = Str("pageName"),
            Pin = Str("pin"),
            PinName = Str("pinName"),
        };

        // ok is checked again because reading the optional fields can clear it; for example,
        // "bot": 5 makes Read return null rather than a step with Bot null.
        return ok ? step : null;
    }

    internal JsonObject ToJson()
    {
        JsonObject o = new()
        {
            ["id"] = this.Id,
            ["kind"] = this.Kind,
        };
        // Null fields are left out instead of being written as JSON null, and Read treats a
        // missing key as null, so every field survives a write and read.
        void Put(string key, string? value)
        {
            if (value is not null)
            {
                o[key] = value;
            }
        }

        Put("bot", this.Bot);
        Put("botName", this.BotName);
        Put("message", this.Message);
        Put("command", this.Command);
        Put("job", this.Job);
        Put("jobName", this.JobName);
        Put("page", this.Page);
        Put("pageName", this.PageName);
        Put("pin", this.Pin);
        Put("pinName", this.PinName);
        return o;
    }
}
