namespace Taltedex.Core.Composio;

/// <summary>
/// A Composio call that failed, with the <see cref="Kind"/> that tells the caller whether a retry
/// is worth offering. The message is fit to show as it is.
/// </summary>
public sealed class ComposioException(ComposioErrorKind kind, string message) : Exception(message)
{
    public ComposioErrorKind Kind { get; } = kind;

    /// <summary>No API key is stored for the account, so nothing was sent.</summary>
    public static ComposioException NoKey => new(ComposioErrorKind.NoKey, "Add your Composio API key first.");

    /// <summary>Composio answered with something the app can't use, or not at all usefully.</summary>
    public static ComposioException Problem => new(ComposioErrorKind.Server, "Something went wrong at Composio. Try again in a moment.");
}
