/*
 * Bundles the connected platforms, the catalog of available ones and an optional signature.
 */
namespace Taltedex.Core.BotPages;

public sealed record MessagingPlatformsPage(
    IReadOnlyList<MessagingPlatform> Platforms,
    IReadOnlyList<MessagingCatalogPlatform> Available,
    string? Signature = null);
