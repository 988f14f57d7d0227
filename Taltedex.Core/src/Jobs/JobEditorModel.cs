using System.Text.Json.Nodes;
using Taltedex.Core.Net;

namespace Taltedex.Core.Jobs;

/// Everything the job editor knows, modelled once for the app shells.
///
/// This is not a screen. It holds the loaded job, delivery targets, models and field values,
/// and derives the titles, whether the save button is enabled, and what a save sends;
/// the shells only draw it.
public sealed class JobEditorModel
{
    public JobsStore Store { get; }

    /// The job being edited; null for a new one.
    public CronJob? Job { get; private set; }

    /// Id to display name. Backend order, so the two shells show the same rows.
    public IReadOnlyList<(string Id, string DisplayName)> Bots { get; }

    public JobForm Form { get; private set; }
    public JobForm Baseline { get; private set; }

    /// The real target list drives the Targets picker. Reloaded for the profile the editor
    /// is bound to.
    public List<DeliveryTarget> Targets { get; private set; } = new();

    public EditorLoad TargetsState { get; private set; } = EditorLoad.Loading;

    /// The provider list behind the model picker.
    public List<JobModelProvider> Providers { get; private set; } = new();

    public EditorLoad ModelsState { get; private set; } = EditorLoad.Loading;

    public bool Saving { get; private set; }

    public string? Failure { get; set; }

    /// Blueprint field that produced the message, if any — drawn under that field.
    public string? FailedField { get; private set; }

    /// Whether the gateway refused the custom schedule on the last save.
    public bool ScheduleRejected { get; private set; }

    /// The job a *new* editor created, once it did, so a shell can show it and a
    /// test can assert what was made.
    public CronJob? Created { get; private set; }

    /// <summary>
    /// Raised from whatever thread finished the work, including after awaits in the load and save
    /// methods.
    /// </summary>
    public event Action? Changed;

    void Notify() => Changed?.Invoke();

    public JobEditorModel(
        JobsStore store, CronJob? edit,
        IReadOnlyList<(string Id, string DisplayName)> bots, string profile,
        Blueprint? blueprint = null)
    {
        Store = store;
        Job = edit;
        Bots = bots;
        // A new job starts with only the profile set; other fields keep JobForm's defaults.
        var initial = new JobForm { Profile = profile };

        if (edit is not null) initial = FormFor(edit);
        else if (blueprint is not null)
        {
            // A template starts with its seeded field values.
            initial.BlueprintKey = blueprint.Key;
            initial.Slots = SeededSlots(blueprint);
            // Remember the template this profile used, so opening the editor for it again
            // is useful straight away (jobs.py `rememberBlueprint`).
            lock (store.BlueprintsByProfile)
            {
                if (!store.BlueprintsByProfile.TryGetValue(profile, out var list))
                    store.BlueprintsByProfile[profile] = list = new List<Blueprint>();
                // Matching is by key, so opening the same template again does not list it twice.
                if (!list.Any(b => b.Key == blueprint.Key)) list.Add(blueprint);
            }
        }

        Form = initial;
        // Setters change Form in place, so Baseline must not be the same object. IsDirty, Updates,
        // ChooseProfile and Absorb all measure against it.
        Baseline = initial.Copy();
    }

    // ---- building a form from what is known already -------------------------------

    /// What an editor offers before anything has been read off it (jobs.py `editForm`).
    public static JobForm FormFor(CronJob job)
    {
        var form = new JobForm { Profile = job.Owner };
        form.Name = (job.Name ?? "").Trim();
        form.Prompt = job.Prompt ?? "";
        form.Schedule = JobWords.ScheduleExpr(job);
        form.Frequency = JobSchedule.Frequency(form.Schedule);
        var d = (job.Deliver ?? "").Trim();
        // An empty deliver reads as "local", the same value the delivery picker treats as Local.
        form.Deliver = d.Length == 0 ? "local" : d;
        var model = (job.Model ?? "").Trim();
        // A blank model means the default and is held as null. The provider is trimmed and may be
        // empty.
        form.Model = model.Length == 0 ? null : new JobModelChoice((job.Provider ?? "").Trim(), model);
        return form;
    }

    /// Seed values for a new job from a template: fixed fields take their values; optional
    /// fields start empty; a required time begins at 09:00 (jobs.py `slotsFor`).
    public static Dictionary<string, string> SeededSlots(Blueprint blueprint)
    {
        var slots = JobBlueprints.InitialValues(blueprint);
        foreach (var field in blueprint.Fields.Where(f => JobBlueprints.Control(f) == BlueprintControl.Time))
        {
            var value = slots.GetValueOrDefault(field.Name, "");
            // A time that parses is rewritten in TimeValue's form. A required time that is missing
            // or unparsable becomes 09:00, and an optional one is left as it was.
            if (JobBlueprints.Time(value) is { } t)
                slots[field.Name] = JobBlueprints.TimeValue(t.Item1, t.Item2);
            else if (!field.Optional)
                slots[field.Name] = JobBlueprints.TimeValue(9, 0);
        }
        return slots;
    }

    // ---- what the screen may show -------------------------------------------------

    public bool IsEdit => Job is not null;

    /// Script jobs have their own write path and no prompt. Python's `jobPayload` sends ONLY
    /// name/schedule/deliver for a script job — a model or prompt field is silently refused
    /// by the backend — so the editor hides those controls and keeps saving the three fields.
    public bool ScriptOnly => Job is not null && JobWords.JobIsScriptOnly(Job);

    public string Title => IsEdit ? "Edit Job" : "New Job";

    public string ActionTitle => IsEdit ? "Save" : "Create";

    public string Intro => IsEdit
        ? "Update the schedule, prompt, or delivery target. Changes apply on next run."
        : "Schedule a prompt to run automatically. Choose how often it runs.";

    /// The templates known for this profile (`JobsStore.BlueprintsByProfile`). Empty when
    /// editing — a job keeps its shape.
    public List<Blueprint> Blueprints
    {
        get
        {
            // An edit sees no templates, so Blueprint is always null for an edit.
            if (IsEdit) return new();
            lock (Store.BlueprintsByProfile)
                return Store.BlueprintsByProfile.GetValueOrDefault(Form.Profile)?.ToList() ?? new List<Blueprint>();
        }
    }

    public Blueprint? Blueprint
    {
        get
        {
            var key = Form.BlueprintKey;
            if (key is null) return null;
            // A key that the current profile's list lacks gives null. The form then validates and
            // sends as a plain prompt job.
            return Blueprints.FirstOrDefault(b => b.Key == key);
        }
    }

    /// jobs.py `fill`: the owning bot is only shown — and only asked for — when there is more
    /// than one to choose from and this is a new job. An edit has that bot already.
    public bool ShowsBotRow => !IsEdit && Bots.Count >= 2;

    /// <summary>
    /// A template job sends only its field values, so the model picker has nothing to set there.
    /// </summary>
    public bool ShowsModelRow => !ScriptOnly && Blueprint is null;

    // ---- schedule ------------------------------------------------------------------

    public JobTimeFields Fields => JobSchedule.Fields(Form.Schedule);

    public void SetFrequency(JobFrequency next)
    {
        if (next == Form.Frequency) return;
        Form.Schedule = JobSchedule.Expression(next, Form.Schedule);
        Form.Frequency = next;
        // The rejected text has just been replaced, so its flag goes with it.
        ScheduleRejected = false;
        Notify();
    }

    public void SetFields(JobTimeFields next)
    {
        // Only timed frequencies have fields. An unchanged value returns without notifying.
        if (!Form.Frequency.IsTimed() || next == Fields) return;
        Form.Schedule = JobSchedule.Compose(Form.Frequency, next);
        Notify();
    }

    /// False when the toggle was refused — the schedule is not weekly, or the day is the
    /// last one left.
    public bool ToggleWeekday(int day)
    {
        if (Form.Frequency != JobFrequency.Weekly) return false;
        // This works on a copy so Fields is not changed before SetFields compares against it.
        var next = Fields.Weekdays.ToHashSet();
        if (next.Contains(day))
        {
            // A weekly schedule keeps at least one day, so removing the last one is refused.
            if (next.Count <= 1) return false;
            next.Remove(day);
        }
        else next.Add(day);
        SetFields(Fields with { Weekdays = JobTimeFields.CleanDays(next) });
        return true;
    }

    // ---- the rest of the form ------------------------------------------------------

    public void SetCustomSchedule(string text)
    {
        if (text == Form.Schedule) return;
        Form.Schedule = text;
        ScheduleRejected = false;
        Notify();
    }

    public void SetName(string text)
    {
        Form.Name = text;
        Notify();
    }

    public void SetPrompt(string text)
    {
        Form.Prompt = text;
        Notify();
    }

    public void SetRunNow(bool on)
    {
        Form.RunNow = on;
        Notify();
    }

    public void SetModel(JobModelChoice? model)
    {
        Form.Model = model;
        Notify();
    }

    /// What goes on the wire as the schedule: the form's schedule, cleaned.
    public string ScheduleToSend => JobSchedule.CleanCustom(Form.Schedule);

    /// Bot id to display name; the first name for an id wins.
    public Dictionary<string, string> BotNames
    {
        get
        {
            var names = new Dictionary<string, string>();
            foreach (var (id, name) in Bots)
                names.TryAdd(id, name);
            return names;
        }
    }

    public List<DeliveryRow> DeliveryRows =>
        JobDelivery.Rows(Targets, Form.Deliver, Job?.Origin, JobWords.KnownChatNames(Store.Jobs), BotNames);

    /// The target picker's three groups: listed targets, history rows and placeholders.
    public (
        List<DeliveryRow> Listed, List<DeliveryRow> History, List<string> Placeholders) DeliveryGroups =>
        JobDelivery.Groups(JobDelivery.HistoryOnlyBeside(DeliveryRows));

    public string? SuggestedName
    {
        get
        {
            // Non-empty lines are joined with spaces, so "Check inbox\r\n\r\nSummarise" gives
            // "Check inbox Summarise". A "\r\n" pair splits into an empty piece, which is filtered
            // out.
            var first = string.Join(" ", Form.Prompt.Split('\n', '\r').Where(l => l.Length > 0)).Trim();
            // The text is cut to 50 characters and trimmed again, so a cut that lands on a space
            // does not leave it trailing.
            return first.Length == 0 ? null : (first.Length > 50 ? first.Substring(0, 50) : first).Trim();
        }
    }

    /// The scheduling host's own timezone, judged from the rest of the list rather than from
    /// this client.
    ///
    /// The timer runs inside the gateway, so its words must be in *that* zone. The profile's
    /// own jobs are looked at first, then the rest; the first job whose written offset
    /// disagrees with this machine's is the host's claim (`TaltedexJob.swift` `hostClock`/`hostOffset`).
    public HostClock HostClockFor(DateTimeOffset? now = null, TimeZoneInfo? zone = null)
    {
        var zoneOrLocal = zone ?? TimeZoneInfo.Local;
        var reference = now ?? DateTimeOffset.Now;
        var jobs = Store.Jobs;
        int? best = null;
        // The profile's own jobs come first and then the whole list, which repeats them, with 40
        // entries looked at in all. A repeated job gives the same answer again, so the repeat does
        // no harm.
        foreach (var job in jobs.Where(j => j.Owner == Form.Profile).Concat(jobs).Take(40))
        {
            var stated = JobWords.WrittenOffset(job.NextRunAt);
            if (stated is not int s) continue;
            var target = PagesDate.Parse(job.NextRunAt, zoneOrLocal);
            if (target is null) continue;
            // Judged afresh every time, not cached: the machine's zone can change while the
            // process is alive.
            if (JobClock.OffsetMinutes(target.Value, zoneOrLocal) == s
                || JobClock.OffsetMinutes(reference, zoneOrLocal) == s)
                return new HostClock.Shared();
            best ??= s;  // newest first, so the first disagreement is the nearest claim
        }
        // Unknown means no job had both a written offset and a parsable next-run date.
        return best is int b ? new HostClock.Offset(b) : new HostClock.Unknown();
    }

    /// <summary>
    /// Shared and Unknown both give null here, so a caller cannot tell them apart.
    /// </summary>
    public int? HostOffset(DateTimeOffset? now = null, TimeZoneInfo? zone = null) =>
        HostClockFor(now, zone) is HostClock.Offset o ? o.Minutes : null;

    /// Null for a template job, or when the schedule has no next run
    /// (`jobs.py` `nextRunDescription`).
    public string? NextRunWords(DateTimeOffset? now = null, TimeZoneInfo? zone = null)
    {
        var reference = now ?? DateTimeOffset.Now;
        // The host offset goes in so the next run is worked out in the gateway's zone, not this
        // machine's.
        if (Blueprint is not null || JobSchedule.NextRun(ScheduleToSend, HostOffset(reference, zone), reference, zone)
            is not { } run)
            return null;
        return (IsEdit ? "Next run: " : "First run: ") + JobWords.RelativeDateTime(run, reference, zone);
    }

    /// Blueprint delivery picker — any shape, empty or origin becomes Local
    /// (jobs.py `fillTargetSelect`).
    public List<DeliveryRow> SlotDeliveryRows(string value) =>
        JobDelivery.Rows(
            Targets,
            value.Length == 0 || value == "origin" ? "local" : value,
            null,
            JobWords.KnownChatNames(Store.Jobs),
            BotNames);

    /// True when something changed. Toggling the last chip away returns to Local — a job
    /// that says it delivers nowhere is an edit that did not happen.
    public bool ToggleDelivery(string id)
    {
        var next = JobDelivery.Pick(Form.Deliver, id);
        // An unchanged pick neither notifies nor reports a change.
        if (JobDelivery.Same(next, Form.Deliver)) return false;
        Form.Deliver = next;
        Notify();
        return true;
    }

    public void SetSlot(string name, string value)
    {
        Form.Slots[name] = value;
        if (FailedField == name) FailedField = null;   // crosses out as soon as it is fixed
        Notify();
    }

    public void ChooseBlueprint(string? key)
    {
        if (key == Form.BlueprintKey) return;
        Form.BlueprintKey = key;
        // Keep nothing of the old template: its fields are meaningless to the new one.
        // Seeded, not merely empty — a template whose seed depends on the schedule ("every
        // day at 09:00") can only go the right way if the time is present when it is sent.
        var blueprint = Blueprints.FirstOrDefault(b => b.Key == key);
        Form.Slots = blueprint is not null ? SeededSlots(blueprint) : new();
        // The old message named a field of the previous template, so it goes too.
        Failure = null;
        FailedField = null;
        Notify();
    }

    /// Switches which gateway this *new* job belongs to, reloading its destinations and keeping
    /// an untouched form as it was baselined — Python `selectProfileRow` → `profileForm` →
    /// `loadDeliveryTargets` (`jobs.py`). Editing is refused outright.
    public void ChooseProfile(string profile)
    {
        if (IsEdit || profile == Form.Profile) return;
        // This must be judged before Profile is written. Afterwards Form would differ from
        // Baseline by the profile alone, and a pristine form would look edited.
        var untouched = Baseline.Profile == Form.Profile && Form == Baseline;
        Form.Profile = profile;
        // Rebaselining makes the profile switch on an untouched form not count as an edit. A
        // touched form keeps its old baseline and stays dirty.
        if (untouched) Baseline = Form.Copy();
        Notify();
        _ = LoadAsync();
    }

    /// The job's existing model when the provider set no longer lists it — still shown as
    /// the current choice (`jobs.py` `setModelForm` builds a fallback row for it).
    public JobModelChoice? UnlistedModel
    {
        get
        {
            if (Form.Model is not { } m) return null;
            // A model counts as listed only under its own provider. The same model id under
            // another provider still leaves it unlisted.
            var listed = Providers.Any(p =>
                p.Slug == m.Provider && p.Models.Contains(m.Model));
            return !listed ? m : null;
        }
    }

    /// The field's button title when closed.
    public string ModelWords => Form.Model is not { } m
        ? "Default (global model)"
        : Taltedex.Core.Composer.ModelNames.DisplayModelName(m.Model);

    // ---- Save, and what it refuses to do to the job it is about ------------------

    /// A blueprint's fields are checked before the schedule and the shared prompt: a prompt
    /// template's own field is the thing to fill in, never its hidden prompt (jobs.py `save`).
    /// Nil for nothing.
    public string? Validate()
    {
        // A template job is judged on its fields alone; its prompt and schedule are not checked.
        if (Blueprint is { } bp)
            return JobBlueprints.IsIncomplete(bp, Form.Slots) ? "Fill in every field." : null;
        var prompt = Form.Prompt.Trim();
        var schedule = ScheduleToSend;
        // The combined message comes first, then each part alone. A script job needs no prompt, so
        // it can only fail on the schedule.
        if (schedule.Length == 0 && prompt.Length == 0 && !ScriptOnly) return "Prompt and schedule are required.";
        if (schedule.Length == 0) return "Schedule is required.";
        if (!ScriptOnly && prompt.Length == 0) return "Prompt is required.";
        return null;
    }

    /// Whether every required field has something to send.
    public bool IsComplete => Validate() is null;

    /// Whether the form has changed at all.
    public bool IsDirty => Form != Baseline;

    /// Not while saving, only with every required field present (`Validate`), and — for an
    /// edit — only when there is a change to send (`Updates() != null`).
    public bool CanSave => !Saving && IsComplete && (!IsEdit || Updates() != null);

    /// What Create sends, also Python's `jobPayload`.
    public JsonObject CreateBody()
    {
        var body = new JsonObject
        {
            ["prompt"] = Form.Prompt.Trim(),
            ["schedule"] = ScheduleToSend,
            ["deliver"] = string.Join(",", JobDelivery.Parse(Form.Deliver)),
        };
        var name = Form.Name.Trim();
        if (name.Length > 0) body["name"] = name;
        // The provider goes with the model even when it is an empty string.
        if (Form.Model is { } model && !string.IsNullOrEmpty(model.Model))
        {
            body["model"] = model.Model;
            body["provider"] = model.Provider;
        }
        return body;
    }

    /// Blueprint field values as sent: optional fields are omitted rather than sent empty —
    /// an empty string means "explicitly none", which is not the same thing (jobs.py `collectSlots`).
    public Dictionary<string, string> BlueprintValues()
    {
        var values = new Dictionary<string, string>();
        if (Blueprint is not { } bp) return values;
        foreach (var field in bp.Fields)
        {
            var value = Form.Slots.GetValueOrDefault(field.Name, "").Trim();
            // An empty or 'origin' delivery is sent as Local.
            if (field.Name == "deliver" && (value.Length == 0 || value == "origin"))
                value = "local";
            // A required field is sent even when empty; only an empty optional field is left out.
            if (value.Length > 0 || !field.Optional) values[field.Name] = value;
        }
        return values;
    }

    /// The changed part only — a field is omitted entirely when unchanged, so a save does not
    /// wipe what it did not touch. Script jobs go out with name/schedule/deliver ONLY (Python
    /// sends nothing else — a model or prompt on a script job is silently refused).
    public JsonObject? Updates()
    {
        if (!IsEdit) return null;
        var body = new JsonObject();
        // Both sides are trimmed, so a change in surrounding whitespace alone sends nothing.
        if (Form.Name.Trim() != Baseline.Name.Trim()) body["name"] = Form.Name.Trim();
        if (!ScriptOnly && Form.Prompt.Trim() != Baseline.Prompt.Trim()) body["prompt"] = Form.Prompt.Trim();
        // The baseline is cleaned the same way, so the comparison is like for like.
        if (ScheduleToSend != JobSchedule.CleanCustom(Baseline.Schedule)) body["schedule"] = ScheduleToSend;
        if (!JobDelivery.Same(Form.Deliver, Baseline.Deliver)) body["deliver"] = string.Join(",", JobDelivery.Parse(Form.Deliver));
        if (!ScriptOnly && Form.Model != Baseline.Model)
        {
            // An empty model means "fall back to the default" — which must be SAID on the
            // wire: leaving the field out would make such a save silently do nothing.
            // {model:null,provider:null} restores the default.
            body["model"] = Form.Model?.Model;
            // An empty provider goes out as null. Form.Model is read only when its provider is
            // non-empty, so it is not null there.
            body["provider"] = string.IsNullOrEmpty(Form.Model?.Provider) ? null : Form.Model.Provider;
        }
        // Null means there is nothing to send, which keeps CanSave false and makes SaveAsync
        // refuse.
        return body.Count == 0 ? null : body;
    }

    /// Reads the profile's delivery targets and models (jobs.py `loadDeliveryTargets` and
    /// `loadModelProviders`), the templates for a new job, and refreshes the edited job.
    public async Task LoadAsync()
    {
        // ChooseProfile starts a load without awaiting it, so two loads can overlap. Each load
        // takes a number here, and a reply that arrives after a newer load began is dropped
        // instead of overwriting the newer profile's lists.
        var generation = Interlocked.Increment(ref _loadGeneration);
        var profile = Form.Profile;   // what is asked for, in case the switcher moves
        // Loading is shown only when nothing is listed yet, so a reload keeps the old targets on
        // screen until the new ones land. ModelsState is not reset here.
        if (Targets.Count == 0) TargetsState = EditorLoad.Loading;
        Notify();
        // Models are skipped outright for a script job: Python never offers the picker for it.
        var targetsRead = Try(() => Store.DeliveryTargetsAsync(profile));
        // A script job's empty list lands as Loaded, not Failed.
        var modelsRead = ScriptOnly
            ? Task.FromResult<List<JobModelProvider>?>(new())
            : Try(() => Store.ModelProvidersAsync(profile));
        // Best-effort and off the picker's own reads.
        if (!IsEdit)
            _ = Task.Run(async () =>
            {
                await Store.LoadBlueprintsAsync(profile).ConfigureAwait(false);
                // This runs on a pool thread, and so do the Notify calls after each
                // ConfigureAwait(false). Changed handlers must not assume the UI thread.
                BlueprintsArrived(profile);   // blueprint visibility is profile-gated
            });
        // The refresh is not awaited. Absorb decides whether its result may replace the form.
        if (Job is { } job) _ = RefreshJobAsync(job);
        var fresh = await targetsRead.ConfigureAwait(false);
        var providers = await modelsRead.ConfigureAwait(false);
        // Only the latest load may land. A failed read leaves its list empty and marked failed.
        if (generation != _loadGeneration) return;
        if (fresh is not null)
        {
            Targets = fresh;
            TargetsState = EditorLoad.Loaded;
        }
        else
        {
            // After a failed full load the list is emptied, unlike ReloadModelsAsync, which keeps
            // what it had.
            Targets = new();
            TargetsState = EditorLoad.Failed;
        }
        if (providers is not null)
        {
            Providers = providers;
            ModelsState = EditorLoad.Loaded;
        }
        else
        {
            Providers = new();
            ModelsState = EditorLoad.Failed;
        }
        Notify();
    }

    /// <summary>
    /// Only GatewayException becomes null; any other exception propagates to the caller.
    /// </summary>
    private static async Task<T?> Try<T>(Func<Task<T>> read) where T : class
    {
        try
        {
            return await read().ConfigureAwait(false);
        }
        catch (GatewayException)
        {
            return null;
        }
    }

    /// The delivery picker for whichever profile the editor is bound to now
    /// (jobs.py `loadDeliveryTargets`, `bindEditor`). A read that fails, or lands after the
    /// profile changed, is dropped.
    public async Task ReloadTargetsAsync()
    {
        var profile = Form.Profile;
        var fresh = await Try(() => Store.DeliveryTargetsAsync(profile)).ConfigureAwait(false);
        // A failed read leaves both the list and TargetsState as they were.
        if (fresh is null || profile != Form.Profile) return;
        Targets = fresh;
        TargetsState = EditorLoad.Loaded;
        Notify();
    }

    /// Same for models (jobs.py `bindEditor` → `loadModelProviders(false)`),
    /// so a provider card gaining a diverse set lands in the editor without reopening it.
    public async Task ReloadModelsAsync()
    {
        var profile = Form.Profile;
        // Each response gets a Loading phase of its own, so the caption
        // does not sit frozen on "Can't load models" while a second attempt is underway.
        ModelsState = EditorLoad.Loading;
        Notify();
        var fresh = await Try(() => Store.ModelProvidersAsync(profile)).ConfigureAwait(false);
        // If the profile changed, ModelsState stays Loading as set above.
        if (profile != Form.Profile) return;   // bound to another profile now — its own focus event
        if (fresh is not null)
        {
            Providers = fresh;
            ModelsState = EditorLoad.Loaded;
        }
        else
        {
            ModelsState = EditorLoad.Failed;  // a failed read never wipes what is loaded
        }
        Notify();
    }

    /// When a profile's templates finish loading, a pick the new list does not contain
    /// falls back to bring-your-own, exactly as a switch to a profile without it does
    /// (`loadJobBlueprints`, jobs.py). Only the ACTIVE profile's result counts.
    private void BlueprintsArrived(string profile)
    {
        // Every early return still notifies, since the template list itself may have changed.
        if (profile != Form.Profile) { Notify(); return; }
        if (Form.BlueprintKey is not { } key) { Notify(); return; }
        if (Blueprints.Any(b => b.Key == key)) { Notify(); return; }
        // This is judged before the pick is dropped. An untouched form is rebaselined so the
        // fallback is not counted as an edit.
        var wasUnchanged = Form == Baseline;
        Form.BlueprintKey = null;
        Form.Slots = new();
        if (wasUnchanged) Baseline = Form.Copy();
        Notify();
    }

    private async Task RefreshJobAsync(CronJob job)
    {
        var (found, fresh) = await Store.ReloadAsync(job);
        if (found && fresh is not null) Absorb(fresh);
    }

    /// `reloadJobs` refreshes a job's own schedule under the editor too (jobs.py). The form is
    /// only replaced when it is untouched and nothing is mid-flight — otherwise the next open
    /// will show it.
    public void Absorb(CronJob fresh)
    {
        // A refresh for a different job, or one that lands during a save or after an edit, is
        // ignored.
        if (Job is not { } current || fresh.Key != current.Key || Saving || Form != Baseline)
            return;
        Job = fresh;
        Form = FormFor(fresh);
        Baseline = Form.Copy();
        Notify();
    }

    private void Fail(string reason)
    {
        Failure = reason;
        Notify();
    }

    private int _loadGeneration;   // a profile switch during a load must not be overwritten by the late first reply

    /// Sends one request and maps the result to what the shell must do about it.
    ///
    /// Deliberately NOT a dialog decision: a result arrives while the editor is open, whether
    /// the user cancelled in between is not observable from here, so the answer has to leave
    /// dialog lifetime alone rather than guess (`TaltedexJob.swift` `save`).
    public async Task<EditorOutcome> SaveAsync()
    {
        // A second save while one is in flight returns Failed at once, before the try, so it
        // neither sends nor resets Saving.
        if (Saving) return new EditorOutcome(EditorOutcomeKind.Failed);
        if (Validate() is { } problem) { Fail(problem); return new EditorOutcome(EditorOutcomeKind.Failed); }
        Failure = null;
        FailedField = null;
        ScheduleRejected = false;
        Saving = true;
        Notify();
        try
        {
            // The template a new job MEANS, pinned BEFORE the first await, so the request and
            // the error handling agree on it.
            var usedBlueprint = Blueprint;
            JobEditResult result;
            if (Job is { } job)
            {
                // No change to send means no request. The finally still clears Saving.
                if (Updates() is not { } updates) return new EditorOutcome(EditorOutcomeKind.Failed);
                result = await Store.UpdateAsync(job, updates).ConfigureAwait(false);
            }
            else if (usedBlueprint is not null)
                result = await Store.InstantiateAsync(usedBlueprint.Key, BlueprintValues(), Form.Profile).ConfigureAwait(false);
            else
                result = await Store.CreateAsync(CreateBody(), Form.Profile).ConfigureAwait(false);

            switch (result.Kind)
            {
                case EditKind.Done:
                    // Rebaselining makes the form clean again. For an edit, Updates then returns
                    // null and CanSave stays false until the next change.
                    Baseline = Form.Copy();
                    if (!IsEdit) Created = result.Job;   // a shell can show or assert what was made
                    // Screen pops — the platform's business, not the editor's.
                    return IsEdit ? new EditorOutcome(EditorOutcomeKind.Saved)
                                  : new EditorOutcome(EditorOutcomeKind.Created, result.Job?.Key);
                case EditKind.Refused:
                    Fail("Changes are off for this gateway.");
                    return new EditorOutcome(EditorOutcomeKind.Failed);
                default:
                    var reason = result.Reason ?? "The gateway did not say why.";
                    // usedBlueprint was pinned before the await, so a template change during the
                    // request cannot move the error to another field.
                    if (usedBlueprint is not null)
                    {
                        // A blueprint's own error belongs under its own field, not at
                        // the bottom where a schedule error is shown (jobs.py `save`).
                        var cleaned = JobBlueprints.CleanFieldError(reason);
                        FailedField = JobBlueprints.FieldNamed(cleaned, usedBlueprint);
                        Fail(cleaned);
                    }
                    else
                    {
                        // The custom field is flagged only when all three hold: status 400, a
                        // custom frequency, and a reason containing "invalid". Any other failure
                        // shows only the message.
                        ScheduleRejected = result.Status == 400
                            && Form.Frequency == JobFrequency.Custom
                            && reason.Contains("invalid", StringComparison.OrdinalIgnoreCase);
                        Fail(reason);
                    }
                    return new EditorOutcome(EditorOutcomeKind.Failed);
            }
        }
        finally
        {
            Saving = false;
            Notify();
        }
    }

}

/// <summary>
/// For provider "openai-codex" and model "gpt-5.5" the id is
/// "job.editor.model.openai-codex.gpt-5.5".
/// </summary>
public sealed record JobModelPickerRow(JobModelChoice Choice, string Title, string Note, bool Checked)
{
    /// The row's identity — one per provider+model (`jobs.py` `data-automation-id` uses
    /// `slug/model.id` too, because the same model id can sit under more than one provider;
    /// the automation-id must not be the bare name (e.g. `gpt-5.5` appears under both
    /// `openai-codex` and `huggingface`). Prefixed so it cannot collide with chip ids
    /// that do.
    public string AutomationId => "job.editor.model." + Choice.Provider + "." + Choice.Model;
}
