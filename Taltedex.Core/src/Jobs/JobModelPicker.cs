namespace Taltedex.Core.Jobs;

using Taltedex.Core.Composer;

public static class JobModelPicker
{
    public const string Title = "Model";
    public const string SearchPlaceholder = "Search Models";

    // The search field appears only past this many catalog models.
    public const int SearchThreshold = 20;

    public const string DefaultTitle = "Default (global model)";
    public const string DefaultNote = "Uses whatever model this bot is set to.";
    public const string CurrentHeader = "Current";

    public const string LoadFailed = "Couldn’t load the models.";
    public const string TryAgain = "Try Again";

    // The search matcher: trimmed lower-cased whole query.
    public static string Words(string? query) => (query ?? "").Trim().ToLowerInvariant();

    public static int ModelCount(IReadOnlyList<JobModelProvider> providers)
        => providers.Sum(p => p.Models.Count);

    // The field appears only past the threshold.
    public static bool ShowsSearch(IReadOnlyList<JobModelProvider> providers)
        => ModelCount(providers) > SearchThreshold;

    // A section's header is its provider's friendly name: the registry name with a
    // trailing `(via X)` suffix dropped, so the `(via …)` variants of one company
    // group under one header.
    public static string Header(JobModelProvider provider)
        => ModelNames.PlainProviderName(provider.Name);

    // The list for a query. Empty query: the default line (checked when nothing is
    // selected) and Current = the unlisted saved selection as its own row. Otherwise
    // the catalog models matching the query, grouped by header.
    public static JobModelPickerList List(IReadOnlyList<JobModelProvider> providers, EditorLoad state,
        JobModelChoice? selected, JobModelChoice? unlisted, string? query)
    {
        // With 20 or fewer models the search field is hidden, so any typed query is ignored and
        // the full list shows.
        var words = ShowsSearch(providers) ? Words(query) : "";
        // Display names used more than once across the whole catalog, counted before filtering, so
        // a shared name keeps its subtitle even when the query hides its twin.
        var renamed = providers
            .SelectMany(p => p.Models.Select(ModelNames.DisplayModelName))
            .GroupBy(n => n)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToHashSet();
        JobModelPickerRow? current = null;
        // The Current row appears only with no query, so a search never shows it.
        if (words.Length == 0 && unlisted is not null)
        {
            var u = unlisted;
            current = new JobModelPickerRow(u, ModelNames.DisplayModelName(u.Model), u.Model, true);
        }
        var sections = new List<JobModelPickerSection>();
        // Sections stay empty until the catalog is Loaded; the caller reads State for the loading
        // or error page.
        if (state == EditorLoad.Loaded)
            foreach (var p in providers)
            {
                var rows = new List<JobModelPickerRow>();
                foreach (var model in p.Models)
                {
                    var name = ModelNames.DisplayModelName(model);
                    // A query matches the raw id, the display name, or the provider's registry
                    // name, so naming a provider keeps all of its models.
                    if (words.Length > 0
                        && !model.ToLowerInvariant().Contains(words)
                        && !name.ToLowerInvariant().Contains(words)
                        && !p.Name.ToLowerInvariant().Contains(words))
                        continue;
                    var choice = new JobModelChoice(p.Slug, model);
                    // A model whose display name is shared carries the exact id as the
                    // subtitle, which tells the rows apart; every other row has none.
                    rows.Add(new JobModelPickerRow(choice, name, renamed.Contains(name) ? model : null,
                        selected == choice));
                }
                // Providers with no matching models get no section, not an empty header.
                if (rows.Count > 0) sections.Add(new JobModelPickerSection(p.Slug, Header(p), rows));
            }
        return new JobModelPickerList(words.Length == 0, selected is null, current, state, sections);
    }

    // Open the picker over a form: null when the form is saving or models can't
    // be chosen.
    public static JobModelPickerSession? Open(JobEditorModel model) =>
        model.ShowsModelRow && !model.Saving ? new JobModelPickerSession(model) : null;
}
