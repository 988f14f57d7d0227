namespace Taltedex.Core.Composio;

/// <summary>
/// A Composio connect link the user can open to connect an integration.
/// </summary>
public sealed record ConnectLink(string RedirectUrl, string AccountId);

/// <summary>
/// A Composio tool/toolkit option.
/// </summary>
public sealed record ComposioTool(string Slug, string Name, string Description)
{
    /// <summary>Identifier (slug-based).</summary>
    public string Id => Slug;
}
