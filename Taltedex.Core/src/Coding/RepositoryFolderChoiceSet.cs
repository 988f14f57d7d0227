/*
 * Repository folder choices, split into those here and those elsewhere.
 */
namespace Taltedex.Core.Coding;

public sealed record RepositoryFolderChoiceSet(IReadOnlyList<string> Here, IReadOnlyList<string> Elsewhere);
