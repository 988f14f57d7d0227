using Taltedex.Core.Composer;
using Taltedex.Core.Models;

namespace Taltedex.Core.Settings;

/// <summary>
/// The desktop app's model visibility (<c>visible-models</c> and <c>known-models</c>, sets of
/// "provider::model" ids) against the picker's own hides in <see cref="ProviderPrefs"/>. A model
/// the desktop has never seen (not in known) is left as the picker has it; a provider absent from
/// this account's catalog keeps the ids the other side wrote.
/// </summary>
public static class DesktopModelVisibility
{
    /// <summary>One model's id in the desktop's sets.</summary>
    public static string Id(string provider, string model) => provider.Trim() + "::" + model.Trim();

    private static IEnumerable<(ModelProviderRow Row, string Model, string Id)> Catalog(IReadOnlyList<ModelProviderRow> providers) =>
        providers.SelectMany(row => row.Models.Select(model => (row, model, Id(row.Slug, model))));

    /// <summary>
    /// The visible and known sets the picker's hides give for the cataloged models, with the
    /// previous sets' ids of providers not in the catalog carried over. Both are null when the
    /// catalog names no model.
    /// </summary>
    public static (HashSet<string>? Visible, HashSet<string>? Known) ExportFromProviderPrefs(
        ProviderPrefs prefs, IReadOnlyList<ModelProviderRow> providers,
        HashSet<string>? prevVisible, HashSet<string>? prevKnown)
    {
        var models = Catalog(providers).ToList();
        if (models.Count == 0) return (null, null);
        var slugs = providers.Select(p => p.Slug.Trim()).ToHashSet(StringComparer.Ordinal);
        bool Elsewhere(string id) => id.IndexOf("::", StringComparison.Ordinal) is var at && at > 0 && !slugs.Contains(id[..at]);
        var visible = new HashSet<string>(StringComparer.Ordinal);
        var known = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (row, model, id) in models)
        {
            known.Add(id);
            if (!prefs.IsOff(row.Slug) && !prefs.IsHidden(row.Slug, model)) visible.Add(id);
        }
        foreach (var id in prevVisible ?? []) if (Elsewhere(id)) visible.Add(id);
        foreach (var id in prevKnown ?? []) if (Elsewhere(id)) known.Add(id);
        return (visible, known);
    }

    /// <summary>
    /// Lays the desktop's <paramref name="visible"/> set onto <paramref name="prefs"/> for the
    /// cataloged models it knows: a known model outside it is hidden, one inside it shown. With a
    /// previous set, only the models whose visibility moved since it are touched, so a hide made
    /// here and not changed there stands. Nothing happens without a visible set.
    /// </summary>
    public static void ApplyToProviderPrefs(HashSet<string>? visible, HashSet<string>? known,
        HashSet<string>? prevVisible, IReadOnlyList<ModelProviderRow> providers, ProviderPrefs prefs)
    {
        if (visible is null) return;
        foreach (var (row, model, id) in Catalog(providers))
        {
            // An id the desktop never listed as known is one it has no opinion on.
            if (known is not null && !known.Contains(id) && !visible.Contains(id)) continue;
            bool shown = visible.Contains(id);
            if (prevVisible is not null && prevVisible.Contains(id) == shown) continue;
            prefs.SetHidden(!shown, row.Slug, model);
        }
    }
}
