using Taltedex.Core.Model;

namespace Taltedex.Core.Heads;

/// <summary>
/// The picker's view-model: an editable head record, generated ideas
/// tried out in preview cards, and the style save/apply loop.
/// Persistence and randomness are handed in as delegates, so callers
/// wire storage and tests can drive it directly.
/// </summary>
public sealed class EditHeadModel
{
    readonly Func<string?> _readStyle;
    readonly Action<string> _writeStyle;
    public Bot Bot { get; }
    // The persona theme's label when the saved head uses it; null otherwise.
    public string? OtherTheme { get; }
    /// <summary>The look picked for this bot: every idea roll starts from it.</summary>
    public HeadRecord Start { get; }
    public HeadRecord? Draft { get; private set; }
    public string About { get; }
    // The words last typed, so the UI can echo them back decorated.
    public string Words { get; private set; } = "";
    // What the last Describe call understood; null when the typed words
    // are blank, empty when nothing in the words matched.
    public List<string>? Understood { get; private set; }

    /// <summary>SetWhole and Describe push the old draft here for <see cref="UndoLast"/>.</summary>
    public HeadRecord? Undo { get; private set; }
    public StoredHeadState Opened { get; }
    public int Revision { get; private set; }
    /// <summary>Bumps on Shuffle and on a theme change, refreshing the ideas.</summary>
    public int Round { get; private set; }
    public string? Notice { get; private set; }
    public bool Saving { get; private set; }
    /// <summary>The bot's saved picking style, when one is set.</summary>
    public HeadRecord? Style { get; private set; }
    public event Action? Changed;

    (int Round, string Theme, List<HeadRecord> Heads)? _ideaCache;

    /// <param name="readStyle">Reads this bot's saved style JSON (or null).</param>
    /// <param name="writeStyle">Writes this bot's style JSON.</param>
    public EditHeadModel(Bot bot, StoredHeadState opened, Func<string?>? readStyle = null, Action<string>? writeStyle = null)
    {
        Bot = bot;
        About = bot.Name + " " + bot.Description;
        Opened = opened;
        _readStyle = readStyle ?? (() => null);
        _writeStyle = writeStyle ?? (_ => { });

        if (opened.Saved && HeadRecord.Parse(opened.Record) is { } saved)
        {
            OtherTheme = saved.Theme == "persona"
                ? HeadLabels.Themes["persona"]
                : null;
            // Start is kept in its ForSaving form so comparing it with later ForSaving drafts is
            // like for like.
            Start = saved.ForSaving;
        }
        else
        {
            Start = HeadRecord.DefaultRecord(bot.Name);
        }
        // The draft starts equal to Start, so HasChanges begins false.
        Draft = Start;
        Revision = opened.Revision;
        var styleText = _readStyle();
        Style = styleText != null ? HeadRecord.Parse(J.Parse(styleText)) : null;
    }

    public bool HasChanges => Draft != Start;

    // Cached for the current round and theme.
    public List<HeadRecord> Ideas
    {
        get
        {
            // The cache key includes the draft's theme, so a theme change also invalidates cached
            // ideas.
            if (_ideaCache is { } cached && cached.Round == Round && cached.Theme == Draft!.Theme)
                return cached.Heads;
            var heads = HeadRecord.Ideas(Bot.Name, About, Round, Draft!.Theme).Select(h => h.ForSaving).ToList();
            _ideaCache = (Round, Draft!.Theme, heads);
            return heads;
        }
    }

    void Touch() => Changed?.Invoke();

    public void Set(Action<HeadRecord> change)
    {
        Notice = null;
        // Any direct edit ends the describe session, so the next typed text builds on this draft.
        _describeBase = null;
        // Copy before handing the draft to the change, since records here are mutated in place and
        // Start or Undo may share the same instance; without it HasChanges could stay false after
        // an edit.
        var current = Draft! with { };
        change(current);
        current.Hat = "none"; // hats come from the shuffle only
        Draft = current;
        Touch();
    }

    public void SetWhole(HeadRecord head)
    {
        Notice = null;
        _describeBase = null;
        Undo = Draft;
        Draft = head.ForSaving;
        Touch();
    }

    public void Shuffle(Func<double>? random = null)
    {
        SetWhole(HeadRecord.Roll(random ?? Random.Shared.NextDouble, Draft!.Theme));
        // The round is bumped after the roll so Ideas rebuilds for the new round. Listeners are
        // notified twice, once by SetWhole and once here.
        Round++;
        Touch();
    }

    /// <summary>The head moved to the given theme: shape and matrix heads have
    /// no background, any other theme gets a dark one in place of none; the
    /// form carries over as the nearest one the new theme offers.</summary>
    public static HeadRecord Themed(HeadRecord head, string theme)
    {
        var themed = head with { Theme = theme };
        if (theme == "shape" || theme == "matrix") themed.Tile = "none";
        else if (themed.Tile == "none") themed.Tile = "dark";
        if (theme == "matrix") themed.Form = HeadWire.Name(MatrixSilhouettes.FromStored(head.Form));
        else if (!HeadRecord.Forms.Contains(themed.Form)) themed.Form = MatrixSilhouettes.ShapesForm(MatrixSilhouettes.FromStored(head.Form));
        return themed;
    }

    public void PickTheme(string theme)
    {
        if (theme == Draft!.Theme) return;
        Notice = null;
        _describeBase = null;
        Draft = Themed(Draft!, theme) with { Hat = "none" };
        Round++;
        Touch();
    }

    // Typed descriptions in one session all apply to the head picked before
    // the first of them; Undo goes back to that head.
    HeadRecord? _describeBase;

    public void Describe(string text)
    {
        Words = text;
        var d = HeadDescribe.Describe(text);
        Understood = text.Trim().Length == 0 ? null : d.Understood;
        // Base and Undo are captured only on the first call that matches anything, so Undo returns
        // to the head picked before typing began.
        if (_describeBase == null)
        {
            // Nothing matched and no session yet: the draft is left alone, but listeners still
            // hear about it so the hint text updates.
            if (d.Understood.Count == 0)
            {
                Touch();
                return;
            }
            _describeBase = Draft;
            Undo = Draft;
        }
        Notice = null;
        // Each call starts from a fresh copy of the session base, so a new description replaces
        // the last one's result instead of piling onto it.
        var chosen = _describeBase! with { };
        chosen.ApplyDescribed(d.Parts);
        // a matrix has no background; a shape keeps what it has; anything
        // else gets a dark one in place of none
        if (chosen.Theme == "matrix") chosen.Tile = "none";
        else if (chosen.Theme != "shape" && chosen.Tile == "none") chosen.Tile = "dark";
        // a theme the picker doesn't offer falls back to the base head's
        if (!HeadLabels.OfferedThemes.Contains(chosen.Theme)) chosen.Theme = _describeBase!.Theme;
        Draft = chosen.ForSaving;
        Touch();
    }

    /// <summary>What the last Describe call understood, in words; null when
    /// nothing has been typed.</summary>
    public string? UnderstoodWords => Understood is { } u
        ? (u.Count == 0 ? "Try a color, an animal, a mood, or what the bot does." : "Got it: " + string.Join(", ", u))
        : null;

    public void Remix(Func<double>? random = null)
    {
        var rnd = random ?? Random.Shared.NextDouble;
        // With rnd in [0, 1), the seed runs from 1 to 1000000 and is never 0. For example, 0.25
        // gives 1 + 250000 = 250001.
        SetWhole(Draft! with { Seed = 1 + (int)Math.Floor(rnd() * 1000000) });
    }

    public void UndoLast()
    {
        // Undo holds one level only and is cleared once used.
        if (Undo == null) return;
        Draft = Undo;
        Undo = null;
        _describeBase = null;
        Touch();
    }

    public void SetStyle()
    {
        // The write happens before Style is set, so a throwing writer leaves Style unchanged.
        _writeStyle(Draft!.Stored().ToJsonString());
        Style = Draft;
        Touch();
    }

    public void UseStyle()
    {
        if (Style is { } s) SetWhole(Draft!.ApplyingStyle(s));
    }

    public string[] Palette
    {
        get
        {
            if (Draft!.Theme is "shape" or "matrix") return HeadRecord.PickerShapeColors;
            // A current color the picker doesn't list is appended so it still shows as selected.
            var current = HeadRecord.Offered(Draft.Color);
            return HeadRecord.PickerThemeColors.Contains(current)
                ? HeadRecord.PickerThemeColors
                : [.. HeadRecord.PickerThemeColors, current];
        }
    }

    public List<(string Label, string[] Options, Dictionary<string, string> Labels, string Field)> Strips =>
        Draft!.Theme switch
        {
            "robot" =>
            [
                ("Head", HeadRecord.OfferedShapes.Contains(Draft.Shape) ? HeadRecord.OfferedShapes : [.. HeadRecord.OfferedShapes, Draft.Shape], HeadLabels.Shapes, "shape"),
                ("Visor", HeadRecord.Visors, HeadLabels.Visors, "visor"),
                ("Shell", HeadRecord.Shells, HeadLabels.Shells, "shell")
            ],
            "dots" => [("Pattern", HeadRecord.Patterns, HeadLabels.Patterns, "pattern")],
            "shape" => [("Shape", HeadRecord.Forms, HeadLabels.Forms, "form")],
            "matrix" => [("Shape", HeadRecord.Outlines, HeadLabels.Outlines, "form")],
            _ => []
        };

    public static HeadRecord With(HeadRecord head, string field, string value)
    {
        var copy = head with { };
        Assign(copy, field, value);
        return copy;
    }

    /// <summary>
    /// An unknown field reads as "", and Assign ignores it.
    /// </summary>
    public static string Field(HeadRecord head, string field) => field switch
    {
        "shape" => head.Shape,
        "visor" => head.Visor,
        "shell" => head.Shell,
        "pattern" => head.Pattern,
        "form" => head.Form,
        "antenna" => head.Antenna,
        "ears" => head.EarsKind,
        "tile" => head.Tile,
        "color" => head.Color,
        _ => ""
    };

    public static void Assign(HeadRecord head, string field, string value)
    {
        switch (field)
        {
            case "shape": head.Shape = value; break;
            case "visor": head.Visor = value; break;
            case "shell": head.Shell = value; break;
            case "pattern": head.Pattern = value; break;
            case "form": head.Form = value; break;
            case "antenna": head.Antenna = value; break;
            case "ears": head.EarsKind = value; break;
            case "tile": head.Tile = value; break;
            case "color": head.Color = value; break;
        }
    }

    /// <param name="mirror">Renders the mirrored head image;
    /// null skips, a thrown render is swallowed (a missed mirror isn't a
    /// bad save).</param>
    public async Task<bool> SaveAsync(RpcCall rpc, HeadRecord? record, Func<Head, Task<byte[]>>? mirror = null)
    {
        Saving = true;
        Notice = null;
        Touch();
        try
        {
            // The held revision goes to the store for its check, and the store's returned revision
            // replaces it.
            Revision = await HeadStore.SaveAsync(rpc, Bot.Name, record, Revision);
            if (record == null)
            {
                // auto-un-mirror on deselect
                _ = HeadStore.MirrorAsync(rpc, Bot.Name, null);
            }
            else if (mirror != null)
            {
                // mirror the saved head
                var head = record.ForSaving.Head;
                byte[]? png = null;
                try { png = await mirror(head); }
                catch (Exception) { } // a failed mirror isn't a failed save
                // A failed render leaves png null, and no mirror is sent.
                if (png != null)
                    _ = HeadStore.MirrorAsync(rpc, Bot.Name, HeadStore.MirrorDataUrl(head, png));
            }
            return true;
        }
        catch (HeadSaveException e)
        {
            // On a revision clash the server's revision is adopted, so a retry carries the current
            // one.
            if (e.ActualRevision is { } actual) Revision = actual;
            Notice = e.Message;
            return false;
        }
        finally
        {
            // Runs on success, on a clash and on any other exception, which still propagates.
            Saving = false;
            Touch();
        }
    }
}
