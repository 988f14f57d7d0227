namespace Taltedex.Core.Jobs;

/// <summary>
/// One row of the blueprint picker: a blueprint, or Write Your Own with no key.
/// </summary>
public sealed record JobBlueprintPickerRow(string? Key, string Title, string Note, bool Checked)
{
    /// <summary>
    /// The AutomationId the row is tested by: job.editor.start. followed by the blueprint’s key, or by custom
    /// for Write Your Own.
    /// </summary>
    public string AutomationId => "job.editor.start." + (Key ?? "custom");
}

/// <summary>One resolved listing, in the order every shell lists it.</summary>
public sealed record JobBlueprintPickerList(bool ShowsWriteYourOwn, IReadOnlyList<JobBlueprintPickerRow> Rows, string? NoResultsTitle);

/// <summary>
/// The picker's wording and listing rules, shared so every shell lists blueprints the same way.
/// </summary>
public static class JobBlueprintPicker
{
    /// <summary>Shorter than Choose… because the closed field already says Blueprint beside it.</summary>
    public const string SeeAll = "See All";

    /// <summary>The page title.</summary>
    public const string Title = "Blueprints";

    public const string SearchPlaceholder = "Search Blueprints";

    /// <summary>“Write Your Own”, the one row with no blueprint behind it.</summary>
    public const string WriteYourOwn = "Write Your Own";

    public const string NoResultsNote = "Check the spelling or try a new search.";

    /// <summary>What the search does to the query: trimmed, lower-cased.</summary>
    public static string Words(string? query) => (query ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// Whether the picker is offered at all: there is nothing to pick between while editing a task, and nothing
    /// to pick without at least one blueprint to pick.
    /// </summary>
    public static bool Offered(JobEditorModel model) => !model.IsEdit && model.Blueprints.Count > 0;

    /// <summary>
    /// What the picker lists. Write Your Own comes first, and only while there is no search; the blueprints
    /// that match the search follow.
    /// </summary>
    public static JobBlueprintPickerList List(IReadOnlyList<Blueprint> blueprints, string? checkedKey, string? query)
    {
        // The query is normalised once. JobBlueprints.Matches receives the trimmed, lower-cased
        // words, never the raw query.
        string words = Words(query);
        var rows = new List<JobBlueprintPickerRow>();
        // A query of only spaces trims to empty, so Write Your Own still shows.
        if (words.Length == 0)
        {
            // Write Your Own is checked only when the form has no blueprint key.
            rows.Add(new JobBlueprintPickerRow(null, WriteYourOwn, "", checkedKey is null));
        }

        // Blueprints keep their given order; only non-matching ones drop out.
        foreach (Blueprint blueprint in blueprints.Where(b => JobBlueprints.Matches(b, words)))
        {
            rows.Add(new JobBlueprintPickerRow(blueprint.Key, blueprint.Title, blueprint.Description, checkedKey == blueprint.Key));
        }

        // The title shows the trimmed query without lower-casing, so " Deploy " gives "No Results
        // for "Deploy"". With no search, Write Your Own keeps rows non-empty, so this stays null.
        string? noResults = words.Length > 0 && rows.Count == 0 ? "No Results for “" + (query ?? "").Trim() + "”" : null;
        // ShowsWriteYourOwn repeats the same empty-words test that added the row.
        return new JobBlueprintPickerList(words.Length == 0, rows, noResults);
    }

    /// <summary>
    /// Opens the picker over one editor. <c>null</c> when the picker isn’t offered or the model is saving.
    /// </summary>
    public static JobBlueprintPickerSession? Open(JobEditorModel model) =>
        Offered(model) && !model.Saving ? new JobBlueprintPickerSession(model) : null;
}

/// <summary>
/// The picker dialog over one editor: Query is its search text; Closed flips once Choose or Back runs. A shell
/// opens one while its sheet is up and draws <see cref="List"/> as rows.
/// </summary>
public sealed class JobBlueprintPickerSession
{
    private readonly JobEditorModel _model;

    /// <summary>
    /// The shell sets this freely. List recomputes from it on every read.
    /// </summary>
    public string Query { get; set; } = "";

    /// <summary>
    /// Internal, so shells get a session only through JobBlueprintPicker.Open, which refuses when
    /// the picker isn't offered or the model is saving.
    /// </summary>
    internal JobBlueprintPickerSession(JobEditorModel model)
    {
        _model = model;
    }

    /// <summary>The picker is done – a row was chosen or Back was tapped – so draw nothing more.</summary>
    public bool Closed { get; private set; }

    /// <summary>What the current query lists, checked against the form’s blueprint.</summary>
    public JobBlueprintPickerList List => JobBlueprintPicker.List(_model.Blueprints, _model.Form.BlueprintKey, Query);

    /// <summary>
    /// A row was tapped: applies the choice like Choose… would and closes the sheet.
    /// False when already closed, and nothing changes.
    /// </summary>
    public bool Choose(string? key)
    {
        if (Closed)
        {
            return false;
        }

        // Closed is set before the choice is applied. A second tap then returns false, even if
        // ChooseBlueprint throws.
        Closed = true;
        // A null key chooses Write Your Own.
        _model.ChooseBlueprint(key);
        return true;
    }

    /// <summary>Leaves the picker without changing anything.</summary>
    public void Back() => Closed = true;
}
