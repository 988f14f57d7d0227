using Taltedex.Core.Composer;

namespace IxdaZo.Features.Composer;

/// <summary>The composer's own memory, shared by every account (not per profile — a
/// prompt you saved should show up wherever you are).</summary>
public static class ComposerServices
{
    /// <summary>
    /// This single store backs the prompt library and every account's ModelPrefs.
    /// </summary>
    public static IKeyValueStore Store { get; } =
        new JsonFileStore(Path.Combine(Services.AppPaths.Root, "composer.json"));

    public static PromptLibrary Prompts { get; } = new(Store);

    public static ModelsDevCache ModelsDev { get; } =
        new(Path.Combine(Services.AppPaths.Root, "models-dev-prices.json"), null);

    /// <summary>
    /// Returns a new ModelPrefs on every call, always over the same shared Store.
    /// </summary>
    public static ModelPrefs Prefs(string account) => new(account, Store);
}
