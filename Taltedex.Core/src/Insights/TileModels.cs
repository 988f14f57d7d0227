/*
 * Decides, for one tile's scheduled job, whether to pin a model and fallback, take them off, or
 * leave the job alone, and builds the settings texts around that choice. Desired compares the
 * job's current pin (from PinOf) with the tile's override, the shared default, the fallback pick
 * and the record of what was last written. That record is the only way it tells its own pin from
 * one set by hand or by the bot. It returns a Plan: Updates gives the JSON fields to send to the
 * job, and Record is what should be stored once the write succeeds. The other methods turn picks
 * and jobs into names, subtitles, the popover's short list, and the toast and footer texts.
 */
using System.Text.Json.Nodes;
using Taltedex.Core.Composer;

namespace Taltedex.Core.Insights;

/// <summary>
/// The model pick for the tiles' own jobs: one model, and an optional fallback, for every tile the user
/// hasn't picked their own for. Untouched, a tile's job runs its bot's own model and falls back as that
/// bot does now.
///
/// The fallback applies only to a picked model.
/// </summary>
public static class TileModels
{
    /// <summary>
    /// Row values shown when nothing is picked; DefaultValue and FallbackValue return them for a
    /// null pick.
    /// </summary>
    public const string EachBotsModel = "Each Bot’s Own Model";
    public const string EachBotsFallback = "Each Bot’s Own Fallback";
    public const string DefaultFooter =
        "Separate from your bots’ chat model. A cheaper, faster model usually handles tile updates well.";

    /// <summary>What happens to the job's fallback chain when a plan is written.</summary>
    public enum FallbackAction
    {
        /// <summary>
        /// Leave writes no fallback_providers key at all, Clear writes it as null, and Set writes
        /// it as a one-item array.
        /// </summary>
        Leave = 0,
        Set = 1,
        Clear = 2,
    }

    /// <summary>
    /// One change to a job: the model to pin (none takes the pin off), what to do with its fallback chain,
    /// the fallback to set, and the record of what was written.
    /// </summary>
    public sealed record Plan(TileModelPick? Pin, FallbackAction Fallback, TileModelPick? FallbackPick, TileModelApplied? Record)
    {
        /// <summary>The job's fields to write; an empty provider is sent as none.</summary>
        public JsonObject Updates()
        {
            // model and provider are always present, so a null Pin sends both as null, which is
            // how a pin comes off; a pin whose provider is the empty string also sends provider as
            // null.
            JsonObject json = new JsonObject
            {
                ["model"] = Pin?.Model,
                ["provider"] = Pin is null || Pin.Provider.Length == 0 ? null : Pin.Provider,
            };

            switch (Fallback)
            {
                case FallbackAction.Set:
                    // Set with no FallbackPick adds no fallback key, so it writes the same fields
                    // as Leave.
                    if (FallbackPick is not null)
                    {
                        json["fallback_providers"] = new JsonArray(FallbackPick.ToJson());
                    }

                    break;
                case FallbackAction.Clear:
                    json["fallback_providers"] = null;
                    break;
                case FallbackAction.Leave:
                    break;
            }

            return json;
        }
    }

    /// <summary>A script-only tile has no model at all, so it keeps out of this.</summary>
    public static bool IsScriptOnly(TileCronJob job) => TileJobs.IsScriptOnly(job);

    /// <summary>
    /// The model a job is pinned to, read off the job as it stands: the value its model row showed, any
    /// provider beside it. Null when the job has no model of its own. One pin is whatever the job holds,
    /// whoever set it; the record (<see cref="TileModelApplied"/>) is what tells a pin Taltedex wrote apart.
    /// </summary>
    public static TileModelPick? PinOf(TileCronJob job)
    {
        // A missing or whitespace-only model counts as no pin; the provider is not trimmed, and a
        // missing one becomes the empty string.
        string? model = job.Model?.Trim();
        return string.IsNullOrEmpty(model) ? null : new TileModelPick(job.Provider ?? "", model!);
    }

    /// <summary>Whether the job is pinned to the pick Taltedex last wrote, so moving to a new one is ours to change.</summary>
    public static bool IsAppPin(TileCronJob job, TileModelApplied applied) =>
        PinOf(job) is { } pin && applied is not null && pin.Same(applied.Pin);

    /// <summary>
    /// What, if anything, to change on one job. The tile's own override, given, wins over <paramref name="defaultPick"/>
    /// whatever it holds, and a job pinned to a model in some other way (its bot's, by hand) is left alone.
    /// No picked model anywhere takes our own pin off, back to the bot's own model.
    /// </summary>
    /// <remarks><paramref name="carriedFallbacks"/> is what the job carries now; null when unknown, and then the record stands in for it.</remarks>
    public static Plan? Desired(TileCronJob job, TileModelPick? overridePick, TileModelPick? defaultPick, TileModelPick? fallbackPick, TileModelApplied? applied, IReadOnlyList<TileModelPick>? carriedFallbacks = null)
    {
        if (IsScriptOnly(job))
        {
            return null;
        }

        TileModelPick? pin = PinOf(job);
        // applied may be null here; IsAppPin checks for that itself and returns false.
        bool adopted = IsAppPin(job, applied!);

        // A pin with no matching record (the bot's own or set by hand) is replaced only by this
        // tile's own override; the shared default never displaces it.
        if (overridePick is null && pin is not null && !adopted)
        {
            return null;
        }

        // The override wins even over an adopted pin. Example: override null, default m, no pin on
        // the job gives chosen m; override n with the same default gives n.
        TileModelPick? chosen = overridePick ?? defaultPick;
        if (chosen is null)
        {
            // With nothing picked and our own pin sitting there (we wrote it, or it's still the pick Taltedex
            // last wrote), come off it and back to the bot's own model, and off the chain we put there; a
            // hand-set or the bot's own pin is left alone.
            if (pin is null || !adopted)
            {
                return null;
            }

            // Clear only when a fallback was recorded and the job still carries it, or what it
            // carries is unknown; a chain already gone is left alone.
            bool chained = applied?.Fallback is not null && SentFallbackStands(carriedFallbacks, applied);
            // Record is null, so Wrote drops this job's record and later passes no longer treat
            // the job as ours.
            return new Plan(null, chained ? FallbackAction.Clear : FallbackAction.Leave, null, null);
        }

        bool sameModel = pin is not null && pin.Same(chosen);

        // A fallback the user set takes the job's fallback whatever carries it now, the bot's own or the
        // one we put there; the job already runs the chosen model and holds it, so left as it is there's
        // nothing to write.
        if (fallbackPick is not null)
        {
            // The record is passed only for an adopted pin, so when carried is unknown a record of
            // a pin we no longer hold cannot vouch for the fallback. Example: job on m, chosen m,
            // fallback f, carried [f] gives no plan; carried [f, g] gives a Set, since only a
            // single matching entry counts.
            if (sameModel && FallbackMatches(carriedFallbacks, fallbackPick, adopted ? applied : null))
            {
                return null;
            }

            // The record keeps both picks, so a later pass can recognise this pin and this chain
            // as its own.
            return new Plan(chosen, FallbackAction.Set, fallbackPick, new TileModelApplied(chosen, fallbackPick));
        }

        // A pin we wrote, with no fallback picked now, comes off the chain we put there as well. A chain
        // no longer on the job is left alone.
        if (adopted && applied?.Fallback is not null && SentFallbackStands(carriedFallbacks, applied))
        {
            // The model stays pinned (it may be unchanged) and the chain is cleared; the new
            // record drops the fallback so the next pass won't clear it again.
            return new Plan(chosen, FallbackAction.Clear, null, new TileModelApplied(chosen, null));
        }

        // Otherwise only a new model needs writing.
        return sameModel ? null : new Plan(chosen, FallbackAction.Leave, null, new TileModelApplied(chosen, null));
    }

    /// <summary>Whether a job already runs the fallback, whoever carries it; without what it carries, the record decides.</summary>
    private static bool FallbackMatches(IReadOnlyList<TileModelPick>? carried, TileModelPick fallback, TileModelApplied? applied)
    {
        if (carried is not null)
        {
            // A known list must hold exactly the one fallback; an empty list or any extra entry
            // counts as not matching.
            return carried.Count == 1 && carried[0].Same(fallback);
        }

        // With nothing known about the job, only a recorded fallback equal to the pick counts as a
        // match.
        return applied?.Fallback is not null && applied.Fallback.Same(fallback);
    }

    /// <summary>
    /// Whether a job still runs the chain Taltedex last wrote, so taking it off is ours to do; not knowing
    /// what the job carries counts as carrying it.
    /// </summary>
    private static bool SentFallbackStands(IReadOnlyList<TileModelPick>? carried, TileModelApplied applied)
    {
        if (applied?.Fallback is not { } sent)
        {
            return false;
        }

        // Unlike FallbackMatches, any matching entry counts here, even beside others, and an
        // unknown list counts as still carrying it.
        return carried is null || carried.Any(c => c.Same(sent));
    }

    /// <summary>How a model reads in the settings: its display name.</summary>
    public static string Name(TileModelPick pick) => ModelNames.DisplayModelName(pick.Model);

    /// <summary>What the tile's job runs on: the bot's model when nothing is pinned.</summary>
    public static string? RunningName(TileCronJob job, string? botModel)
    {
        if (IsScriptOnly(job))
        {
            return null;
        }

        if (PinOf(job) is { } pin)
        {
            return Name(pin);
        }

        // An unpinned job shows the bot's model as given, trimmed, not passed through ModelNames;
        // a blank bot model returns null and the subtitle then shows only the status.
        return string.IsNullOrWhiteSpace(botModel) ? null : botModel!.Trim();
    }

    /// <summary>
    /// How long ago a tile last updated, and what it runs on, e.g. "41m ago · GPT-5.5".
    /// </summary>
    public static string UpdatesSubtitle(TileCronJob job, string? botModel, DateTimeOffset? now = null)
    {
        // now defaults to the local clock; passing a fixed time gives a repeatable text.
        string status = TileJobs.Status(job, now ?? DateTimeOffset.Now);
        string? running = RunningName(job, botModel);
        return running is null ? status : $"{status} · {running}";
    }

    /// <summary>The Model tab's subtitle: the model pinned on the job, else the bot's own plus where it comes from.</summary>
    public static string ModelSubtitle(TileCronJob job, string botName, string? botModel)
    {
        if (IsScriptOnly(job))
        {
            return "A script, no model";
        }

        if (PinOf(job) is { } pin)
        {
            return Name(pin);
        }

        // A blank bot model still names the bot, e.g. "Scout’s own model"; otherwise "gpt-x ·
        // Scout’s model".
        return string.IsNullOrWhiteSpace(botModel) ? $"{botName}’s own model" : $"{botModel} · {botName}’s model";
    }

    /// <summary>"Use Tile Default (…)" for the picked model, falling back to the bot's own when nothing's picked.</summary>
    public static string UseDefaultTitle(TileModelPick? defaultPick, string botName, string? botModel) =>
        defaultPick is not null
            ? $"Use Tile Default ({Name(defaultPick)})"
            : string.IsNullOrWhiteSpace(botModel)
                ? $"Use Tile Default ({botName}’s Model)"
                : $"Use Tile Default ({botModel})";

    /// <summary>
    /// The popover's short list, most likely first: the model on the tile, the bookmarks, then what was
    /// used recently, with the catalog only when nothing else is there. Bookmarks arrive as
    /// "provider::model", the key the bookmark sets use.
    /// </summary>
    public static List<TileModelPick> ShortList(IEnumerable<string> favorites, IEnumerable<TileModelPick> recents, IEnumerable<TileModelPick> catalog, TileModelPick? keep, int limit = 6)
    {
        List<TileModelPick> list = new List<TileModelPick>();

        void take(TileModelPick pick)
        {
            // Entries with an empty model are skipped, and duplicates are matched by exact model
            // text and provider ignoring case, so the first occurrence keeps its place.
            if (pick.Model.Length == 0 || list.Any(x => x.Model == pick.Model && string.Equals(x.Provider, pick.Provider, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            list.Add(pick);
        }

        // The tile's current model goes first, so the list always shows what is running when there
        // is room.
        if (keep is not null)
        {
            take(keep);
        }

        foreach (string key in favorites)
        {
            // Split on the first "::"; a key without it is skipped. Example: "openai::a::b" gives
            // provider "openai" and model "a::b".
            int split = key.IndexOf("::", StringComparison.Ordinal);
            if (split >= 0)
            {
                take(new TileModelPick(key[..split], key[(split + 2)..]));
            }
        }

        foreach (TileModelPick pick in recents)
        {
            take(pick);
        }

        // The catalog is consulted only when nothing beyond the kept model was added. Example:
        // keep set, no bookmarks or recents, so the count is 1 and the catalog fills the list.
        if (list.Count <= (keep is null ? 0 : 1))
        {
            foreach (TileModelPick pick in catalog)
            {
                take(pick);
            }
        }

        // Truncation happens after deduplication; a negative limit gives an empty list.
        return list.Take(Math.Max(0, limit)).ToList();
    }

    /// <summary>The model row's value: a picked model's name, "Each Bot's Own Model" when none.</summary>
    public static string DefaultValue(TileModelPick? chosen) => chosen is null ? EachBotsModel : Name(chosen);

    /// <summary>The fallback row's value: a picked model's name, "Each Bot's Own Fallback" when none.</summary>
    public static string FallbackValue(TileModelPick? chosen) => chosen is null ? EachBotsFallback : Name(chosen);

    /// <summary>The toast's words after applying; a failure outranks the count.</summary>
    public static string AppliedWords(int changed, IReadOnlyList<string> failed)
    {
        // Any failure replaces the count message, and only the first failure's text is shown.
        // Example: changed 2, two failures give "Couldn’t change 2 tiles: <first failure> 2 other
        // tiles were changed."
        if (failed.Count > 0)
        {
            string tiles = failed.Count == 1 ? "1 tile" : $"{failed.Count} tiles";
            string others = changed == 0 ? "" : " " + (changed == 1 ? "1 other tile was" : $"{changed} other tiles were") + " changed.";
            return $"Couldn’t change {tiles}: {failed[0]}{others}";
        }

        return changed switch
        {
            0 => "No tile’s job needed a change.",
            1 => "1 tile’s job changed.",
            _ => $"{changed} tiles’ jobs changed.",
        };
    }

    /// <summary>The Model tab's footer, shifting as the two rows change.</summary>
    public static string Footer(TileModelPick? chosen, TileModelPick? fallback)
    {
        // The first sentence depends only on whether a model is picked; fallback sentences follow
        // depending on both rows.
        List<string> sentences = new List<string>
        {
            chosen is null
                ? "Each tile’s job runs its bot’s own model and falls back as that bot does. A tile’s own model (right-click the tile › Updates › Model) still wins."
                : "Tiles run this model unless a tile has its own (right-click the tile › Updates › Model). A model set on a job by hand or by its bot is kept.",
        };
        if (fallback is not null && chosen is null)
        {
            sentences.Add("This fallback goes only with a picked model: a tile given its own model falls back to it. Tiles on their bot’s own model use that bot’s fallbacks.");
        }
        else if (fallback is not null)
        {
            sentences.Add("The fallback goes with a picked model. Until your gateway’s Taltedex can carry a fallback for each job, a tile on a picked model won’t fall back: if its model fails, the update fails.");
        }
        else if (chosen is not null)
        {
            sentences.Add("A tile on a picked model doesn’t use its bot’s fallbacks: if its model fails, the update fails. Pick a fallback to add one.");
        }

        // Sentences are separated by a blank line each.
        return string.Join("\n\n", sentences);
    }
}
