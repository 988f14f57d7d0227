/*
 * Classifies why a model switch failed, so an automatic fallback can name the cause instead of a
 * generic retry hint.
 */
using System.Text.Json;

namespace Taltedex.Core.Chat;

/// <summary>
/// What kind of problem a model switch hit, so an automatic fallback can say something
/// more useful than "switch model and try again" when we didn't manage to switch.
/// </summary>
public enum ModelFallbackCategory
{
    Auth,
    Billing,
    NotFound,
    RateLimit,
    Busy,
    Timeout,
    Other
}
