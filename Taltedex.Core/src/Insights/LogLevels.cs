/*
 * Maps each log filter to its display title and to the gateway's level query token, where All
 * sends no token (null).
 */
namespace Taltedex.Core.Insights;

/// Which log lines to show (ADR 0032).
public static class LogLevels
{
    /// <summary>
    /// The three filters, with All first.
    /// </summary>
    public static readonly LogLevelFilter[] Cases = [LogLevelFilter.All, LogLevelFilter.Errors, LogLevelFilter.Warnings];

    /// <summary>
    /// Any value other than Errors or Warnings falls through to "All".
    /// </summary>
    public static string Title(this LogLevelFilter l) => l switch
    {
        LogLevelFilter.Errors => "Errors",
        LogLevelFilter.Warnings => "Warnings",
        _ => "All",
    };

    /// The gateway's `level` query token.
    public static string Query(this LogLevelFilter l) => l switch
    {
        LogLevelFilter.Errors => "ERROR",
        LogLevelFilter.Warnings => "WARNING",
        _ => null,
    };
}
